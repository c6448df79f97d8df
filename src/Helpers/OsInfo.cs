/*
 * Reports the Windows version as major.minor.build, built from registry values read through
 * RegistryApi. It also reports the display version name, and the full OS name taken from the
 * Visual Basic ComputerInfo class.
 */
using Microsoft.VisualBasic.Devices;

namespace TorneTor.Helpers
{
    class OsInfo
    {
        public static string GetOSVersion()
        {
            var majorVersion = RegistryApi.QueryNT("CurrentMajorVersionNumber");
            var minorVersion = RegistryApi.QueryNT("CurrentMinorVersionNumber");
            var build = RegistryApi.QueryNT("CurrentBuild");

            // Any value that could not be read leaves its slot empty between the dots.
            return $"{majorVersion}.{minorVersion}.{build}";
        }

        public static string GetVersionCodename()
        {
            return RegistryApi.QueryNT("DisplayVersion");
        }

        public static string GetOSName()
        {
            var osInfo = new ComputerInfo();
            return osInfo.OSFullName;
        }
    }
}
