/*
 * Carries the trial fields of a JSON status response: reason, language, country, and the trial
 * start and end as raw yyyy-MM-dd text. Two parse methods turn each date string into a nullable
 * DateTime independently, so one may succeed while the other returns null.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace AlviRel.Data.API.Model
{

    public class TrialResponse : Response
    {
        [JsonProperty("reason")]
        public string Reason { get; set; }

        [JsonProperty("lang")]
        public string Lang { get; set; }

        [JsonProperty("country")]
        public string Country { get; set; }

        [JsonProperty("app-trial-start")]
        public string AppTrialStartString { get; set; }

        [JsonProperty("app-trial-end")]
        public string AppTrialEndString { get; set; }

        /// <summary>
        /// Null or malformed text makes ParseExact throw; the exception is caught, its stack trace
        /// written to the console, and null returned.
        /// </summary>
        public DateTime? ParseAppTrialStart()
        {
            try
            {
                return DateTime.ParseExact(AppTrialStartString, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Same handling as ParseAppTrialStart, applied to the end date string; a parsed value has
        /// DateTimeKind.Unspecified.
        /// </summary>
        public DateTime? ParseAppTrialEnd()
        {
            try
            {
                return DateTime.ParseExact(AppTrialEndString, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
            }

            return null;
        }
    }
}
