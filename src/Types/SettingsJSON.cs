/*
 * Settings deserialized by AppSettings from the embedded JSON, matched to these property names.
 */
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
