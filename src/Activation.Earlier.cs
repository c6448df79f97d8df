/*
 * Runs the installed daemon executable with an activation flag and the token, reads its standard
 * output and standard error to the end, and reports success only when standard output contains the
 * success text. Start calls TryActivation and turns any exception, including one built from error
 * output, into a false result paired with that exception, so callers read a tuple instead of
 * catching.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace TorneTor
{
    class Activation
    {
        private static string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"cs");
        private static string DaemonBin = Path.Combine(InstallDir, @"csdaemon.exe");

        /// <summary>
        /// Declared async but awaits nothing, so the daemon runs to exit on the caller's thread
        /// before the task is returned.
        /// </summary>
        public async Task<Tuple<bool, Exception>> Start(string activationToken)
        {
            try
            {
                return new Tuple<bool, Exception> (TryActivation(activationToken), null);
            }
            catch (Exception err)
            {
                return new Tuple<bool, Exception>(false, err);
            }
        }

        private bool TryActivation(string activationToken)
        {
            using (Process driver = new Process())
            {
                driver.StartInfo.FileName = DaemonBin;
                driver.StartInfo.WorkingDirectory = Path.GetDirectoryName(DaemonBin);
                driver.StartInfo.Arguments = "--activate " + activationToken;

                driver.EnableRaisingEvents = true;
                driver.StartInfo.UseShellExecute = false;
                driver.StartInfo.RedirectStandardError = true;
                driver.StartInfo.RedirectStandardOutput = true;

                driver.Start();
                // Both pipes are drained while the daemon runs, so a full pipe cannot block it.
                var errReader = driver.StandardError.ReadToEndAsync();
                String output = driver.StandardOutput.ReadToEnd();
                driver.WaitForExit();
                String err = errReader.Result;

                // Any non-whitespace error text fails activation, even when standard output holds
                // the success text.
                if (!string.IsNullOrWhiteSpace(err))
                {
                    throw new System.Exception(err);
                }

                return output.Contains("Activation successful");
            }
        }
    }
}
