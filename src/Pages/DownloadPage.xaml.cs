/*
 * Shows install progress for a GUI run: the constructor creates an Executer, subscribes to its
 * error, phase and progress events and starts it without awaiting. Phase updates rewrite the
 * status line and toggle the Stop and Retry buttons, progress fills the bar with a percentage, and
 * errors show the message, offer Retry and send a report to Sentry. Stop and Retry forward to the
 * same Executer, and the Cleanup phase shuts the application down after two seconds.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TorneTor.Pages {
    public partial class DownloadPage : Page
    {
        private Executer executer;
        /// <summary>
        /// Reads the client created by App, so the page only works when the running Application is
        /// App.
        /// </summary>
        private Sentry.SentryClient sentry = ((App)Application.Current).sentryClient;



        public DownloadPage()
        {
            InitializeComponent();
            this.DownloadErrorText.Visibility = Visibility.Hidden;
            executer = new Executer(ExecutionMode.Gui);
            executer.OnError += HandleError;
            executer.OnPhaseUpdate += HandlePhaseUpdate;
            executer.OnDownloadProgress += HandleDownloadProgress;
            // The task is neither awaited nor stored, so the constructor returns once Start
            // reaches its first await.
            executer.Start().ConfigureAwait(false);
        }

        private void HandleError(ExecutePhase currentPhase, Exception err)
        {
            Logger.Log("ERROR: " + currentPhase.ToString() + ":  " + err.Message);
            // Each case sets the status line for the failed phase; all but Activating also show
            // the error text and swap Stop for Retry.
            switch (currentPhase)
            {
                case ExecutePhase.Prepare:
                    this.DownloadStatusText.Text = "Unable to download " + executer.appName;
                    this.DownloadErrorText.Text = err.Message;
                    this.DownloadErrorText.Visibility = Visibility.Visible;
                    this.DownloadRetryButton.Visibility = Visibility.Visible;
                    this.DownloadStopButton.Visibility = Visibility.Collapsed;
                    break;

                case ExecutePhase.Downloading:
                    this.DownloadStatusText.Text = "Unable to download " + executer.appName + " at this time";
                    this.DownloadErrorText.Visibility = Visibility.Visible;
                    this.DownloadErrorText.Text = err.Message;
                    this.DownloadRetryButton.Visibility = Visibility.Visible;
                    this.DownloadStopButton.Visibility = Visibility.Collapsed;
                    break;

                case ExecutePhase.Verifying:
                    this.DownloadStatusText.Text = "Unable to verify download of " + executer.appName;
                    this.DownloadErrorText.Visibility = Visibility.Visible;
                    this.DownloadRetryButton.Visibility = Visibility.Visible;
                    this.DownloadStopButton.Visibility = Visibility.Collapsed;
                    this.DownloadErrorText.Text = err.Message;
                    break;

                case ExecutePhase.Installing:
                    this.DownloadStatusText.Text = "Unable to install " + executer.appName;
                    this.DownloadErrorText.Visibility = Visibility.Visible;
                    this.DownloadRetryButton.Visibility = Visibility.Visible;
                    this.DownloadStopButton.Visibility = Visibility.Collapsed;
                    this.DownloadErrorText.Text = err.Message;
                    break;

                case ExecutePhase.Activating:
                    // Only the status text changes here, so the error text and buttons keep the
                    // state the Activating phase left.
                    this.DownloadStatusText.Text = "Unable to activate " + executer.appName;
                    break;
            }
            // Fire-and-forget report whose message is the status text set above, so it names the
            // phase that failed.
            sentry.CaptureAsync(this.DownloadStatusText.Text, err);
        }

        private void HandlePhaseUpdate(ExecutePhase currentPhase)
        {
            Logger.Log("Currently on Phase: " + currentPhase.ToString().ToUpperInvariant());
            switch (currentPhase)
            {

                case ExecutePhase.Prepare:
                    // Prepare starts every run, Retry included, so it clears the bar and any
                    // earlier error and hides both buttons.
                    this.DownLoadProgressBar.Value = 0;
                    this.DownloadStatusText.Text = "Checking for latest " + executer.appName + " version";
                    this.DownloadErrorText.Visibility = Visibility.Collapsed;
                    this.DownloadRetryButton.Visibility = Visibility.Collapsed;
                    this.DownloadStopButton.Visibility = Visibility.Collapsed;
                    break;

                case ExecutePhase.DownloadStart:
                    // versionInfo is assigned in Executer.Start before the download begins, so it
                    // is set for this phase and the Downloading phase.
                    this.DownloadStatusText.Text = "Preparing to download SolsaVik Active Protect " + executer.versionInfo.Version;
                    break;

                case ExecutePhase.Downloading:
                    this.DownloadStatusText.Text = "Downloading SolsaVik Active Protect " + executer.versionInfo.Version;
                    this.DownloadRetryButton.Visibility = Visibility.Collapsed;
                    // Stop is shown only after the first progress report, which is what raises
                    // this phase.
                    this.DownloadStopButton.Visibility = Visibility.Visible;
                    break;

                case ExecutePhase.DownloadEnd:
                    this.DownloadStatusText.Text = "Downloaded " + executer.appName + ". Processding to install";
                    this.DownloadRetryButton.Visibility = Visibility.Collapsed;
                    this.DownloadStopButton.Visibility = Visibility.Collapsed;
                    break;

                case ExecutePhase.Verifying:
                    this.DownloadStatusText.Text = "Verifying " + executer.appName;
                    break;
                case ExecutePhase.Installing:
                    this.DownloadStatusText.Text = "Installing " + executer.appName;
                    break;

                case ExecutePhase.Activating:
                    this.DownloadStatusText.Text = "Activating " + executer.appName;
                    break;

                case ExecutePhase.Complete:
                    this.DownloadStatusText.Text = executer.appName + " is now installed";
                    this.DownloadRetryButton.Visibility = Visibility.Hidden;
                    break;

                case ExecutePhase.Cleanup:
                    this.DownloadStatusText.Text = "SolsaVik Active Protect is installed. Cleaning up";
                    // Not awaited; after two seconds the page shuts the application down, as
                    // Executer's own Cleanup also does after its delay.
                    this.Cleanup().ConfigureAwait(false);
                    break;
            }
        }

        private void HandleDownloadProgress(int progressPercentage)
        {
            this.DownLoadProgressBar.Value = progressPercentage;
            // Shows the whole percentage Executer computed, e.g. 25 becomes "25%".
            this.DownloadProgressTextBox.Text = String.Format("{0}%", progressPercentage);
        }

        private async Task Cleanup()
        {
            this.DownloadStatusText.Text = "SolsaVik Active Protect is installed. Cleaning up";
            await System.Threading.Tasks.Task.Delay(2000);
            Application.Current.Shutdown();
        }

        private void OnDownloadStopButtonClick(object sender, RoutedEventArgs e)
        {
            // Cancels only while a download is running; the canceled download then comes back
            // through HandleError in the Downloading phase.
            this.executer.Stop();

        }
        private void OnDownloadRetryButtonCLick(object sender, RoutedEventArgs e)
        {
            // Starts a fresh run on the same Executer; its Prepare phase resets the controls.
            this.executer.Restart().ConfigureAwait(false);
        }
    }
}
