/*
 * Sends GET, POST and streamed download requests through one shared HttpClient. Each call builds a
 * new RetryRequest over the same strategy list, together with an options struct. It then hands
 * both to RetryRequest.Create, which repeats the strategy pass on failure. Get and Post append the
 * endpoint to the base URL, while Download passes the full URL with an empty endpoint.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using TorneTor.http.Strategy;


namespace TorneTor.http {
    /**
     * 
     * Allows for retrying network request using different network strategies.
     *
     */
    internal class CustomHttpClient: HttpClientInterface
    {
        private HttpClient client { get; set; }
        
        private string baseUrl { get; set; }
        
        private List<IRequestStrategy> strategies { get; set; }
        
        public CustomHttpClient(string baseUrl)
        {
            // A single HttpClient is reused for every request this instance makes.
            this.client = new HttpClient();
            this.baseUrl = baseUrl;
            // Order of strategies matters, first will be used first
            this.strategies = new List<IRequestStrategy>()
            {
                new DefaultRequestStrategy(),
                new ProxyRequestStrategy()
            };
        }
        
        public Task<HttpResponseMessage> Get(string endpoint)
        {
            RetryRequest request = new RetryRequest(strategies);
            
            RequestOptions options = new RequestOptions
            {
                Method = RequestMethod.GET
            };

            // The variable is typed RetryRequest, so its own Create with the retry loop runs,
            // rather than the single pass in BaseRequest.
            return request.Create(client, options, baseUrl, endpoint);
        }

        public Task<HttpResponseMessage> Post(string endpoint, StringContent postData, Dictionary<string, string> headers)
        {
            RetryRequest request = new RetryRequest(strategies);

            RequestOptions options = new RequestOptions
            {
                Method = RequestMethod.POST,
                Headers = headers,
                PostData = postData
            };

            return request.Create(client, options, baseUrl, endpoint);
        }

        public Task<HttpResponseMessage> Download(string downloadUrl, CancellationToken cancellationToken)
        {
            RetryRequest request = new RetryRequest(strategies);

            RequestOptions options = new RequestOptions
            {
                Method = RequestMethod.GET,
                CompletionOption = HttpCompletionOption.ResponseHeadersRead,
                CancellationToken = cancellationToken
            };

            return request.Create(client, options, downloadUrl,"");
        }
    }
}
