/*
 * Result holders that the download calls return instead of throwing: a success flag, the payload
 * or checksum, and the caught exception.
 */
using TorneTor.Types;
using System;

namespace TorneTor
{
    class DownloadFileResponse
    {
        public Boolean Success { get; set; }
        public string Content { get; set; }
        public string Checksum { get; set; }
        public Exception Error { get; set; }
    }

    class DownloadVersionInfoResponse
    {
        public Boolean Success { get; set; }
        public VersionInfo versionInfo { get; set; }
        public Exception Error { get; set; }
    }
}
