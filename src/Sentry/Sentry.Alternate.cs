/*
 * Builds error reports and posts them to a Sentry store endpoint. SentryClient reads the DSN and
 * settings on construction and hooks unhandled exceptions. It turns each capture into a
 * SentryError that carries user tags, machine tags, the exception and a snapshot of the
 * breadcrumbs collected process-wide through the static AddBreadcrumb. SentryError.ToJson
 * serialises the payload, and SentryRequest sends it through CustomHttpClient with the auth
 * header. When no DSN is configured, the request object is never created and every capture does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TorneTor.http;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Reflection;
using TorneTor.Helpers;
using System.Text.RegularExpressions;

namespace TorneTor.Sentry
{
    public class SentryBreadcrumb
    {
        public SentryBreadcrumbLevel Level { get; set; }
        public string Title { get; set; }
        public string Timestamp { get; set; }

        public SentryBreadcrumb(SentryBreadcrumbLevel level, string title)
        {
            Level = level;
            Title = title;
            // Taken in UTC when the crumb is created, not when a report is sent.
            Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }
    }


    public class SentryClient
    {

        private SentryRequest api { get; set; }
        private SentryUser user { get; set; }
        /// <summary>
        /// Static, so crumbs from every SentryClient instance land in one list. Both reads and
        /// writes lock on the list itself, and each report carries every crumb added so far.
        /// </summary>
        static List<SentryBreadcrumb> breadcrumbs = new List<SentryBreadcrumb>();
        /// <summary>
        /// Default release value, kept when the API base URL yields no environment.
        /// </summary>
        private string sentryEnvironment = "production";

        public SentryClient()
        {
            // Subscribed before Setup, but the handler checks api, so without a DSN unhandled
            // exceptions are not reported.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
            Setup();
        }

        public void SetUser(string activationToken, string userName)
        {
            this.user = new SentryUser(activationToken, userName);
        }

        private void Setup()
        {
            Types.SettingsJSON settings = new AppSettings().getCurrentSettings();
            string dsnKey = settings?.SentryDsn;
            // Computed before the DSN check; missing settings or ApiBaseUrl keep the current value.
            string envFromApiBaseUrl = ExtractEnvFromUrl(settings?.ApiBaseUrl);

            // Returning here also keeps sentryEnvironment at its default, because the extracted
            // value is only assigned after this check.
            if (String.IsNullOrWhiteSpace(dsnKey))
            {
                Logger.Log("Unable to initiulaize Sentry client. SentryDsn is not set");
                return;
            }

            this.api = new SentryRequest(dsnKey);
            this.sentryEnvironment = envFromApiBaseUrl;
        }

        private string ExtractEnvFromUrl(string url)
        {
            // Non-greedy capture between cs- and -dapi. A base URL with host cs-qa-dapi yields qa,
            // and a null URL is treated as empty and keeps the current environment.
            string IntegrationTestingApiBaseRegex = "cs-(.*?)-dapi";
            Match match = Regex.Match(url ?? string.Empty, IntegrationTestingApiBaseRegex);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            return this.sentryEnvironment;
        }

        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            if (this.api != null)
            {
                Exception ex = (Exception)e.ExceptionObject;
                // Synchronous, so sending finishes before this handler returns.
                CaptureSync("Uncaught Exception", ex);
            }
        }

        private async Task Capture(string message, Exception err = null)
        {
            if (this.api != null)
            {
                SentryError error;
                lock (breadcrumbs)
                {
                    // A copy, so crumbs added while the report is sent do not change it.
                    error = new SentryError(user, sentryEnvironment, message, breadcrumbs.ToList(), err);
                }
                // The bool result of SentryRequest.Capture is not checked, so a rejected report
                // passes silently here. Thrown errors propagate to the caller.
                await this.api.Capture(error);
            }
        }
        public void CaptureSync(string message, Exception err = null)
        {
            // Blocks the calling thread until the report is sent, including all HTTP retries and
            // their delays. Capture runs on the pool, so its continuations never need this thread.
            Task.Run(() => Capture(message, err)).Wait();
        }

        public void CaptureAsync(string message, Exception err = null)
        {
            // The task is neither kept nor awaited, so the caller returns at once and never sees
            // an exception from sending.
            Task.Run(async () =>
            {
                await Capture(message, err);
            });
        }

        public static void AddBreadcrumb(SentryBreadcrumbLevel level, string title)
        {
            var crumb = new SentryBreadcrumb(level, title);
            lock (breadcrumbs)
            {
                breadcrumbs.Add(crumb);
            }
        }
    }

    class SentryError
    {
        private string message { get; set; }
        private string timestamp { get; set; }
        private Exception exception { get; set; }
        private SentryUser user;
        private string environment { get; set; }
        private List<SentryBreadcrumb> Breadcrumbs { get; set; }
        private Dictionary<string, string> extraTags = new Dictionary<string, string>();

        public SentryError(SentryUser sentryUser, string sentryEnvironment, string errorMessage, List<SentryBreadcrumb> breadcrumbs, object errorCulprit = null)
        {
            message = errorMessage;
            user = sentryUser;
            environment = sentryEnvironment;
            // Second precision in invariant culture, unlike breadcrumb timestamps, which carry
            // milliseconds.
            timestamp = DateTime.UtcNow.ToString(
                            "yyyy-MM-ddTHH:mm:ssZ",
                            System.Globalization.CultureInfo.InvariantCulture
                            );
            // The client passes a copy of its shared list, taken when the report is made.
            Breadcrumbs = breadcrumbs;
            // Any other culprit object is dropped, leaving exception null, so the payload has no
            // exception or stack entry.
            if (errorCulprit is Exception) {
                exception = errorCulprit as Exception;
            }
        }


        private Dictionary<string, string> BuildBasicTags()
        {
            var tags = new Dictionary<string, string>()
            {
                { "platform", "win32" },
                { "OSName", OsInfo.GetOSName() },
                { "OSVersion", OsInfo.GetOSVersion() },
                { "OSVersionCodename", OsInfo.GetVersionCodename() },
                { "BinaryVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString() },
                { "server_name", Environment.MachineName },
                { "UserDomainName", Environment.UserDomainName }
            };
            // User tags appear only after SetUser has been called on the client that made this
            // report.
            if (user != null)
            {
                tags["ActivationToken"] = user.activationToken;
                tags["User"] = user.userName;
            }
            return tags;
        }

        public void AddExtraTag(string key, string keyValue)
        {
            // Indexer assignment, so repeating a key replaces its value instead of throwing.
            extraTags[key] = keyValue;
        }

        private object BuildException()
        {
            if (this.exception == null)
            {
                return null;
            }
            // Type and message both come from the innermost exception.
            return new {
                type = this.exception.GetBaseException().GetType().Name,
                value = this.exception.GetBaseException().Message
            };
        }

        private object BuildBreadcrumbs()
        {
            return new {
                values = Breadcrumbs.Select(crumb => new { timestamp = crumb.Timestamp, message = crumb.Title, level = crumb.Level }).ToList()
            };
        }

        private string ExtractStackTrace()
        {
            // An OriginStackTrace entry in Data, when present, is reported instead of the
            // exception's own StackTrace. Only called when exception is set.
            var errorDataStackTrace = exception.Data["OriginStackTrace"];
            if (errorDataStackTrace != null)
            {
                return errorDataStackTrace.ToString();
            }
            return exception.StackTrace;
        }

        private Dictionary<string, string> BuildExtraTags()
        {
            if (this.exception != null)
            {
                // Writes into the extraTags field, so calling ToJson twice reuses the same stack
                // key rather than adding a second one.
                AddExtraTag("stack", ExtractStackTrace());
            }

            return this.extraTags;
        }

        public string ToJson()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // These member names become the JSON keys. Level is always error, and the environment
            // string is sent as release.
            var errorToBeSent = new
            {
                timestamp = this.timestamp,
                message = this.message,
                tags = BuildBasicTags(),
                exception = BuildException(),
                extra = BuildExtraTags(),
                breadcrumbs = BuildBreadcrumbs(),
                level = "error",
                release = environment
            };
            return serializer.Serialize(errorToBeSent);
        }
    }


    class SentryRequest
    {
        private string sentryPublicKey { get; set; }
        private string injestEndpoint { get; set; }
        private CustomHttpClient sentryHttp { get; set; }
        private string projectID { get; set; }
        private int sentryApiVersion = 7;
        private string sentryClientName = "TorneTor/1.0";

        public SentryRequest(string dsnUrl)
        {
            string[] senturyUrlParts = dsnUrl.Split('/');
            string domain = senturyUrlParts[2];
            this.projectID = senturyUrlParts[senturyUrlParts.Length - 1];
            this.sentryPublicKey = domain.Split('@')[0];

            this.injestEndpoint = "https://" + domain;
            this.sentryHttp = new CustomHttpClient(this.injestEndpoint);
        }

        private string CreateAuthHeader()
        {
            // Sent as X-Sentry-Auth, for example Sentry sentry_version=7,
            // sentry_client=TorneTor/1.0, sentry_key=abc.
            return String.Format("Sentry sentry_version={0}, sentry_client={1}, sentry_key={2}",
                this.sentryApiVersion,
                this.sentryClientName,
                this.sentryPublicKey
            );
        }

        public async Task<bool> Capture(SentryError error)
        {
            StringContent errorData = new StringContent(error.ToJson(), Encoding.UTF8, "application/json");
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "X-Sentry-Auth", this.CreateAuthHeader() }
            };
            // Goes through the retry and strategy chain, so a call can pass through several failed
            // rounds before returning. Any response, whatever its status, ends the chain, and true
            // means a 2xx code.
            var response = await sentryHttp.Post("/api/" + this.projectID + "/store/", errorData, headers);
            return response.IsSuccessStatusCode;
        }


    }

    public class SentryUser
    {
        public string userName { get; set; }
        public string activationToken { get; set; }

        public SentryUser(string _activationToken, string _userName ) {
            activationToken = _activationToken;
            userName = _userName;
        }
    }
}
