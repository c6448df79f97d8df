/*
 * Turns a DSN into the project ID, key and base address, then posts serialised errors to the store
 * endpoint through CustomHttpClient. Each request carries the auth header built from that key.
 */
using System;
using System.Net.Http;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using TorneTor.http;

namespace TorneTor.Sentry
{
    internal class SentryRequest
    {
        private string sentryPublicKey { get; set; }
        
        private string injestEndpoint { get; set; }
        
        private CustomHttpClient sentryHttp { get; set; }
        
        private string projectID { get; set; }

        private int sentryApiVersion = 7;
        
        private string sentryClientName = "TorneTor/1.0";
        
        public SentryRequest(string dsnUrl)
        {
            // dsn: https://<public_key>@<host>/<project_id>
            string[] urlParts = dsnUrl.Split('/');

            string baseUrl = urlParts[2];
            projectID = urlParts[urlParts.Length - 1];
            sentryPublicKey = baseUrl.Split('@')[0];

            injestEndpoint = $"https://{baseUrl}";
            sentryHttp = new CustomHttpClient(injestEndpoint);
        }
        
        private string CreateAuthHeader()
        {
            return $"Sentry sentry_version={sentryApiVersion}, sentry_client={sentryClientName}, sentry_key={sentryPublicKey}";
        }

        /// <summary>
        /// Resolves to false on a non-success status. If every retry fails, the exception from
        /// CustomHttpClient propagates to the caller instead.
        /// </summary>
        public async Task<bool> Capture(SentryError error)
        {
            StringContent body = new StringContent(error.ToJson(), System.Text.Encoding.UTF8, "application/json");
            
            var headers = new System.Collections.Generic.Dictionary<string, string> { { "X-Sentry-Auth", CreateAuthHeader() } };

            HttpResponseMessage response = await sentryHttp.Post($"/api/{projectID}/store/", body, headers);

            return response.IsSuccessStatusCode;
        }
    }
}
