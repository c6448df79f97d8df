/*
 * Talks to the update API for the installer's release metadata and streams the installer into a
 * fixed file under a temp working directory. Both public calls catch every exception and return a
 * response object with a success flag and the error, so callers branch instead of catching.
 * DownloadInstaller copies the body in 8 KB chunks, raises DownloadProgress after each written
 * chunk with the running byte count and the total, and finally reads a checksum from the response
 * headers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using TorneTor.http;
using System.Threading;
using TorneTor.Types;

namespace TorneTor
{
    /// <summary>
    /// Returned by DownloadInstaller, which fills Success, Checksum and Error; Checksum is null
    /// when the response lacks the checksum header.
    /// </summary>
    class DownloadFileResponse
    {
        public bool Success { get; set; }
        public string Content { get; set; }
        public string Checksum { get; set; }
        public Exception Error { get; set; }
    }

    /// <summary>
    /// Returned by DownloadVersionInfo; versionInfo is set only on success and Error only on
    /// failure.
    /// </summary>
    class DownloadVersionInfoResponse
    {
        public bool Success { get; set; }
        public VersionInfo versionInfo { get; set; }
        public Exception Error { get; set; }
    }

    class DownloadProgressEventArgs : EventArgs
    {
        public long BytesReceived { get; set; }
        public long TotalBytes { get; set; }
    }

    class DownloadApi
    {
        private readonly CustomHttpClient httpClient;
        private string workingDirectory = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            "CAP"
        );
        private string remoteComponentName = "full-installer";

        public delegate void DownloadProgressEventHandler(DownloadProgressEventArgs e);

        public event DownloadProgressEventHandler DownloadProgress;

        /// <summary>
        /// Null settings or a null ApiBaseUrl yield the relative base "/api/v1"; Executer reports
        /// them when it starts.
        /// </summary>
        public DownloadApi(SettingsJSON settings)
        {
            // api v1 endpoint
            string baseUrl = settings?.ApiBaseUrl + "/api/v1";
            httpClient = new CustomHttpClient(baseUrl);
            // A failure to create the folder is only logged; the installer write would then fail
            // inside DownloadInstaller's catch.
            CreateWorkingDir();
        }

        public string GetDownloadedInstaller()
        {
            return System.IO.Path.Combine(
              workingDirectory,
              "SolsaVikInstaller.exe"
            );
        }

        private void CreateWorkingDir()
        {
            try
            {
                // Create the directory if needed
                System.IO.Directory.CreateDirectory(workingDirectory);
            }
            catch (Exception err)
            {
                Logger.Error(
                    "Unable to create working directory in: \"" + workingDirectory + "\"",
                    err
                );
            }
        }

        /**
        * Downloads version_info.json
        */
        public async Task<DownloadVersionInfoResponse> DownloadVersionInfo()
        {
            // This will be the response we return
            // At the end
            var downloadResponse = new DownloadVersionInfoResponse();
            // With the fixed component name the request path is
            // /updater/download/full-installer/windows.
            string apiEndpoint = "/updater/download/" + remoteComponentName + "/windows";
            try
            {
                HttpResponseMessage response = await httpClient.Get(apiEndpoint);
                response.EnsureSuccessStatusCode();
                string contents = await response.Content.ReadAsStringAsync();

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                VersionInfo deserializedVersionJSON = serializer.Deserialize<VersionInfo>(contents);
                // The serializer yields null for a body of JSON null, so that case fails too.
                if (deserializedVersionJSON == null)
                {
                    string errString = "Unable to deserialize version info";
                    Logger.Debug(errString);
                    throw new Exception(
                        errString
                    );
                }
                downloadResponse.Success = true;
                downloadResponse.versionInfo = deserializedVersionJSON;
                return downloadResponse;
            }
            catch (Exception err)
            {
                downloadResponse.Success = false;
                downloadResponse.Error = err;
                Logger.Error(
                    "Error downloading manifest",
                    err
                );
                return downloadResponse;
            }
        }

        /**
        * Gets the header from headers if it exists 
        */
        private string GetHeaderValue(string headerName, System.Net.Http.Headers.HttpResponseHeaders headers)
        {
            // Compares names with exact, case-sensitive equality and returns the first value of
            // the first match, or null when no header matches.
            foreach (var header in headers)
            {
                if (header.Key == headerName)
                {
                    return header.Value.FirstOrDefault();
                }
            }

            return null;
        }

        /**
         * Downloads the installer from the given downloadURL
         * into the file at GetDownloadedInstaller()
         */
        public async Task<DownloadFileResponse> DownloadInstaller(string downloadURL, CancellationToken cancelToken)
        {
            var downloadResponse = new DownloadFileResponse();
            Logger.Debug("Downloading v5 CAP installer from: " + downloadURL);
            try
            {
                // The status is checked before the file is opened, so an error response leaves any
                // previous installer file in place.
                HttpResponseMessage response = await httpClient.Download(downloadURL, cancelToken);
                response.EnsureSuccessStatusCode();

                // Path to the installer file
                string installerFilePath = GetDownloadedInstaller();

                long? contentLength = response.Content.Headers.ContentLength;
                // A missing Content-Length becomes -1; progress consumers turn that into 0
                // percent.
                long totalBytes = contentLength ?? -1;
                long bytesReceived = 0;

                // FileMode.Create truncates an existing file, so each download starts from an
                // empty file.
                using (Stream installerStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(installerFilePath, FileMode.Create, FileAccess.Write))
                {
                    var buffer = new byte[8192];
                    int bytesRead;

                    // While there is data to recieve
                    while ((bytesRead = await installerStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked after each read and before writing it, so a canceled download
                        // leaves a partial file; the OperationCanceledException lands in the catch
                        // and comes back as Error.
                        if(cancelToken.IsCancellationRequested)
                        {
                            cancelToken.ThrowIfCancellationRequested();
                        }
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        // For example, with a 20000-byte body and reads that fill the buffer,
                        // progress reports 8192, 16384 and then 20000 after a final 3616-byte
                        // read.
                        bytesReceived += bytesRead;

                        // Call the event Progress handler with current progress
                        OnDownloadProgress(bytesReceived, totalBytes);
                    }
                }

                // See if we have a hash header or not
                downloadResponse.Checksum = GetHeaderValue("x-amz-meta-checksum", response.Headers);
                downloadResponse.Success = true;
                return downloadResponse;
            }
            catch (Exception err)
            {
                downloadResponse.Success = false;
                downloadResponse.Error = err;
                Logger.Error(
                    "Error downloading installer",
                    err
                );
                return downloadResponse;
            }
        }

        /// <summary>
        /// Copies the delegate to a local first, so a handler removed by another thread between the
        /// check and the call cannot cause a null invocation.
        /// </summary>
        protected virtual void OnDownloadProgress(long bytesReceived, long totalBytes)
        {
            var handler = DownloadProgress;

            if (handler != null)
            {
                handler(new DownloadProgressEventArgs
                {
                    BytesReceived = bytesReceived,
                    TotalBytes = totalBytes
                });
            }
        }
    }
}
