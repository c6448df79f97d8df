using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TorneTor.http
{
    class ProxyRoute
    {
        public string Address { get; set; }

        public ProxyRoute() { }
    }

    class SelectProxyRoutes
    {
        /// <summary>
        /// Anchored at the end and needing four numeric groups. S-1-5-21-1-2-3-1001 matches, while
        /// S-1-5-21-1-2-3-1001_Classes, S-1-5-18 and .DEFAULT do not.
        /// </summary>
        static readonly Regex userSIDRegex = new Regex(@"\S-\d{1,}-\d{1,}-\d{1,}-\d{1,}$");

        public List<ProxyRoute> GetProxyRoutes()
        {
            var envProxies = GetEnvProxies();
            var systemProxies = GetSystemProxy();
            var userProxies = GetUserProxies();

            var dirtyProxyList = new List<String>();
            dirtyProxyList.AddRange(envProxies);
            dirtyProxyList.AddRange(systemProxies);
            dirtyProxyList.AddRange(userProxies);

            // Sources are joined without deduplication, so an address set in more than one place
            // appears more than once. Only the per-user list is deduplicated.
            return dirtyProxyList.Select(ProxyToRoute).ToList();
        }

        private List<string> GetEnvProxies()
        {
            var proxies = new List<string>();

            // The uppercase name is read only when the lowercase lookup returns null.
            AddProxyIfExists(proxies, "http_proxy", "HTTP_PROXY");
            AddProxyIfExists(proxies, "https_proxy", "HTTPS_PROXY");

            return proxies;
        }

        private List<string> GetSystemProxy()
        {
            var proxies = new List<string>();
            const String subKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        object isEnabled = key.GetValue("ProxyEnable");

                        // ProxyEnable is compared by its string form, so a DWORD of 1 enables it.
                        // Any other value, or none, leaves the list empty.
                        if (isEnabled != null && isEnabled.ToString() == "1")
                        {
                            var systemProxy = key.GetValue("ProxyServer");
                            if (systemProxy != null)
                            {
                                proxies.AddRange(SplitProxyServer(systemProxy));
                            }
                        }
                    }
                }
            }
            catch (Exception getSystemProxyError)
            {
                Logger.Error("Unable to get system proxy", getSystemProxyError);
            }

            return proxies;
        }

        private List<string> GetUserProxies()
        {
            // A set, so the same server configured for several users is kept once. Its order is
            // not defined.
            var proxies = new HashSet<string>();
            try
            {
                using (RegistryKey usersKey = Registry.Users)
                {
                    var sids = usersKey.GetSubKeyNames();

                    foreach (var sid in sids)
                    {
                        // Check to not get component class keys how contains the same path on some computers
                        if (userSIDRegex.IsMatch(sid))
                        {
                            var sidPath = sid + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

                            using (RegistryKey key = usersKey.OpenSubKey(sidPath))
                            {

                                if (key != null)
                                {
                                    var isEnabled = key.GetValue("ProxyEnable");

                                    if (isEnabled != null && isEnabled.ToString() == "1")
                                    {
                                        var userProxy = key.GetValue("ProxyServer");
                                        if (userProxy != null)
                                        {
                                            proxies.UnionWith(SplitProxyServer(userProxy));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception getUserProxyError)
            {
                // The catch sits outside the loop, so one failing hive stops the scan and only
                // servers found before it are returned.
                Logger.Error("Unable to get user proxy", getUserProxyError);
            }

            return new List<string>(proxies);
        }
        /// <summary>
        /// A per-protocol ProxyServer list such as "http=a;https=b" gives one entry each.
        /// </summary>
        private static IEnumerable<string> SplitProxyServer(object proxyServer)
        {
            // Without an '=', IndexOf gives -1 and the whole entry is kept. So a:80 stays a:80,
            // while http=a:80;https=b:443 gives a:80 and b:443.
            return proxyServer.ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Substring(entry.IndexOf('=') + 1));
        }
        private void AddProxyIfExists(List<string> proxies, String envVarLower, String envVarUpper)
        {
            String proxy = Environment.GetEnvironmentVariable(envVarLower) ?? Environment.GetEnvironmentVariable(envVarUpper);
            if (proxy != null)
            {
                proxies.Add(proxy);
            }
        }
        private ProxyRoute ProxyToRoute(object proxy)
        {
            if (!(proxy is string proxyString))
            {
                return null;
            }

            if (Regex.IsMatch(proxyString, @"^(http|https):\/\/"))
            {
                return new ProxyRoute
                {
                    Address = proxyString
                };
            }

            return new ProxyRoute
            {
                Address = $"http://{proxyString}"
            };
        }
    }
}
