/*
 * Base JSON response holding a status text, with a derived success flag.
 */
using Newtonsoft.Json;

namespace AlviRel.Data.API.Model;

public class Response
{
    
    [JsonProperty("status")]
    public string Status { get; set; }

    /// <summary>
    /// Case-sensitive ordinal match, so "Success" or a null status gives false.
    /// </summary>
    public bool IsSuccess => Status?.Equals("success") ?? false;
    public Response()
    {
    }
    
}
