/*
 * Downloads a URL into a file with HttpWebRequest in chunks of up to 4 KB, raising
 * OnProgressChange with a percentage before each chunk is written. Cancellation is checked only
 * after a chunk is written, so waiting for the response is not interrupted and a canceled download
 * leaves a partial file behind.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.http
{
    public class DownloadClient
    {
        public delegate void ProgressChangeHandler(double progressPercentage);
        public event ProgressChangeHandler OnProgressChange;

        public async Task Download(string downloadURL, string outputName, CancellationToken cancelToken)
        {
            // Create FileStream
            using (FileStream file = new FileStream(outputName, FileMode.Create))
            {
                // Get http response for a downloadURL
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(downloadURL);        
                // The output file is already created or truncated before this request, so a failed
                // request leaves an empty file.
                using (WebResponse response = await request.GetResponseAsync())
                {
                    // Calculate Content Length from File size in bytes
                    long contentLength = response.ContentLength;

                    // Create downloadStrema from response
                    using (Stream downloadStream = response.GetResponseStream())
                    {
                        // Create a final download byte array
                        int arrayCapacity = 4096;
                        byte[] downloadBuffer = new byte[arrayCapacity];
                        long totalBytesRead = 0;

                        int bytesRead;
                        while ((bytesRead = await downloadStream.ReadAsync(downloadBuffer, 0, downloadBuffer.Length)) > 0)
                        {
                            // For example, with 10000 bytes expected, the first full chunk reports
                            // 4096 / 10000 × 100 = 40.96.
                            totalBytesRead += bytesRead;
                            // An unknown length (-1) gives no percentage, so 0 is reported.
                            OnProgressChange?.Invoke(contentLength > 0 ? (double)totalBytesRead / contentLength * 100 : 0);

                            await file.WriteAsync(downloadBuffer, 0, bytesRead);
                            if (cancelToken.IsCancellationRequested)
                            {
                                // A plain OperationCanceledException, thrown after the current
                                // chunk is on disk.
                                throw new OperationCanceledException();
                            }
                        }
                    }
                }

                // Close download file
                file.Close();
            }
        }
    }
}
