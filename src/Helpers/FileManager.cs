/*
 * Polls for a file to appear, once per second, and reports whether it turned up before the timeout
 * ran out.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace TorneTor.Helpers
{
    class FileManager
    {
        public async Task<bool> CheckFileExistsAsync(string filePath, TimeSpan timeout)
        {
            // Fractional seconds are dropped. A 2.5-second timeout makes two checks, and a timeout
            // under one second makes none and returns false.
            var maxIterations = (int)timeout.TotalSeconds;

            for (var i = 0; i < maxIterations; i++)
            {
                if (File.Exists(filePath)) return true;
                await Task.Delay(1000);
            }

            return false;
        }
    }
}
