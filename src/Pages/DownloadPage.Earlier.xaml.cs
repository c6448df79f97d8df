using TorneTor.Helpers;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TorneTor.Pages
{
    public partial class DownloadPage : Page
    {
        Executer exe;
        ExecutePhase currentPhase;

        readonly string DOWNLOADING_CONTENT = "General.DownloadingVersionMessage";
        readonly string VERIFIYING_CONTENT = "DownloadPage.VerifyingContent";
        readonly string INSTALLING_CONTENT = "DownloadPage.InstallingContent";
        readonly string ACTIVATING_CONTENT = "DownloadPage.ActivatingContent";
        readonly string CLEANUP_CONTENT = "DownloadPage.CleanupContent";

        // You need a parameterless constructor to be exposed for xaml inclusion.
        public DownloadPage()
        {
            WindowConsole consoleManager = new WindowConsole();
            consoleManager.Attatch();

            this.InitializeComponent();

            try
            {
                this.exe = new Executer(ExecutionMode.GUI);
                this.exe.OnPhaseUpdate += ShowNewPhase;
                this.exe.OnError += HandleError;
                this.exe.OnDownloadProgress += UpdateProgress;

                _ = this.exe.Start();
            }
            catch (Exception err)
            {
                this.HandleError(currentPhase, err);
            }
        }

        private void ShowNewPhase(ExecutePhase nextPhase)
        {
            this.currentPhase = nextPhase;
            
            switch (nextPhase)
            {
                case ExecutePhase.Prepare:
                    Logger.Log("Indeterminate progressbar");
                    this.ProgressBar.IsIndeterminate = true;
                    this.Spinner.Visibility = Visibility.Visible;
                    this.Title.Content = exe.versionInfo.Download; 
                    break;
                case ExecutePhase.Downloading:
                    DownloadingText.SetResourceReference(TextBlock.TextProperty, DOWNLOADING_CONTENT);
                    
                    this.ProgressBar.IsIndeterminate = false;
                    this.ProgressBar.Foreground = Resources[ColorResouceKey.GREEN] as System.Windows.Media.Brush;

                    Logger.Log("Showing downloading state");
                    break;
                case ExecutePhase.Verifying:
                    DownloadingText.SetResourceReference(TextBlock.TextProperty, VERIFIYING_CONTENT);

                    Logger.Log("Showing checksum state");

                    break;
                case ExecutePhase.Installing:
                    DownloadingText.SetResourceReference(TextBlock.TextProperty, INSTALLING_CONTENT);

                    this.ProgressBar.IsIndeterminate = true;
                    Logger.Log("Showing installation state");
                    break;
                case ExecutePhase.Activating:
                    DownloadingText.SetResourceReference(TextBlock.TextProperty, ACTIVATING_CONTENT);

                    this.ProgressBar.IsIndeterminate = true;
                    Logger.Log("Showing activating state");

                    break;
                case ExecutePhase.Cleanup:
                    DownloadingText.SetResourceReference(TextBlock.TextProperty, CLEANUP_CONTENT);

                    // We want to attatch back any console instance provided our executable
                    // This is needed because App.xmal.cs detatch our application bundle console that provided -debug
                    WindowConsole consoleManager = new WindowConsole();
                    consoleManager.Attatch();
                    break;
                default:
                    break;
            }
            return;
        }

        private void UpdateProgress(double progressPercentage)
        {
            // Temporary fix
            // Console.WriteLine already exists but still triggers this error...
            // App: Could not execute because an application is already busy.
            // The error seems mixed into UI for a sec
            var test = ProgressBar.Dispatcher; 

            if (!test.CheckAccess())
            {
                // If the UpdateProgress method is invoked from a thread different than the one that owns the ProgressBar object, we need to use the Dispatcher.Invoke method.
                test.Invoke(new Action(() => ProgressBar.Value = progressPercentage));
            }
            else
            {
                // If the UpdateProgress method is already invoked from the correct thread, we can directly update the ProgressBar object.
                ProgressBar.Value = progressPercentage;
            }
        }

        private void HandleError(ExecutePhase currentPhase, Exception err)
        {
            // Hide progress
            this.ProgressBar.Foreground = Resources[ColorResouceKey.RED] as System.Windows.Media.Brush;
            this.ProgressBar.Value = this.ProgressBar.Maximum;
            this.Spinner.Visibility = Visibility.Hidden;

            // Show error
            this.ErrorPanel.Visibility = Visibility.Visible;
            this.ErrorMessage.Text = err.Message;
            
            // Handle certificate errors
            bool validationCertError = err.Message.StartsWith("Trust Validation");
            bool connectionCertError = err.Message.StartsWith("A Connection Error Happened");

            if (validationCertError || connectionCertError)
            {
                this.ExecutionPanel.Visibility = Visibility.Hidden;
                this.ProgressBar.Visibility = Visibility.Hidden;

                this.ErrorPanelPrimary_Value.Text = "Protect Terminal failed validating our server's certificate"; ;
                this.ErrorPanelPrimary.Visibility = Visibility.Visible;
            }
        }

        private void TryAgainButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Set default phase
                currentPhase = ExecutePhase.Prepare;

                // Restart executer
                this.exe.Restart();

                // Reset visibility
                this.ProgressBar.Foreground = Resources[ColorResouceKey.GREEN] as System.Windows.Media.Brush;
                this.Spinner.Visibility = Visibility.Visible;
                this.ErrorPanel.Visibility = Visibility.Hidden;
                this.ErrorPanelPrimary.Visibility = Visibility.Hidden;
                this.ExecutionPanel.Visibility = Visibility.Visible;
                this.ProgressBar.Visibility = Visibility.Visible;
            }
            catch (Exception err)
            {
                this.HandleError(currentPhase, err);
            }
        }
    }
}
