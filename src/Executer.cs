/*
 * Runs the install pipeline end to end: Start validates settings, fetches release metadata,
 * downloads the installer, checks its SHA-256 against the metadata checksum, runs the installer,
 * activates with the token and finally closes the application. Each step announces itself through
 * OnPhaseUpdate, and a failing step reports through OnError and stops the run. Both events are
 * invoked without null checks and need subscribers before Start. Download progress arrives from
 * DownloadApi as byte counts and leaves OnDownloadProgress as a whole percentage, and Stop cancels
 * only while a download holds its token source.
 */
using TorneTor.Helpers;
using TorneTor.Types;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TorneTor
{
    class Executer
    {
        private SettingsJSON settings;
        private DownloadApi api;
        /// <summary>
        /// Set per download and disposed as soon as DownloadInstaller returns; Stop reads it to
        /// cancel.
        /// </summary>
        private DisposableCancellationTokenSource cancellationTokenSource;
        private CancellationToken installerCancellationToken;
        /// <summary>
        /// Starts false for each run; the first progress report flips it and raises the Downloading
        /// phase.
        /// </summary>
        private bool isDownloading;
        private ExecutionMode executionMode;

        public delegate void UpdateHandler(ExecutePhase currentPhase);
        public delegate void ErrorHandler(ExecutePhase currentPhase, Exception err);
        public delegate void DownloadProgressHandler(int progressPercentage);
        public readonly string appName = "SolsaVik Active Protect";

        public event UpdateHandler OnPhaseUpdate;
        public event ErrorHandler OnError;
        public event DownloadProgressHandler OnDownloadProgress;
        /// <summary>
        /// Filled by Start after the metadata call succeeds; pages read the version from it during
        /// the download phases.
        /// </summary>
        public VersionInfo versionInfo { get; set; }
        public string version { get; set; }

        public Executer(ExecutionMode mode)
        {
            executionMode = mode;
            settings = new AppSettings().getCurrentSettings();
            // Settings are loaded once, so a restart uses the same values and the same
            // DownloadApi.
            api = new DownloadApi(settings);

            // Percentages use Convert.ToInt32, which rounds halves to even: 1 of 8 bytes is 12.5
            // and shows 12, 3 of 8 is 37.5 and shows 38, and 1000 of 4000 is exactly 25.
            api.DownloadProgress += (DownloadProgressEventArgs e) =>
            {
                // Calculate progress from bytes; an unknown total (-1) gives 0
                int progress = e.TotalBytes > 0 ? Convert.ToInt32((double)e.BytesReceived / e.TotalBytes * 100) : 0;
                OnDownloadProgress?.Invoke(progress);

                if (!isDownloading)
                {
                    // After the first emission, set true
                    isDownloading = true;
                    OnPhaseUpdate.Invoke(ExecutePhase.Downloading);
                }
            };
        }

        /// <summary>
        /// Returns the first problem instead of throwing. The token is checked before the base URL,
        /// so when both are empty only the token is named.
        /// </summary>
        private Exception VerifyAppSettings(SettingsJSON settings)
        {
            // Verify everything Exists
            if (settings == null)
            {
                return new Exception("Settings does not exist");
            }

            // At this point we know it exists
            bool activationTokenMissing = string.IsNullOrEmpty(settings.ActivationToken);
            bool apiBaseUrlMissing = string.IsNullOrEmpty(settings.ApiBaseUrl);

            if (activationTokenMissing) {
                return new Exception("ActivationToken is missing from settings");
            }

            if (apiBaseUrlMissing)
            {
                return new Exception("ApiBaseUrl is missing from settings");
            }

            // Pass
            return null;
        }

        /// <summary>
        /// Cancels only a download in progress. The source is disposed once the download ends, and
        /// that case is skipped.
        /// </summary>
        public void Stop()
        {
            Logger.Log("Stopping execution");

            // If there is a controller
            // our task is running so stop it
            if (cancellationTokenSource != null && !cancellationTokenSource.IsDisposed)
            {
                // The download loop notices this after its next read, and BeginDownload then
                // reports the cancellation in the Downloading phase.
                cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Requests cancellation and starts a new run on this instance without waiting for the
        /// previous one to finish.
        /// </summary>
        public async Task Restart()
        {
            this.Stop();
            await this.Start();
        }

        public async Task Start()
        {
            Exception err = VerifyAppSettings(settings);

            if (err != null)
            {
                OnError.Invoke(ExecutePhase.Prepare, err);
                return;
            }

            Logger.Log("Settings have been verified");

            OnPhaseUpdate.Invoke(ExecutePhase.Prepare);

            // Track if we've started downloading or not
            // useful for cancelation tokens and shared scope
            isDownloading = false;

            // Prepare downloading of the installer
            var versionInfoResponse = await api.DownloadVersionInfo();

            // Check the response of downloading version info
            if (!versionInfoResponse.Success)
            {
                // A failed metadata response always carries Error, whose stack trace the wrapper
                // copies.
                HandleUnexpectedResponseError(versionInfoResponse.Error);
                return;
            }

            // Deconstruct data into usable vars
            // IMPORTANT: Check for type to match here
            string version = versionInfoResponse.versionInfo.Version;
            string downloadURL = versionInfoResponse.versionInfo.Download;
            // Stored before BeginDownload, so the DownloadStart and Downloading handlers can read
            // the version.
            versionInfo = versionInfoResponse.versionInfo;

            Logger.Log("Preparing to download " + appName + " " + version);
            DownloadResult downloadResult = await BeginDownload(downloadURL);
            // BeginDownload has already raised OnError on failure, so this just stops.
            if (!downloadResult.downloaded)
            {
                return;
            }

            // If we have a expectedHash
            (bool verified, Exception verifyErr) = await VerifyDownload(versionInfo.Checksum);

            if (verified)
            {
                // Activation is attempted only after the install step succeeded.
                bool wasInstalled = await BeginInstall();
                bool wasActivated = wasInstalled && await BeginActivation();

                if (!wasInstalled)
                {
                    // When BeginInstall already reported its own error, this generic report
                    // follows it.
                    OnError.Invoke(ExecutePhase.Installing, new Exception("Unable to install app"));
                    return;
                }

                if (!wasActivated)
                {
                    // Reached both when the daemon raised an error, which was already reported,
                    // and when it ran without the success text.
                    OnError.Invoke(ExecutePhase.Activating, new Exception("Unable to activate app"));
                    return;
                }

                // If we downloaded and installed,
                // we are done!
                Logger.Log(appName + " is now installed");
                await this.Cleanup();
            }
            else
            {
                // VerifyDownload sets its error even on a match, so the error is only meaningful
                // in this branch.
                OnError.Invoke(ExecutePhase.Verifying, verifyErr);
            }
        }

        private void HandleUnexpectedResponseError(Exception responseErr)
        {
            var unexpectedResponseError = new Exception("Unexpected response code");
            // The original stack trace rides along in Data while the message stays generic.
            unexpectedResponseError.Data.Add("OriginStackTrace", responseErr.StackTrace);
            OnError.Invoke(ExecutePhase.Prepare, unexpectedResponseError);
        }

        private async Task<DownloadResult> BeginDownload(string downloadURL)
        {
            var result = new DownloadResult();

            OnPhaseUpdate.Invoke(ExecutePhase.DownloadStart);
            Logger.Log("Downloading " + appName);

            // Prepare download cancellation token for when stopping the task
            // This way the task can be stopped outside of its span
            cancellationTokenSource = new DisposableCancellationTokenSource();
            installerCancellationToken = cancellationTokenSource.Token;

            var downloadResponse = await api.DownloadInstaller(downloadURL, installerCancellationToken);
            // Logger.Debug lists public fields only, and this type has only properties, so just
            // its type name is printed.
            Logger.Debug(downloadResponse);
            // Disposed right after the call returns, whatever the outcome; a later Stop sees
            // IsDisposed and does nothing.
            cancellationTokenSource.Dispose();
            if (downloadResponse.Success)
            {
                // On success, complete this phase
                OnPhaseUpdate.Invoke(ExecutePhase.DownloadEnd);
                Logger.Log("Downloaded " + appName + ". Processding to install");
                // Pass hash of downloaded file returned from downloadResponse
                result.downloaded = true;
                result.checksum = downloadResponse.Checksum;
            }
            else
            {
                Logger.Log("Unable to download " + appName + " at this time");
                // An exact type match: only a plain OperationCanceledException, as thrown by the
                // download loop's cancellation check, gets the canceled message. Other errors,
                // subclasses included, pass through unchanged.
                if (downloadResponse.Error.GetType() == typeof(OperationCanceledException))
                {
                    OnError.Invoke(
                      ExecutePhase.Downloading,
                      new Exception("Downloading was canceled")
                    );
                    return result;
                }
                OnError.Invoke(ExecutePhase.Downloading, downloadResponse.Error);
            }

            return result;
        }

        private async Task<bool> BeginInstall()
        {
            OnPhaseUpdate.Invoke(ExecutePhase.Installing);

            var installer = new Installer();

            Logger.Log("Installing " + appName);

            string pathToDownloadedInstaller = api.GetDownloadedInstaller();
            // The silent switch is passed only in console mode; the GUI lets the installer show
            // its own window.
            bool installSilently = executionMode == ExecutionMode.Console;

            (bool isInstalled, Exception installError) = await installer.InstallCAP(
              pathToDownloadedInstaller,
              installSilently
            );

            // An error means the install could not be confirmed; it is reported here, and the
            // caller adds its generic install error.
            if (installError != null)
            {
                Logger.Error(
                  "Unable to determine if " + appName + " has been installed",
                  installError
                );
                OnError.Invoke(ExecutePhase.Installing, installError);
                return false;
            }
            else
            {
                return isInstalled;
            }
        }

        /// <summary>
        /// Hashing runs on the thread pool, so the caller is not held while the file is read.
        /// </summary>
        private async Task<(bool, Exception)> VerifyDownload(string expectedChecksum)
        {
            OnPhaseUpdate.Invoke(ExecutePhase.Verifying);

            // Run the hashing task and return its result
            return await Task.Run(() =>
            {
                // A missing expected checksum fails verification instead of skipping it.
                if (string.IsNullOrEmpty(expectedChecksum))
                {
                    return (false, new Exception("Checksum does not exist"));
                }

                // Path to SolsaVikInstaller.exe file
                string filePath = api.GetDownloadedInstaller();

                try
                {
                    using (var sha256Algo = new SHA256Managed())
                    using (var fileStream = File.OpenRead(filePath))
                    {
                        // Bytes AB 01 format as "AB-01", lose the dash and are lower-cased to
                        // "ab01"; the expected value is lower-cased as well, so case in the
                        // metadata does not matter.
                        var generatedHash = BitConverter.ToString(sha256Algo.ComputeHash(fileStream)).Replace("-", string.Empty).ToLower();
                        var result = generatedHash.Equals(expectedChecksum.ToLower());
                        // result of comparing is false if hashes do not match
                        return (result, new Exception("Checksum does not match"));
                    }
                }
                catch (Exception err)
                {
                    Logger.Error(
                      "Unable to verify installer file checksum",
                      err
                    );
                    // An unreadable or missing installer file fails with the IO exception as its
                    // reason.
                    return (false, err);
                }
            });
        }

        private async Task<bool> BeginActivation()
        {
            OnPhaseUpdate.Invoke(ExecutePhase.Activating);

            string activationToken = settings.ActivationToken;
            var activator = new Activation();

            Logger.Log("Attemping to activate with ActivationToken");
            (bool activated, Exception activateError) = await activator.Start(activationToken);

            // Activation.Start catches everything, so errors arrive here as the second tuple item
            // rather than as exceptions.
            if (activateError != null)
            {
                Logger.Error("Unable to activate app", activateError);
                OnError.Invoke(ExecutePhase.Activating, activateError);
                return false;
            }

            // A clean exit without the success text is not an activation either.
            return activated;
        }

        private async Task Cleanup()
        {
            OnPhaseUpdate.Invoke(ExecutePhase.Cleanup);
            Logger.Log("SolsaVik Active Protect is installed. Cleaning up");
            // Gives the Cleanup phase two seconds to show, then the WPF app shuts down, or the
            // process exits with 0 when no Application exists, as in console runs.
            await Task.Delay(2000);

            // Check if the Shutdown method is currently running
            if (Application.Current != null)
            {
                Application.Current.Shutdown();
            }
            else
            {
                // No Application instance, handle as needed
                Environment.Exit(0);
            }
        }
    }
}
