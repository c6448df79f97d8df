/*
 * HTTP verbs a request can use; the proxy strategy passes the enum name to HttpMethod.
 */
using System.Net.Http;

namespace TorneTor.http
{
    public enum RequestMethod
    {
        GET,
        POST,
        PUT,
        DELETE
    }
}
