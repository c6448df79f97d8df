/*
 * Per-request settings passed from CustomHttpClient through the retry layer to a strategy. Null
 * headers, body, completion option or token fall back to defaults there.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;


namespace TorneTor.http
{
    public struct RequestOptions
    {
        public RequestMethod Method { get; set; }
        
        // Used for stream downloads
        public HttpCompletionOption? CompletionOption { get; set; }
        
        public CancellationToken? CancellationToken { get; set; }
        
        public Dictionary<string, string> Headers { get; set; }
        
        public StringContent PostData { get; set; }
    }
}
