/*
 * Deserializes the download list reply into items, each with an id, title, disc number, app file
 * flag and extension, download token and validity text. GetValidUntil turns that text into a local
 * DateTime, or null when the text is missing or does not parse.
 */
using Newtonsoft.Json;

namespace AlviRel.Data.API.Model
{
    public class DownloadListResponse : Response
    {
        [JsonProperty("downloads")]
        public DownloadListItem[] Downloads { get; set; }
    }

    public class DownloadListItem
    {
        [JsonProperty("unique-id")]
        public string Id { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("cd-no")]
        public string DiscNumber { get; set; }
        [JsonProperty("app-file-available")]
        public bool AppFileAvailable { get; set; }
        [JsonProperty("app-file-extension")]
        public string AppFileExtension { get; set; }
        [JsonProperty("valid-until")]
        public string ValidUntil { get; set; }
        [JsonProperty("is-additional-download")]
        public bool IsAdditionalDownload { get; set; }
        [JsonProperty("dl-token")]
        public string DownloadToken { get; set; }

        public System.DateTime? GetValidUntil()
        {
            if (ValidUntil == null)
            {
                return null;
            }

            try
            {
                // The text must match this exact pattern; it is parsed with the current culture
                // and read as local time.
                return System.DateTime.ParseExact(ValidUntil, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeLocal);
            }
            catch (System.Exception e)
            {
                // Any parse failure gives null instead of an exception.
                e.ToString();
                return null;
            }
        }
    }
}
