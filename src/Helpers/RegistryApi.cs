/*
 * Reads one named value from the Windows NT CurrentVersion key under HKEY_LOCAL_MACHINE and
 * returns it as text.
 */
using System;
using Microsoft.Win32;

namespace TorneTor.Helpers
{
    class RegistryApi
    {
        public static string QueryNT(string property)
        {
            try
            {
                using (var regKey =
                       Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    if (regKey != null)
                    {
                        var value = regKey.GetValue(property);
                        if (value != null) return value.ToString();
                    }
                }
            }
            catch (Exception)
            {
            }

            // A missing key, a missing value or an exception while reading all end here as an
            // empty string. Callers cannot tell these cases from a value that is stored empty.
            return "";
        }
    }
}
