/*
 * Drives the whole install: Start checks settings, fetches release metadata, downloads the
 * installer, checks its SHA-256 against the metadata checksum, runs the installer, activates with
 * the token and then ends the application. Each step raises OnPhaseUpdate as it begins, and a
 * failing step raises OnError and the run stops. OnPhaseUpdate and OnError are invoked without
 * null checks, so both need subscribers before Start. Stop cancels through a token source that
 * exists only while a download runs, and download progress is relayed through OnDownloadProgress.
 */
using TorneTor.Helpers;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using TorneTor.Types;
using System.Threading.Tasks;
using System.Windows;

namespace TorneTor
{
    class Executer
    {
        private SettingsJSON settings;
        private DownloadApi api;
        /// <summary>
        /// Recreated for each download and disposed when it ends, so Stop has nothing to cancel
        /// outside a download.
        /// </summary>
        private DisposableCancellationTokenSource cancellationTokenSource;
        private CancellationToken installerCancellationToken;
        /// <summary>
        /// Reset by Start, so the Downloading phase is raised once per run, on the first progress
        /// report.
        /// </summary>
        private bool isDownloading = false;
        private ExecutionMode executionMode;

        public readonly string appName = "SolsaVik Active Protect";
        /// <summary>
        /// Assigned by Start once the metadata arrives, for pages to read the release version.
        /// </summary>
        public VersionInfo versionInfo { get; set; }
        public string version { get; set; }

        public delegate void UpdateHandler(ExecutePhase currentPhase);
        public delegate void ErrorHandler(ExecutePhase currentPhase, Exception err);
        public delegate void DownloadProgressHandler(double progressPercentage);
        
        public event UpdateHandler OnPhaseUpdate;
        public event ErrorHandler OnError;
        public event DownloadProgressHandler OnDownloadProgress;

        public Executer(ExecutionMode mode)
        {
            executionMode = mode;

            settings = new AppSettings().getCurrentSettings();
            // Settings are read once here; a Restart reuses them and this API client.
            api = new DownloadApi(settings);

            // Subscribed once for the lifetime of this object, so restarts do not add handlers.
            api.DownloadProgress += (progressPercentage) =>
            {
                // Trigger download progress to the event handler
                // This is being passed through from api progress
                this.OnDownloadProgress?.Invoke(progressPercentage);

                if (!this.isDownloading)
                {
                    this.isDownloading = true;
                    this.OnPhaseUpdate(ExecutePhase.Downloading);
                }
            };
        }

        /// <summary>
        /// Returns the problem rather than throwing. Checks run in order, so with both the token
        /// and the base URL empty only the token message is reported.
        /// </summary>
        private Exception VerifyAppSettings(SettingsJSON settings)
        {
            if (settings == null)
            {
                return new Exception("Settings does not exist");
            }

            bool isActivationTokenEmpty = string.IsNullOrEmpty(settings.ActivationToken);
            bool isAPIBaseUrlEmpty = string.IsNullOrEmpty(settings.ApiBaseUrl);

            if (isActivationTokenEmpty)
            {
                return  new Exception("ActivationToken is missing from settings");
            }
            else if(isAPIBaseUrlEmpty)
            {
                return new Exception("ApiBaseUrl is missing from settings");
            }

            // All settings checks out
            return null;
        }

