/*
 * Sends one request through the shared HttpClient and lets any exception reach BaseRequest, so
 * that the next strategy is tried.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace TorneTor.http.Strategy
{
    public class DefaultRequestStrategy: IRequestStrategy
    {
        public async Task<HttpResponseMessage> SendRequest(HttpClient client, RequestOptions options, string baseUrl, string endpoint)
        {
            var request = new HttpRequestMessage
            {
                Method = new HttpMethod(options.Method.ToString()),
                RequestUri = new System.Uri(baseUrl + endpoint),
            };

            if (options.PostData != null)
            {
                request.Content = options.PostData;
            }

            // Every supplied header goes onto the request headers, not the content headers.
            options.Headers?.ToList().ForEach(header => { request.Headers.Add(header.Key, header.Value); });
            
            // The defaults read the whole body and allow no cancellation.
            var completionType = options.CompletionOption ?? HttpCompletionOption.ResponseContentRead;
            var cancellationToken = options.CancellationToken ?? System.Threading.CancellationToken.None;
            
            return await client.SendAsync(request, completionType, cancellationToken);
        }
    }
}
