namespace AlviRel.Localization
{
    /// <summary>
    /// Keys of the download page texts in AppResources, for x:Static in XAML.
    /// </summary>
    public static class WowTranslation
    {
        public const string WowDownloadTitle1 = "WowDownloadTitle1";
        public const string WowDownloadTitle2 = "WowDownloadTitle2";
        public const string WowDownloadMessage = "WowDownloadMessage";
        public const string WowDownloadAll = "WowDownloadAll";
        public const string WowDownloadStart = "WowDownloadStart";
        public const string WowDownloadLater = "WowDownloadLater";
    }
}
