/*
 * Reads a subscription validity date as raw yyyy-MM-dd text from JSON and parses it only when
 * ParseValidUntil is called.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace AlviRel.Data.API.Model;

public class SubscriptionResponse : Response
{

    [JsonProperty("valid-until")]    
    public string ValidUntilString { get; set; }
    
    public DateTime? ParseValidUntil()
    {
        try
        {
            // A null or malformed string throws, the stack trace goes to the console, and null is
            // returned; a parsed date has unspecified kind.
            return DateTime.ParseExact(ValidUntilString, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        catch (Exception e)
        {
            Console.WriteLine(e.StackTrace);
        }

        return null;
    }
}
