using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace TorneTor.http.Strategy
{
    /// <summary>
    /// Sends a request through each proxy route in turn and returns the first response that arrives
    /// without throwing.
    /// </summary>
    public class ProxyRequestStrategy : IRequestStrategy
    {
        private readonly List<ProxyRoute> _proxyUrls = new List<ProxyRoute>();

        /// <summary>
        /// If fetching routes throws, the error is logged and _proxyUrls stays empty, so SendRequest
        /// then fails with its own exception.
        /// </summary>
        public ProxyRequestStrategy()
        {
            try
            {
                var proxies = new SelectProxyRoutes();
                _proxyUrls = proxies.GetProxyRoutes();
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to get proxy urls", ex);
            }
        }

        /// <summary>
        /// A non-success status code still counts as an answer; only exceptions move on to the next
        /// proxy. The passed client is not used.
        /// </summary>
        public async Task<HttpResponseMessage> SendRequest(HttpClient client, RequestOptions options, string baseUrl,
            string endpoint)
        {
            // Iterate through all proxies and return the first successful anwser
            // If all failed then throw an exception 
            foreach (var proxy in _proxyUrls)
            {
                try
                {
                    var httpClientHandler = new HttpClientHandler
                    {
                        Proxy = new WebProxy(proxy.Address),
                        UseProxy = true
                    };

                    // Each attempt gets its own client so the handler can carry that route's
                    // proxy. It is not disposed here: that would close the connection that a
                    // response read by headers only still streams its body from.
                    var proxyClient = new HttpClient(httpClientHandler);
                    var request = new HttpRequestMessage()
                    {
                        Method = new HttpMethod(options.Method.ToString()),
                        RequestUri = new Uri(baseUrl + endpoint)
                    };

                    if (options.PostData != null) request.Content = options.PostData;

                    options.Headers?.ToList().ForEach(header =>
                    {
                        request.Headers.Add(header.Key, header.Value);
                    });
                    return await proxyClient.SendAsync(
                        request,
                        options.CompletionOption ?? HttpCompletionOption.ResponseContentRead,
                        options.CancellationToken ?? System.Threading.CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // A cancelled request ends here rather than trying the next proxy.
                    options.CancellationToken?.ThrowIfCancellationRequested();
                    Logger.Error($"Proxy {proxy.Address} failed", ex);
                }
            }

            // Reached when every route threw, or when there were no routes.
            throw new Exception("All proxy requests failed.");
        }
    }
}
