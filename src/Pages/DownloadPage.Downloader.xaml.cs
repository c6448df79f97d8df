/*
 * Runs the install from the download page. The constructor wires Executer's error, phase and
 * progress events to handlers and starts the run without awaiting it. Phase updates set the status
 * line and show or hide the stop and retry buttons, and progress updates move the bar. Errors are
 * logged, shown according to their phase and sent to the error-tracking client with the status
 * text as the message. The stop and retry buttons forward to Executer, and the cleanup phase
 * closes the application after a short pause.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Downloader;
using TorneTor.http;
using TorneTor.Sentry;

namespace TorneTor.Pages
{
    public partial class DownloadPage : Page
    {
        private Executer executer;

        /// <summary>
        /// Read once when the page is built, so App's sentryClient must already be set. The cast
        /// gives null if the current application is not App.
        /// </summary>
        private SentryClient sentry = (App.Current as App).sentryClient;

        public DownloadPage()
        {
            InitializeComponent();
            DownloadErrorText.Visibility = Visibility.Hidden;
            executer = new Executer(ExecutionMode.Gui);
            executer.OnError += this.HandleError;
            executer.OnPhaseUpdate += this.HandlePhaseUpdate;
            executer.OnDownloadProgress += this.HandleDownloadProgress;
            // The handlers are attached before Start, so no early event is missed. The returned
            // task is not awaited, so the constructor returns immediately.
            executer.Start().ConfigureAwait(false);
        }

        /// <param name="currentPhase">Error source</param>
        /// <param name="err">Error exception</param>
        private void HandleError(ExecutePhase currentPhase, Exception err)
        {
            Logger.Log("ERROR: " + currentPhase.ToString() + ":  " + err.Message);

            // Each failing phase except activation shows the error text and the retry button and
            // hides stop. An activation failure changes only the status line. Phases not listed
            // change no controls but are still logged and reported.
            switch (currentPhase)
            {
                case ExecutePhase.Prepare:
                    DownloadStatusText.Text = "Unable to download " + executer.appName;
                    DownloadErrorText.Text = err.Message;
                    DownloadErrorText.Visibility = Visibility.Visible;
                    DownloadRetryButton.Visibility = Visibility.Visible;
                    DownloadStopButton.Visibility = Visibility.Collapsed;
                    break;
                case ExecutePhase.Downloading:
                    DownloadStatusText.Text = "Unable to download " + executer.appName + " at this time";
                    DownloadErrorText.Visibility = Visibility.Visible;
                    DownloadErrorText.Text = err.Message;
                    DownloadRetryButton.Visibility = Visibility.Visible;
                    DownloadStopButton.Visibility = Visibility.Collapsed;
                    break;
                case ExecutePhase.Verifying:
                    DownloadStatusText.Text = "Unable to verify download of " + executer.appName;
                    DownloadErrorText.Visibility = Visibility.Visible;
                    DownloadRetryButton.Visibility = Visibility.Visible;
                    DownloadStopButton.Visibility = Visibility.Collapsed;
                    DownloadErrorText.Text = err.Message;
                    break;
                case ExecutePhase.Installing:
                    DownloadStatusText.Text = "Unable to install " + executer.appName;
                    DownloadErrorText.Visibility = Visibility.Visible;
                    DownloadRetryButton.Visibility = Visibility.Visible;
                    DownloadStopButton.Visibility = Visibility.Collapsed;
                    DownloadErrorText.Text = err.Message;
                    break;
                case ExecutePhase.Activating:
                    DownloadStatusText.Text = "Unable to activate " + executer.appName;
                    break;
            }
            // Uses the status text set just above as the report message. For an unlisted phase, it
            // is whatever the last phase update left there. The call is not awaited.
            sentry.CaptureAsync(DownloadStatusText.Text, err);
        }

        private void HandlePhaseUpdate(ExecutePhase currentPhase)
        {
            Logger.Log("Currently on Phase: " + currentPhase.ToString().ToUpperInvariant());
            switch (currentPhase)
            {
                case ExecutePhase.Prepare:
                    // Resetting the bar here clears the previous run's progress when a retry
                    // restarts from the prepare phase.
                    DownLoadProgressBar.Value = 0;
                    DownloadStatusText.Text = "Checking for latest " + executer.appName + " version";
                    DownloadErrorText.Visibility = Visibility.Collapsed;
                    DownloadRetryButton.Visibility = Visibility.Collapsed;
                    DownloadStopButton.Visibility = Visibility.Collapsed;
                    break;
                case ExecutePhase.DownloadStart:
                    // Reads the version from Executer, which must have filled it in by the time
                    // this phase is raised.
                    DownloadStatusText.Text =
                        "Preparing to download SolsaVik Active Protect " + executer.versionInfo.Version;
                    break;
                case ExecutePhase.Downloading:
                    DownloadStatusText.Text = "Downloading SolsaVik Active Protect " + executer.versionInfo.Version;
                    DownloadRetryButton.Visibility = Visibility.Collapsed;
                    DownloadStopButton.Visibility = Visibility.Visible;
                    break;
                case ExecutePhase.DownloadEnd:
                    DownloadStatusText.Text = "Downloaded " + executer.appName + ". Processding to install";
                    DownloadRetryButton.Visibility = Visibility.Collapsed;
                    DownloadStopButton.Visibility = Visibility.Collapsed;
                    break;
                case ExecutePhase.Verifying:
                    DownloadStatusText.Text = "Verifying " + executer.appName;
                    break;
                case ExecutePhase.Installing:
                    DownloadStatusText.Text = "Installing " + executer.appName;
                    break;
                case ExecutePhase.Activating:
                    DownloadStatusText.Text = "Activating " + executer.appName;
                    
                    break;
                case ExecutePhase.Complete:
                    DownloadStatusText.Text = executer.appName + " is now installed";
                    // Hidden keeps the button's layout space, unlike the Collapsed value used
                    // elsewhere.
                    DownloadRetryButton.Visibility = Visibility.Hidden;
                    break;
                case ExecutePhase.Cleanup:
                    DownloadStatusText.Text = "SolsaVik Active Protect is installed. Cleaning up";
                    // Not awaited; Cleanup shuts the application down after its delay.
                    Cleanup().ConfigureAwait(false);
                    break;
                default:
                    break;
            }
        }

        private void HandleDownloadProgress(double progressPercentage)
        {
            DownLoadProgressBar.Value = progressPercentage;
            // Convert.ToInt32 rounds to the nearest integer with ties to even, so 42.6 shows "43%"
            // and 42.5 shows "42%".
            DownloadProgressTextBox.Text = string.Format("{0}%", Convert.ToInt32(progressPercentage));
        }

        private async System.Threading.Tasks.Task Cleanup()
        {
            DownloadStatusText.Text = "SolsaVik Active Protect is installed. Cleaning up";
            // The two-second pause lets the user read the final status before Shutdown closes
            // every window.
            await System.Threading.Tasks.Task.Delay(2000);
            Application.Current.Shutdown();
        }
        
        private void OnDownloadStopButtonClick(object sender, RoutedEventArgs e)
        {
           executer.Stop();
        }
        
        private void OnDownloadRetryButtonCLick(object sender, RoutedEventArgs e)
        {
            // Not awaited, so the click handler returns at once while Executer restarts.
            executer.Restart().ConfigureAwait(false);
        }
    }
}
