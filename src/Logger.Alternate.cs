using System;
using System.Reflection;
using System.Text;
using TorneTor.Sentry;

namespace TorneTor
{
    /// <summary>
    /// Writes each message to the console and the log file, and adds it as a Sentry breadcrumb.
    /// Debug writes to the console only.
    /// </summary>
    public class Logger
    {
        private static string WrapWithDate(string consoleMsg)
        {
            // Prefixes the UTC time in the current culture's format.
            return string.Format("{0} {1}", DateTime.UtcNow, consoleMsg);
        }

        private static void OutputToConsole(string message) {
            Console.WriteLine(message);

            // Log to file
            FileLogger.Log(message);
        }

        public static void Log(string message )
        {
            // Write trace
            var consoleLogMessage = "LOG: " + message;
            SentryClient.AddBreadcrumb(SentryBreadcrumbLevel.INFO, consoleLogMessage);
            OutputToConsole(
                WrapWithDate(consoleLogMessage)
            );
        }

        /// <summary>
        /// Joins the parts with spaces and leaves a trailing space.
        /// </summary>
        public static void Log(params string[] messages)
        {
            StringBuilder separetedMessage = new StringBuilder();
            foreach (string str in messages)
            {
                separetedMessage.Append($"{str} ");
            }

            var consoleLogMessage = string.Format("LOG: {0}", separetedMessage);
            SentryClient.AddBreadcrumb(SentryBreadcrumbLevel.INFO, consoleLogMessage);
            OutputToConsole(
                WrapWithDate(consoleLogMessage)
            );
        }

        /// <summary>
        /// err must not be null. The message and stack trace are written on separate lines.
        /// </summary>
        public static void Error(string errorTitle, Exception err)
        {
            // Write trace
            var consoleLogMessage = "ERROR: " + errorTitle + "\n" + err.Message + "\n" + err.StackTrace;
            SentryClient.AddBreadcrumb(SentryBreadcrumbLevel.ERROR, consoleLogMessage);
            OutputToConsole(WrapWithDate(consoleLogMessage));
        }

        /// <summary>
        /// Lists only public instance fields, not properties. Any object without public fields is
        /// printed through ToString. message must not be null.
        /// </summary>
        public static void Debug(object message)
        {
            FieldInfo[] fields = message.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
            if (fields.Length == 0)
            {
                // If there are no fields, just print the object
                Console.WriteLine(
                    WrapWithDate(string.Format("DEBUG: {0}", message))
                );
                return;
            }

            StringBuilder result = new StringBuilder();
            foreach (FieldInfo field in fields)
            {
                string fieldName = field.Name;
                object fieldValue = field.GetValue(message);
                result.Append($"{fieldName}: {fieldValue}");
            }

            Console.WriteLine(
                WrapWithDate(string.Format("DEBUG: {0}", result))
            );
        }
    }
}
