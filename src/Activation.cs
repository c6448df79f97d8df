/*
 * Activates the installed product by running its daemon with an activation flag and the quoted
 * token, draining both output streams and waiting for exit. TryActivation treats any standard
 * error text as a failure by throwing, and otherwise succeeds only when standard output contains
 * the success text. Start converts that into a value tuple of result and exception, so callers
 * inspect the tuple instead of catching.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TorneTor
{
    class Activation
    {
        private static string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "cs");
        private static string DaemonBin = Path.Combine(InstallDir, "csdaemon.exe");

        /// <summary>
        /// Async in signature only: with no await, the daemon run completes synchronously before
        /// the task returns.
        /// </summary>
        public async Task<(bool, Exception)> Start(string activationToken)
        {
            try
            {
                bool isActive = this.TryActivation(activationToken);

                return (isActive, null);
            }
            catch (Exception err)
            {
                return (false, err);
            }
        }

        private bool TryActivation(string activationToken)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = DaemonBin;
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(DaemonBin);
                process.StartInfo.Arguments = "--activate " + QuoteArgument(activationToken);
                process.EnableRaisingEvents = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                // Both streams are read while the process runs, so a full pipe cannot block it.
                process.Start();
                var errReader = process.StandardError.ReadToEndAsync();
                string outputString = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                string errString = errReader.Result;

                if (!string.IsNullOrWhiteSpace(errString))
                {
                    throw new Exception(errString);
                }

                if (!(outputString.Contains("Activation successful")))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Quotes one argument by Windows command-line rules: backslashes before a quote are
        /// doubled and the quote is escaped, and trailing backslashes are doubled so they cannot
        /// escape the closing quote. For example x"y becomes "x\"y", ab\ becomes "ab\\", and null
        /// becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            string escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

    }
}
