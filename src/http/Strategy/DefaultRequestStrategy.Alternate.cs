/*
 * Sends one request directly with the shared HttpClient, building a new HttpRequestMessage from
 * the options on every call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;

namespace TorneTor.http.Strategy
{
    public class DefaultRequestStrategy : IRequestStrategy
    {
       public async Task<HttpResponseMessage> SendRequest(HttpClient client, RequestOptions options, String baseUrl, String endpoint)
        {
            HttpRequestMessage request = new HttpRequestMessage
            {
                Method = new HttpMethod(options.Method.ToString()),
                RequestUri = new Uri(baseUrl + endpoint)

            };
            if(options.PostData != null)
            {
                request.Content = options.PostData;
            }
            if (options.Headers != null)
            {
                options.Headers.ToList().ForEach(header => request.Headers.Add(header.Key, header.Value));
            }

            // Unset options default to buffering the whole body and to no cancellation.
            HttpCompletionOption completionOption = options.CompletionOption ?? HttpCompletionOption.ResponseContentRead;
            CancellationToken cancellationToken = options.CancellationToken ?? CancellationToken.None;
            return await client.SendAsync(request, completionOption, cancellationToken);
        }


    }

}
