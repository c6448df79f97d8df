/*
 * Downloads a file to disk with the Downloader library and raises OnProgressChange with percentage
 * updates. Download first deletes any file already at the target path, then collects proxy routes.
 * With no routes it downloads directly. Otherwise it tries each proxy in order and, if that path
 * throws for any reason, falls back to a direct download. Cancellation and failure are read from
 * the downloader's state after the await and turned into exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Downloader;

namespace TorneTor.http
{
    internal class DownloadClient
    {
        public delegate void ProgressChangeHandler(double progressPercentage);

        /// <summary>
        /// A handler must be attached before Download runs, because the progress lambdas invoke
        /// this event without a null check.
        /// </summary>
        public event ProgressChangeHandler OnProgressChange;

        /// <summary>
        /// Fallback configuration incase we cannot get a
        /// mapping of what to use if no proxy's
        /// </summary>
        private DownloadConfiguration GetDefaultConfig()
        {
            // Fetches eight chunks, four at a time, with up to four library retries and a 1000 ms
            // timeout. The memory buffer is 157286400 bytes, which is 150 × 1024 × 1024.
            return new DownloadConfiguration
            {
                BufferBlockSize = 8000,
                ChunkCount = 8,
                MaximumBytesPerSecond = 0,
                MaxTryAgainOnFailover = 4,
                MaximumMemoryBufferBytes = 157286400,
                ParallelDownload = true,
                ParallelCount = 4,
                Timeout = 1000,
                RangeDownload = false,
                RangeLow = 0,
                RangeHigh = 0,
                ClearPackageOnCompletionWithFailure = true,
                MinimumSizeOfChunking = 512,
                ReserveStorageSpaceBeforeStartingDownload = true
            };
        }

        /// <summary>
        /// Default config when using a proxy route.
        /// We disable retry because we define a primary,secondary, and fallback proxy route
        /// </summary>
        private DownloadConfiguration GetProxyConfig(string proxyUrl)
        {
            // Uses the same settings as the default configuration except for the retry count and
            // the proxy. The proxy URL must parse as an absolute Uri, or this throws before any
            // request is made.
            return new DownloadConfiguration
            {
                BufferBlockSize = 8000,
                ChunkCount = 8,
                MaximumBytesPerSecond = 0,
                MaxTryAgainOnFailover = 0, //Disable retrying
                MaximumMemoryBufferBytes = 157286400,
                ParallelDownload = true,
                ParallelCount = 4,
                Timeout = 1000,
                RangeDownload = false,
                RangeLow = 0,
                RangeHigh = 0,
                ClearPackageOnCompletionWithFailure = true,
                MinimumSizeOfChunking = 512,
                ReserveStorageSpaceBeforeStartingDownload = true,
                RequestConfiguration =
                {
                    Proxy = new WebProxy() { Address = new Uri(proxyUrl) },
                },
            };
        }

        /// <summary>
        ///  Default async downloader, if we don't have proxy addresses configured
        /// </summary>
        /// <exception cref="Exception">Failed to download file</exception>
        private async Task<bool> UseDefaultDownloader(string downloadUrl, string downloadPath, CancellationToken token)
        {
            DownloadConfiguration config = GetDefaultConfig();
            DownloadService downloader = new DownloadService(config);

            downloader.DownloadProgressChanged += (sender, e) => { OnProgressChange(e.ProgressPercentage); };

            // The awaited call is followed by state checks rather than a try, so user cancellation
            // is detected through IsCancelled.
            await downloader.DownloadFileTaskAsync(downloadUrl, downloadPath, token);

            if (downloader.IsCancelled)
            {
                downloader.Dispose();
                throw new Exception("Download was canceled by user");
            }

            // A failed status becomes an exception, and that is what Download sees from the direct
            // path.
            if (downloader.Status == DownloadStatus.Failed)
            {
                downloader.Dispose();
                throw new Exception("Unable to use default downloader");
            }

            downloader.Dispose();
            return true;
        }

        /// <summary>
        /// We thoroughly retry downloads until we hit a success.
        /// 
        /// Switching between different routes to ensure at least a successful download
        /// </summary>
        private async Task<bool> UseProxyDownloader(string downloadUrl, string downloadPath, CancellationToken token, List<ProxyRoute> proxies)
        {
            int currentAttempt = 0;
            
            // Loop over proxies to find one that works
            foreach (ProxyRoute proxyRoute in proxies)
            {
                currentAttempt += 1;
                
                if (currentAttempt > proxies.Count)
                {
                    throw new Exception("Unable to use any proxy adress");
                }
            
                // Routes are tried in the order SelectProxyRoutes returned them: environment, then
                // machine, then user proxies. Each route gets its own configuration and
                // DownloadService, so a failed route's state does not carry into the next.
                DownloadConfiguration config = GetProxyConfig(proxyRoute.Address);
                DownloadService downloader = new DownloadService(config);

                downloader.DownloadProgressChanged += (sender, e) => { OnProgressChange(e.ProgressPercentage); };

                await downloader.DownloadFileTaskAsync(downloadUrl, downloadPath, token);

                if (downloader.IsCancelled)
                {
                    downloader.Dispose();
                    throw new Exception("Download was canceled by user");
                }

                // A failed route is disposed and the loop moves on. Only when every route has
                // failed does the exception after the loop end the proxy path.
                if (downloader.Status == DownloadStatus.Failed)
                {
                    downloader.Dispose();
                    continue;
                }

                downloader.Dispose();
                return true;
            }

            throw new Exception("Unable to use any proxy adress");
        }

        /// <summary>
        /// We may have broken down files from a previous install,
        /// it could be the source of various errors, requiring cleanup.
        /// </summary>
        private void CleanupFiles(string downloadPath)
        {
            if (File.Exists(downloadPath))
            {
                File.Delete(downloadPath);
            }
        }

        private SelectProxyRoutes selectProxyRoutes = new SelectProxyRoutes();

        public async Task<bool> Download(string downloadUrl, string downloadPath, CancellationToken cancelToken)
        {
            List<ProxyRoute> proxies = selectProxyRoutes.GetProxyRoutes();

            // Runs before either downloader, so every attempt starts with no file at the path.
            // File.Delete throws if the file is in use, which ends Download before any request is
            // made.
            CleanupFiles(downloadPath);

            if (proxies.Count > 0)
            {
                try
                {
                    // Any exception from the proxy path, including the user-cancel one, is caught
                    // below and followed by a direct attempt with the same token.
                    return await UseProxyDownloader(downloadUrl, downloadPath, cancelToken, proxies);
                }
                catch
                {
                    // Fallback
                    return await UseDefaultDownloader(downloadUrl, downloadPath, cancelToken);
                }
            }
            
            // Reached only when no proxy route was found.
            return await UseDefaultDownloader(downloadUrl, downloadPath, cancelToken);
        }
    }
}
