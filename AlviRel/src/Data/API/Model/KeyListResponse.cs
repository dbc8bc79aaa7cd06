/*
 * Reply listing stored keys as plain strings under "keys".
 */
using Newtonsoft.Json;

namespace AlviRel.Data.API.Model
{
    public class KeyListResponse : Response
    {
        [JsonProperty("keys")]
        public string[] Keys { get; set; }
    }
}
