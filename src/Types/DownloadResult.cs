namespace TorneTor.Types
{
    class DownloadResult
    {
        public bool downloaded;
        public string checksum { get; set; }
    }
}
