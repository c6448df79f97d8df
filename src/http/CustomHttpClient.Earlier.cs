/*
 * Wraps an HttpClient bound to the API base URL with fixed key and user-agent headers, and
 * rethrows any GET failure as a new exception naming the endpoint.
 */
using TorneTor.Types;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace TorneTor.http
{
    class CustomHttpClient
    {
        public readonly HttpClient httpClient;

        public CustomHttpClient(string baseURL)
        {
            httpClient = new HttpClient();
            // baseURL must be absolute; a relative string such as "/api/v1" makes the Uri
            // constructor throw.
            httpClient.BaseAddress = new Uri(baseURL);
            httpClient.DefaultRequestHeaders.Add("cs-api-key", "API_KEY_PLACEHOLDER");

            httpClient.DefaultRequestHeaders.UserAgent.Clear();
            httpClient.DefaultRequestHeaders.UserAgent
                .ParseAdd("SolsaVikAPNGUIInstaller/5.0.0 (Windows; 10.0.23624; arm64; GUI Installer)");
        }

        public async Task<HttpResponseMessage> Get(string endpoint)
        {
            try
            {
                return await this.httpClient.GetAsync(endpoint);
            } catch(Exception err) {
                // Carries only the original message, not the exception itself.
                throw new Exception(
                    $"Unable to send GET to ${endpoint}: " + err.Message);
            }
        }
    }
}
