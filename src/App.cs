using System;
using System.Windows;
using TorneTor.Sentry;

namespace TorneTor
{
    public partial class App: Application
    {
        // Sentry client
        public SentryClient sentryClient = new SentryClient();

        protected override void OnStartup(StartupEventArgs e)
        {                
            var settings = new AppSettings().getCurrentSettings();
            string systemUser = Environment.UserName;

            // Set sentry user so we can track custom errors
            sentryClient.SetUser(settings?.ActivationToken, systemUser);
        }
    }
}
