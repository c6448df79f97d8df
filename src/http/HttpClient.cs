/*
 * Wraps one shared HttpClient behind Get, Post and Download calls. Each call packs its arguments
 * into a RequestOptions value and hands it to a new RetryRequest. The retry object walks the same
 * strategy list in order on every attempt, so the first strategy is always tried before the
 * second.
 */
using TorneTor.http.Strategy;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.http
{
    /// <summary>
    /// Null members mean unset. DefaultRequestStrategy then falls back to full content reading and
    /// no cancellation.
    /// </summary>
    public struct RequestOptions
    {
        public RequestMethod Method { get; set; }
        public HttpCompletionOption? CompletionOption { get; set; }
        public CancellationToken? CancellationToken { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public StringContent PostData { get; set; }
    }

    class CustomHttpClient : HttpClientInterface
    {

        private HttpClient client { get; set; }
        private String baseUrl { get; set; }

        private List<IRequestStrategy> strategies { get; set; }
        public CustomHttpClient(string baseUrl)
        {
            this.client = new HttpClient();
            this.baseUrl = baseUrl;
            // List order is the attempt order within each retry round.
            this.strategies = new List<IRequestStrategy>
            {
                new DefaultRequestStrategy(),
                new ProxyRequestStrategy(),
            };
        }

        public Task<HttpResponseMessage> Get(String endpoint)
        {

            RetryRequest retryRequest = new RetryRequest(this.strategies);
            // Get and Post carry no cancellation token, so they end only with a response or once
            // all retries are exhausted.
            RequestOptions options = new RequestOptions()
            {
                Method = RequestMethod.GET
            };
            return retryRequest.Create(this.client, options, this.baseUrl, endpoint);
        }

        public Task<HttpResponseMessage> Post(String endpoint, StringContent postData, Dictionary<string, string> headers)
        {

            RetryRequest retryRequest = new RetryRequest(this.strategies);
            RequestOptions options = new RequestOptions()
            {
                Method = RequestMethod.POST,
                Headers = headers,
                PostData = postData
            };
            return retryRequest.Create(this.client, options, this.baseUrl, endpoint);
        }
        public Task<HttpResponseMessage> Download(String downloadUrl, CancellationToken cancellationToken)
        {

            RetryRequest retryRequest = new RetryRequest(this.strategies);
            RequestOptions options = new RequestOptions()
            {
                Method = RequestMethod.GET,
                CompletionOption = HttpCompletionOption.ResponseHeadersRead,
                CancellationToken = cancellationToken,
            };
            // The full URL goes in as the base with an empty endpoint, because the strategy joins
            // the two by plain concatenation. ResponseHeadersRead lets the body be read as a
            // stream.
            return retryRequest.Create(this.client, options, downloadUrl, "");
        }
    }
}
