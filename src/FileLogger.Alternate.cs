using System;
using System.IO;

namespace TorneTor
{
    /// <summary>
    /// Appends each message to TorneTor.log in the temp folder. Write failures go to the console
    /// only and never throw.
    /// </summary>
    class FileLogger
    {
        private static string logFile = Path.Combine(Path.GetTempPath(), "TorneTor.log");

        public static void Log(string message)
        {
            try
            {
                // The file is opened and closed for each message.
                using (StreamWriter sw = File.AppendText(logFile))
                {
                    sw.WriteLine(message);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error logging message: " + ex.Message);
            }
        }
    }
}
