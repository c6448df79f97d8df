/*
 * Builds the JSON event body for one error report. The constructor captures the message, user,
 * environment, breadcrumbs, a UTC timestamp and, when one is given, an exception. Callers may then
 * add extra tags. ToJson assembles the payload from tag, exception, stack and breadcrumb builders
 * that all read that stored state, and SentryRequest.Capture posts the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using TorneTor.Helpers;
using Exception = System.Exception;

namespace TorneTor.Sentry
{
    internal class SentryError
    {
        /// <summary>
        /// Optional; when null, the activation token and user tags are left out of the tag map.
        /// </summary>
        private SentryUser user;
        
        private string message { get; set; }
        
        private string timestamp { get; set; }
        
        private Exception exception { get; set; }
        
        private string environment { get; set; }
        
        /// <summary>
        /// Must be non-null before ToJson runs, because BuildBreadcrumbs calls Select on it.
        /// </summary>
        private List<SentryBreadcrumb> Breadcrumbs { get; set; }
        
        /// <summary>
        /// Holds tags supplied by the caller. ToJson also writes the "stack" entry here, so a
        /// caller's value under that key is replaced.
        /// </summary>
        private Dictionary<string, string> extraTags = new Dictionary<string, string>();
        
        public SentryError(SentryUser sentryUser, string sentryEnvironment, string errorMessage, List<SentryBreadcrumb> breadcrumbs, object errorCulprit = null)
        {
            message = errorMessage;
            user = sentryUser;
            environment = sentryEnvironment;
            // The timestamp has second precision and a literal Z. The invariant culture keeps
            // digits and separators the same whatever the machine locale.
            timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            Breadcrumbs = breadcrumbs;
            
            // A culprit that is not an Exception is dropped, which leaves the exception section
            // and the stack entry null.
            if (errorCulprit is Exception)
            {
                exception = errorCulprit as Exception;
            }
        }
        
        private Dictionary<string, string> BuildBasicTags()
        {
            var tags = new Dictionary<string, string>
            {
                { "platform", "win32" },
                { "OSName", OsInfo.GetOSName() },
                { "OSVersion", OsInfo.GetOSVersion() },
                { "OSVersionCodename", OsInfo.GetVersionCodename() },
                { "BinaryVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString() },
                { "server_name", Environment.MachineName },
                { "UserDomainName", Environment.UserDomainName }
            };
            
            if (user != null)
            {
                tags["ActivationToken"] = user.activationToken;
                tags["User"] = user.userName;
            }

            return tags;
        }
        
        public void AddExtraTag(string key, string keyValue)
        {
            extraTags[key] = keyValue;
        }

        private object BuildException()
        {
            if (exception == null)
            {
                return null;
            }

            // The type name and the value both come from the innermost exception, so a wrapped
            // error reports its cause.
            return new {
                type = exception.GetBaseException().GetType().Name,
                value = exception.GetBaseException().Message
            };
        }
        
        private object BuildBreadcrumbs()
        {
            return new {
                values = Breadcrumbs.Select(crumb => new {
                    timestamp= crumb.Timestamp,
                    message = crumb.Title,
                    level = crumb.Level
                }).ToList()
            };
        }
        
        private string ExtractStackTrace()
        {
            if (exception == null)
            {
                return null;
            }

            // An "OriginStackTrace" entry in the exception's Data takes precedence over the
            // exception's own stack trace, and its string form is sent.
            var originStack = exception.Data["OriginStackTrace"];
            
            if (originStack != null)
            {
                return originStack.ToString();
            }

            return exception.StackTrace;
        }
        
        private Dictionary<string, string> BuildExtraTags()
        {
            // Uses the indexer, so repeated ToJson calls overwrite the same "stack" key rather
            // than failing on a duplicate.
            AddExtraTag("stack", ExtractStackTrace());
            return extraTags;
        }

        public string ToJson()
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            
            // JavaScriptSerializer writes anonymous-type property names as JSON keys and
            // dictionaries as objects. The level is fixed to "error" for every report.
            return json.Serialize(new {
                timestamp = this.timestamp,
                message = this.message,
                tags = BuildBasicTags(),
                exception = BuildException(),
                extra = BuildExtraTags(),
                breadcrumbs = BuildBreadcrumbs(),
                level = "error",
                environment = this.environment
            });
        }
        
    }
}
