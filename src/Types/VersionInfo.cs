namespace TorneTor.Types
{
    class VersionInfo
    {
        public string Version { get; set; }
        public string Download {  get; set; }
        public string Checksum { get; set; }

        public VersionInfo() {}

        public VersionInfo(string downloadURL, string _version, string checksum)
        {
            Version = _version;
            Download = downloadURL;
            Checksum = checksum;
        }
    }
}