        /// <summary>
        /// Canceling a running download makes BeginDownload raise OnError in the Downloading phase;
        /// at other times this only logs.
        /// </summary>
        public void Stop()
        {
            Logger.Log("Stopping execution");

            if (this.cancellationTokenSource != null && !this.cancellationTokenSource.IsDisposed)
            {
                this.cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Calls Stop and then begins a fresh Start on this same instance; Stop only requests
        /// cancellation and does not wait for the earlier run.
        /// </summary>
        public async Task Restart()
        {
            this.Stop();
            await this.Start();
        }

        public async Task Start()
        {
            // First verify settings is valid
            Exception settingsErr = VerifyAppSettings(settings);
            if (settingsErr != null)
            {
                this.OnError(ExecutePhase.Prepare, settingsErr);
                return;
            }
            Logger.Log("Settings have been verified");
            this.OnPhaseUpdate(ExecutePhase.Prepare);

            // Cleared so the next progress report raises the Downloading phase again.
            this.isDownloading = false;

            // Downlaod and get the versioninfo
            DownloadVersionInfoResponse response = await api.DownloadVersionInfo();

            // First check if download success
            // if !response.Succes, throw unexpected error
            if (!response.Success)
            {
                // Error is always set on a failed metadata response, so the wrapper can read its
                // stack trace.
                this.HandleUnexpectedResponseError(response.Error);
                return;
            }

            string _version = response.versionInfo.Version;
            string downloadURL = response.versionInfo.Download;

            // Keep versionInfo so it can be accessed by the pages
            this.versionInfo = response.versionInfo;

            Logger.Log("Preparing to download " + appName + " " + _version);

            // Create downloadedInstaller
            bool downloadSuccesful = await this.BeginDownload(downloadURL);
            if (!downloadSuccesful)
            {
                return;
            }

            // Verify downloaded installer checksum
            Tuple<Boolean, Exception> VerifyResult = await this.VerifyDownload(response.versionInfo.Checksum);
            bool installerIsValid = VerifyResult.Item1;
            Exception verifyErr = VerifyResult.Item2;

            if (installerIsValid)
            {
                bool wasInstalled = await this.BeginInstall();
                // The && skips activation when the install failed.
                bool wasActivated = wasInstalled && await this.BeginActivation();

                if (!wasInstalled)
                {
                    // BeginInstall may already have raised OnError with the underlying error, in
                    // which case this is a second report.
                    this.OnError(ExecutePhase.Installing, new Exception("Unable to install app"));
                    return;
                }
                else if (!wasActivated)
                {
                    this.OnError(ExecutePhase.Activating, new Exception("Unable to activate app"));
                    return;
                }

                Logger.Log(appName + " is now installed");
                await this.Cleanup();
            }
            else
            {
                // Throw error saying downloaded file is not valid
                this.OnError(ExecutePhase.Verifying, verifyErr);
            }

            return;
        }

        private void HandleUnexpectedResponseError(Exception responseErr)
        {
            Exception err = new Exception("Unexpected response code");
            // Keeps the original stack trace in Data while the visible message stays generic.
            err.Data.Add("OriginStackTrace", responseErr.StackTrace);
            this.OnError(ExecutePhase.Prepare, err);
        }

        private async Task<bool> BeginDownload(string downloadURL)
        {
            this.OnPhaseUpdate(ExecutePhase.DownloadStart);
            Logger.Log("Downloading " + appName);

            // Dispose resources in the end of method
            this.cancellationTokenSource = new DisposableCancellationTokenSource();
            this.installerCancellationToken = cancellationTokenSource.Token;

            try
            {
                await api.DownloadInstaller(downloadURL, installerCancellationToken);
                Logger.Debug("Succesfully downloaded installer");

                this.OnPhaseUpdate(ExecutePhase.DownloadEnd);
                Logger.Log("Downloaded " + appName + ". Processding to install");

                return true;
            }
            catch (Exception err)
            {
                this.OnError(ExecutePhase.Downloading, err);
                return false;
            }
            finally
            {
                // Disposed on every exit path; Stop checks IsDisposed and skips it afterwards.
                cancellationTokenSource.Dispose();
            }
        }

        private async Task<bool> BeginInstall()
        {
            this.OnPhaseUpdate(ExecutePhase.Installing);

            Installer installer = new Installer();
            Logger.Log("Installing " + appName);

            string installerPath = api.GetDownloadedInstaller();
            // Only console runs pass the installer's silent switch; GUI runs let the installer
            // show its own window.
            bool silent = executionMode == ExecutionMode.Console;
            
            Tuple<Boolean, Exception> InstallResult = await installer.InstallCAP(installerPath, silent);
            bool installerSuccess = InstallResult.Item1;
            Exception installError = InstallResult.Item2;

            // An error means the install state could not be confirmed and is reported here;
            // otherwise the result flag stands.
            if (installError != null)
            {
                Logger.Error("Unable to determine if " + appName + " has been installed", installError);
                this.OnError(ExecutePhase.Installing, installError);
                return false;
            }

            return installerSuccess;
        }

        /// <summary>
        /// Hashes on a pool thread, so the caller's thread is not held while the file is read.
        /// </summary>
        private async Task<Tuple<bool, Exception>> VerifyDownload(string expectedChecksum)
        {
            this.OnPhaseUpdate(ExecutePhase.Verifying);

            return await Task.Run(() =>
            {
                // A missing metadata checksum fails verification instead of skipping it.
                if (string.IsNullOrEmpty(expectedChecksum))
                {
                    return new Tuple<bool, Exception>(false, new Exception("Checksum does not exist"));
                }

                string installerPath = api.GetDownloadedInstaller();

                try
                {
                    using (var sha256 = new SHA256Managed())
                    {
                        using (var stream = File.OpenRead(installerPath))
                        {
                            var hash = sha256.ComputeHash(stream);
                            // Hex without dashes, lower-cased: bytes AB 01 give "AB-01", then
                            // "ab01", which is compared with the expected checksum lower-cased.
                            var checksum = BitConverter.ToString(hash)
                                .Replace("-", string.Empty)
                                .ToLower();

                            return new Tuple<bool, Exception>(
                                checksum.Equals(expectedChecksum.ToLower()),
                                new Exception("Checksum does not match")
                            );
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.Error("Unable to verify installer file checksum", err);
                    // An unreadable file fails verification with the IO error as the reason.
                    return new Tuple<bool, Exception>(false, err);
                }
            });
        }

        private async Task<bool> BeginActivation()
        {
            this.OnPhaseUpdate(ExecutePhase.Activating);

            string activationToken = settings.ActivationToken;
            Activation activation = new Activation();
            Logger.Log("Attemping to activate with ActivationToken");

            // Activation.Start does not throw; its second item carries any failure.
            Tuple<bool, Exception> activationResult = await activation.Start(activationToken);
            Exception activationError = activationResult.Item2;

            if (activationError != null)
            {
                Logger.Error("Unable to activate app", activationError);
                this.OnError(ExecutePhase.Activating, activationError);
                return false;
            }

            // A daemon run without the success text returns false with no exception, and Start
            // then reports the generic activation error.
            if (!activationResult.Item1)
            {
                return false;
            }

            Logger.Log("App has been activated successfully");
            return true;
        }

        private async Task Cleanup()
        {
            this.OnPhaseUpdate(ExecutePhase.Cleanup);

            Logger.Log("SolsaVik Active Protect is installed. Cleaning up");

            // Waits two seconds, then shuts the WPF application down, or exits with code 0 when
            // there is none, as in console runs.
            await Task.Delay(2000);

            // Close the application
            if (Application.Current != null)
            {
                // GUI
                Application.Current.Shutdown();
            }
            else
            {
                // Console
                Environment.Exit(0);
            }
        }
    }
}
