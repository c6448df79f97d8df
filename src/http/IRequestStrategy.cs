/*
 * Contract for sending a request: given a client, options, a base URL and an endpoint, it returns
 * the response.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace TorneTor.http
{
    interface IRequestStrategy
    {
        Task<HttpResponseMessage> SendRequest(HttpClient client, RequestOptions options, string baseUrl, string endpoint);
    }
}
