/*
 * Says whether the installer download succeeded and carries any header checksum.
 */
namespace TorneTor.Types
{
    class DownloadResult
    {
        public bool downloaded;
        public string checksum { get; set; }

        public DownloadResult() { }
    }
}
