/*
 * Appends each message as a line to a log file in the temp folder, reopening it on each call; a
 * failed write is only reported on the console.
 */
using System;
using System.IO;

namespace TorneTor
{
    class FileLogger
    {
        private static string logFile = Path.Combine(Path.GetTempPath(), "TorneTor.log");
        public static void Log(string message)
        {
            try
            {
                using (StreamWriter writer = File.AppendText(logFile))
                {
                    writer.WriteLine(message);
                }
            } catch(Exception err)
            {
                Console.WriteLine("Error logging message: " + err.Message);
            }

            
        }
    }
}
