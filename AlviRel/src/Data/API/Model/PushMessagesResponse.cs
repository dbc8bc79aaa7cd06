/*
 * Adds the JSON "messages" array of push messages to the common status response.
 */
using Newtonsoft.Json;

namespace AlviRel.Data.API.Model;

public class PushMessagesResponse : Response
{
    [JsonProperty("messages")]
    public PushMessage[] Messages { get; set; }
}
