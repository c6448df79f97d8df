using TorneTor.Sentry;
using TorneTor.Types;
using System;
using System.Windows;

namespace TorneTor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public SentryClient sentryClient = new SentryClient();

        protected override void OnStartup(StartupEventArgs e)
        {
            // Settings can be null here; the pipeline reports that, so the token is then left out.
            SettingsJSON settings = new AppSettings().getCurrentSettings();
            string username = Environment.UserName;

            // Tags Sentry reports with the activation token and the Windows user name.
            sentryClient.SetUser(
              settings?.ActivationToken,
              username
            );
        }
    }
}
