/*
 * Fetches release metadata from the update API and streams the installer into a fixed file under a
 * temp working directory. DownloadVersionInfo does not throw: it returns a response holding either
 * the parsed VersionInfo or the caught exception. DownloadInstaller hands the transfer to
 * DownloadClient and lets its exceptions, cancellation included, reach the awaiting caller. Each
 * progress percentage is posted to the synchronization context captured at the start of that call
 * before DownloadProgress is raised.
 */
using TorneTor.Types;
using TorneTor.Helpers;
using TorneTor.http;
using System;
using System.IO;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace TorneTor
{
    class DownloadProgressEventArgs : EventArgs
    {
        public long BytesReceived { get; set; }
        public long TotalBytes { get; set; }
    }

    class DownloadApi
    {
        public delegate void DownloadProgressEventHandler(double progressPercentage);
        public event DownloadProgressEventHandler DownloadProgress;

        private readonly CustomHttpClient httpClient;
        private readonly DownloadClient downloadClient;

        // Location for working directory in Temp
        string workingDirectory = Path.GetTempPath() + "CAP";
        string remoteComponentName = "full-installer";

        public DownloadApi(SettingsJSON settings)
        {
            // With null settings or a null base URL this is just "/api/v1".
            string apiBaseUrlV1 = settings?.ApiBaseUrl + "/api/v1";

            httpClient = new CustomHttpClient(apiBaseUrlV1);
            downloadClient = new DownloadClient();

            // Runs at construction so the folder exists before a download writes into it; a
            // failure is only logged.
            this.CreateWorkingDir();
        }

        /// <summary>
        /// The same path is used for writing, hashing and running the installer, so each download
        /// overwrites the last.
        /// </summary>
        public string GetDownloadedInstaller()
        {
            var fileName = "SolsaVikInstaller.exe";
            return Path.Combine(workingDirectory, fileName);
        }

        private void CreateWorkingDir()
        {
            try
            {
                Directory.CreateDirectory(workingDirectory);
            }
            catch (Exception err)
            {
                Logger.Error("Unable to create working directory in: \"" + workingDirectory + "\"", err);
            }
        }

        // Download version info
        public async System.Threading.Tasks.Task<DownloadVersionInfoResponse> DownloadVersionInfo()
        {
            DownloadVersionInfoResponse downloadResponse = new DownloadVersionInfoResponse();

            // With the fixed component name this requests the path
            // /updater/download/full-installer/windows.
            var url = "/updater/download/" + remoteComponentName + "/windows";

            try
            {
                HttpResponseMessage result = await httpClient.Get(url);
                // A non-success status throws here, and the catch turns it into a failed response.
                result.EnsureSuccessStatusCode();

                string json = await result.Content.ReadAsStringAsync();

                JavaScriptSerializer ser = new JavaScriptSerializer();
                VersionInfo versionInfo = ser.Deserialize<VersionInfo>(json);

                // The serializer returns null when the body is the JSON literal null, and that is
                // treated as a failure.
                if (versionInfo == null)
                {
                    string versionInfoErr = "Unable to deserialize version info";
                    Logger.Debug(versionInfoErr);
                    throw new Exception(versionInfoErr);
                }

                downloadResponse.Success = true;
                downloadResponse.versionInfo = versionInfo;
                return downloadResponse;
            }
            catch (Exception err)
            {
                downloadResponse.Success = false;
                downloadResponse.Error = err;
                Logger.Error("Error downloading manifest", err);
                return downloadResponse;
            }
        }

        // Download installer
        public async System.Threading.Tasks.Task DownloadInstaller(string downloadURL, System.Threading.CancellationToken cancelToken)
        {
            // Without a current context, as on a plain console thread, the handler below forwards
            // nothing.
            System.Threading.SynchronizationContext syncContext = System.Threading.SynchronizationContext.Current;
            string downloadedInstallerPath = GetDownloadedInstaller();

            // Added for this download only and removed when it ends, so a restart does not pile
            // handlers up.
            DownloadClient.ProgressChangeHandler progressHandler = (progressPercentage) =>
            {
                if (syncContext != null)
                {
                    syncContext.Post(new System.Threading.SendOrPostCallback((object arg) => this.DownloadProgress(progressPercentage)), null);
                }
            };
            downloadClient.OnProgressChange += progressHandler;

            System.Threading.Tasks.Task downloadTask = downloadClient.Download(downloadURL, downloadedInstallerPath, cancelToken);

            try
            {
                await downloadTask;
            }
            finally
            {
                // Removed in finally, so a failed or canceled download also detaches its handler.
                downloadClient.OnProgressChange -= progressHandler;
            }
        }
    }
}
