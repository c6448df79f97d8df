/*
 * Two layers of fallback for one HTTP call. BaseRequest tries each strategy in list order and
 * returns the first response. RetryRequest repeats that whole pass up to five times, with a fixed
 * pause after each failed pass.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorneTor.http;
using System.Net.Http;

namespace TorneTor.http
{
    class BaseRequest
    {
        private readonly List<IRequestStrategy> _strategies;

        public BaseRequest(List<IRequestStrategy> strategies)
        {
            _strategies = strategies;
        }

        public async Task<HttpResponseMessage> Create(HttpClient client, RequestOptions options, String baseUrl, String endpoint)
        {
            foreach (var strategy in _strategies)
            {
                try
                {
                    // Any response counts as success here, including error status codes, since
                    // SendAsync does not throw on them.
                    return await strategy.SendRequest(client, options, baseUrl, endpoint);
                }
                catch (Exception error)
                {
                    // A cancelled request ends here rather than moving on.
                    options.CancellationToken?.ThrowIfCancellationRequested();
                    Logger.Error("Strategy " + strategy.GetType().Name + " failed", error);
                }
            }
            throw new Exception("All request strategies failed.");
        }
    }

    class RetryRequest : BaseRequest
    {

        private readonly int _maxRetries = 5;
        private readonly TimeSpan _delay = TimeSpan.FromMilliseconds(3000);

        public RetryRequest(List<IRequestStrategy> strategies) : base(strategies)
        {
           
        }
        /// <summary>
        /// Hides rather than overrides the base Create, so the retry loop runs only when called
        /// through a RetryRequest reference, as CustomHttpClient does.
        /// </summary>
        public async Task<HttpResponseMessage> Create(HttpClient client, RequestOptions options, String baseUrl, String endpoint)
        {
            for (int i = 0; i < _maxRetries; i++)
            {
                try
                {
                    // Cancellation also lands in the catch, where it ends the loop instead of
                    // being retried.
                    return await base.Create(client, options, baseUrl, endpoint);
                }
                catch (Exception error)
                {
                    // A timeout from HttpClient itself does not cancel this token, so it is
                    // retried like any other failure.
                    options.CancellationToken?.ThrowIfCancellationRequested();
                    Logger.Error($"Request failed, retrying in {_delay.TotalMilliseconds}ms", error);
                    // The delay also follows the fifth failed pass, so giving up takes at least
                    // five 3000 ms waits, 15 seconds, on top of request time.
                    await Task.Delay(_delay);
                }
            }
            throw new Exception("All request strategies failed.");
        }
    }

}
