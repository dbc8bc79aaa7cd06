/*
 * Reply carrying the last customer action as an unparsed string.
 */
using Newtonsoft.Json;

namespace AlviRel.Data.API.Model
{
    public class LastCustomerActionResponse : Response
    {
        [JsonProperty("last-action")]
        public string LastAction { get; set; }
    }
}
