/*
 * Sends error reports with the user, the environment and the breadcrumb trail to Sentry when a DSN
 * is configured, and does nothing otherwise. Breadcrumbs go into one static list shared by every
 * instance and guarded by a lock; each report takes a snapshot, and entries are never removed.
 * Each instance also hooks AppDomain unhandled exceptions and reports them synchronously.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TorneTor.Types;

namespace TorneTor.Sentry
{
    public class SentryClient
    {
        private static List<SentryBreadcrumb> breadcrumbs = new List<SentryBreadcrumb>();

        private SentryRequest api { get; set; }
        private SentryUser user { get; set; }

        private string sentryEnvironment = "production";

        public SentryClient()
        {
            // Every instance adds its own handler, so with several clients one crash is reported
            // once per configured client.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
            this.Setup();
        }

        public void SetUser(string activationToken, string userName)
        {
            this.user = new SentryUser(activationToken, userName);
        }

        private void Setup()
        {
            SettingsJSON settings = new AppSettings().getCurrentSettings();
            string sentryDsn = settings?.SentryDsn;
            // The environment is parsed before the DSN check but applied only when a DSN exists.
            string environment = ExtractEnvFromUrl(settings?.ApiBaseUrl);

            if (string.IsNullOrWhiteSpace(sentryDsn))
            {
                Logger.Log("Unable to initiulaize Sentry client. SentryDsn is not set");
                return;
            }

            this.api = new SentryRequest(sentryDsn);
            this.sentryEnvironment = environment;
        }

        private string ExtractEnvFromUrl(string url)
        {
            // Lazy match from the first "cs-": "cs-eu1-dapi" gives "eu1" and "cs-a-b-dapi" gives
            // "a-b"; no match keeps the current value, which is "production" at setup.
            string pattern = "cs-(.*?)-dapi";
            Match match = Regex.Match(url ?? string.Empty, pattern);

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
                Exception err = (Exception)e.ExceptionObject;
                this.CaptureSync("Uncaught Exception", err);
            }
        }

        private async Task Capture(string message, Exception err = null)
        {
            if (this.api != null)
            {
                SentryError sentryError;
                lock (breadcrumbs)
                {
                    // A copy, so crumbs added while the report is sent do not change it.
                    sentryError = new SentryError(user, sentryEnvironment, message, new List<SentryBreadcrumb>(breadcrumbs), err);
                }
                await this.api.Capture(sentryError);
            }
        }

        /// <summary>
        /// Blocks the caller until the report is sent; a send failure surfaces as an
        /// AggregateException from Wait.
        /// </summary>
        public void CaptureSync(string message, Exception err = null)
        {
            // Runs on the pool, so waiting here does not block a continuation that needs this
            // thread's context, such as the UI thread's.
            Task.Run(() => this.Capture(message, err)).Wait();
        }

        public void CaptureAsync(string message, Exception err = null)
        {
            // Not awaited or stored, so the caller continues at once and any send failure goes
            // unobserved.
            Task.Run(async () =>
            {
                await this.Capture(message, err);
            });
        }

        public static void AddBreadcrumb(SentryBreadcrumbLevel level, string title)
        {
            SentryBreadcrumb breadcrumb = new SentryBreadcrumb(level, title);
            lock (breadcrumbs)
            {
                breadcrumbs.Add(breadcrumb);
            }
        }
    }
}
