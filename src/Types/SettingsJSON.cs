namespace TorneTor.Types
{
    class SettingsJSON
    {
        public string ApiBaseUrl { get; set; }
        public string Region { get; set; }
        public string ActivationToken { get; set; }
        public string SentryDsn { get; set; }
    }
}
