/*
 * Collects proxy addresses for the downloader from three sources: the http and https environment
 * variables, the machine-wide Internet Settings key, and the same key under each user profile in
 * HKEY_USERS. Registry values count only where ProxyEnable reads "1". Results are joined in that
 * source order, which is the order DownloadClient tries them. Each string is turned into a route,
 * with an http scheme added when it is missing. Registry failures are logged and leave that
 * source's list as far as it got.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Environment = System.Environment;

namespace TorneTor.http
{
    internal class ProxyRoute
    {
        public string Address { get; set; }
    }
    
    internal class SelectProxyRoutes
    {
        /// <summary>
        /// Needs at least four dash-separated numbers at the end. "S-1-5-21-7-8-9-1001" matches,
        /// "S-1-5-18" has only three groups and does not, and a name ending in _Classes fails the
        /// end anchor.
        /// </summary>
        static readonly Regex userSIDRegex = new Regex(@"\S-\d{1,}-\d{1,}-\d{1,}-\d{1,}$");
        
        public List<ProxyRoute> GetProxyRoutes()
        {
            // 1. Extract environment proxy
            List<string> envProxy = GetEnvProxies();

            // 2. Extract global machine proxy
            List<string> systemProxy = GetSystemProxy();

            // 3. Extract user level proxies from HKEY_USERS
            List<string> userProxies = GetUserProxies();

            // 4. Combine all lists
            List<string> allProxies = new List<string>();
            // Duplicates across sources are kept, so a proxy set both in the environment and in
            // the registry is tried twice. Only the user list is deduplicated.
            allProxies.AddRange(envProxy);
            allProxies.AddRange(systemProxy);
            allProxies.AddRange(userProxies);
            
            // Every entry here is a non-null string, so ProxyToRoute never returns null for this
            // list.
            return allProxies.Select(ProxyToRoute).ToList();
        }

        private List<string> GetEnvProxies()
        {
            List<string> proxies = new List<string>();

            // The lower-case name wins when both forms are set, and http comes before https.
            AddProxyIfExists(proxies, "http_proxy", "HTTP_PROXY");
            AddProxyIfExists(proxies, "https_proxy", "HTTPS_PROXY");
            
            return proxies;
        }

        private List<string> GetSystemProxy()
        {
            List<string> proxies = new List<string>();

            string registryKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            
            try
            {
     
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKey))
                {
                    if (key != null)
                    {
                        object proxyEnable = key.GetValue("ProxyEnable");
                
                        // Compares the value's string form, so both a DWORD 1 and a string "1"
                        // enable the proxy.
                        if (proxyEnable != null && proxyEnable.ToString() == "1")
                        {
                            object value = key.GetValue("ProxyServer");
                            if (value != null)
                            {
                                // A per-protocol list such as "http=a;https=b" gives one entry each.
                                proxies.AddRange(value.ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Substring(entry.IndexOf('=') + 1)));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to get system proxy", e);
            }
            
            return proxies;
        }

        private List<string> GetUserProxies()
        {
            // Because this is a set, a proxy configured identically for several users appears
            // once. Its position in the result is not tied to user order.
            var proxies = new HashSet<string>();

            // Iterate through all user keys in HKEY_USERS
            try
            {
                using (RegistryKey hku = Registry.Users)
                {
                    foreach (var subKeyName in hku.GetSubKeyNames())
                    {
                        if (userSIDRegex.IsMatch(subKeyName))
                        {
                            string proxyPath = subKeyName +
                                               @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

                            using (RegistryKey userProxyKey = hku.OpenSubKey(proxyPath))
                            {
                                if (userProxyKey != null)
                                {
                                    object proxyEnable = userProxyKey.GetValue("ProxyEnable");
                                    if (proxyEnable != null && proxyEnable.ToString() == "1")
                                    {
                                        object value = userProxyKey.GetValue("ProxyServer");
                                        if (value != null)
                                        {
                                            proxies.UnionWith(value.ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Substring(entry.IndexOf('=') + 1)));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to get user proxy", e);  
            }

            // Built after the catch, so users scanned before an exception still contribute their
            // proxies.
            return new List<string>(proxies);
        }

        private void AddProxyIfExists(List<string> proxies, string envVarLower, string envVarUpper)
        {
        	string proxy = Environment.GetEnvironmentVariable(envVarLower) ?? Environment.GetEnvironmentVariable(envVarUpper);
        	if (proxy != null)
        	{
        		proxies.Add(proxy);
        	}
        }
        
        private ProxyRoute ProxyToRoute(object proxy)
        {

            string url = proxy as string;

            if (url == null)
            {
                return null;
            }
			
            // Check if the URL already has a protocol
            if (Regex.IsMatch(url, @"^(http|https):\/\/"))
            {
                // Already has a protocol, no change needed
                return new ProxyRoute
                {
                    Address = url
                };
            }

            // Add default protocol if missing
            return new ProxyRoute
            {
                Address = "http://" + url
            };
        }
    }
}
