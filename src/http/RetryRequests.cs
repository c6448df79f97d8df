/*
 * BaseRequest tries each strategy once in list order and returns the first response that arrives
 * without an exception. RetryRequest repeats that pass up to five times, with a three-second pause
 * after each failed pass.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace TorneTor.http
{
    internal class BaseRequest
    {
        private readonly List<IRequestStrategy> _strategies;

        public BaseRequest(List<IRequestStrategy> strategies)
        {
            this._strategies = strategies;
        }

        public async Task<HttpResponseMessage> Create(HttpClient client, RequestOptions options, string baseUrl, string endpoint)
        {
            foreach (var strategy in _strategies)
            {
                try
                {
                    // Only an exception moves on to the next strategy; a response with an error
                    // status code is returned as it is.
                    return await strategy.SendRequest(client, options, baseUrl, endpoint);
                }
                catch (Exception ex)
                {
                    // A cancelled request ends here rather than moving on.
                    options.CancellationToken?.ThrowIfCancellationRequested();
                    Logger.Error($"Strategy {strategy.GetType().Name} failed", ex);
                }
            }

            throw new Exception("All request strategies failed.");
        }
    }

    internal class RetryRequest : BaseRequest
    {
        
        private readonly int _maxRetries = 5;
        
        private readonly TimeSpan _delay = TimeSpan.FromMilliseconds(3000);

        public RetryRequest(List<IRequestStrategy> strategies) : base(strategies)
        {
        }

        /// <summary>
        /// Hides rather than overrides the base Create, so the loop runs only through a
        /// RetryRequest-typed reference. With two strategies, that means up to ten sends and five
        /// pauses, or 15 seconds of waiting, before the final exception.
        /// </summary>
        public async Task<HttpResponseMessage> Create(HttpClient client, RequestOptions options, string baseUrl, string endpoint)
        {
            for (int attempt = 0; attempt < _maxRetries; attempt++)
            {
                try
                {
                    return await base.Create(client, options, baseUrl, endpoint);
                }
                catch (Exception err)
                {
                    options.CancellationToken?.ThrowIfCancellationRequested();
                    Logger.Error($"Request failed, retrying in {_delay.TotalMilliseconds}ms", err);
                    await Task.Delay(_delay);
                }
            }

            throw new Exception("All request strategies failed.");
        }
    }
}
