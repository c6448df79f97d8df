/*
 * Contract for an HTTP client that does a plain GET of an endpoint and a cancellable download from
 * a full URL.
 */
using System.Net.Http;
using TorneTor.Helpers;
using TorneTor.http.Strategy;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.http
{
    internal interface HttpClientInterface
    {
        Task<HttpResponseMessage> Get(string endpoint);

        Task<HttpResponseMessage> Download(string downloadUrl, CancellationToken cancellationToken);
    }
}
