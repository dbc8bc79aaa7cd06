/*
 * Maps one push message record from JSON through Newtonsoft attributes, keeping the date as raw
 * text and deriving a nullable DateTime from it on request.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace AlviRel.Data.API.Model;

public class PushMessage
{
    [JsonProperty("id")]
    public int Id { get; set; }
    
    [JsonProperty("user_id")]
    public int UserId { get; set; }
    
    [JsonProperty("subject")]
    public string Subject { get; set; }
    
    [JsonProperty("body")]
    public string Body { get; set; }

    [JsonProperty("sent")]
    public byte Sent { get; set; }
    
    [JsonProperty("date")]
    public string DateString { get; set; }
    /// <summary>
    /// Parsed again on every read, with nothing cached; a null DateString or text that does not
    /// match the exact pattern yields null.
    /// </summary>
    [JsonIgnore]
    public DateTime? Date
    {
        get
        {
            DateTime? date = null;
            
            if (DateString != null)
            {
                try
                {
                    // ParseExact here rejects any other layout, such as a missing seconds part or
                    // a "T" separator, and the result has DateTimeKind.Unspecified.
                    date = DateTime.ParseExact(DateString, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                catch
                {
                    // ignore
                }
            }
            
            return date;
        }
    }
}
