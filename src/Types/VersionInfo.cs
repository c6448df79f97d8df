/*
 * Release metadata from the update API: the version label, the installer URL and the expected
 * SHA-256 hex checksum.
 */
using System;

namespace TorneTor.Types
{
    class VersionInfo
    {
        public string Version { get; set; }
        public string Download { get; set; }
        public string Checksum { get; set; }

        /// <summary>
        /// Needed so the serializer can create instances.
        /// </summary>
        public VersionInfo() { }

        public VersionInfo(string downloadURL, string _version, string checksum)
        {
            Version = _version;
            Download = downloadURL;
            Checksum = checksum;
        }
    }
}
