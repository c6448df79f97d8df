/*
 * Formats log lines, records each Log and Error line as a Sentry breadcrumb, and writes them to
 * the console and the temp log file with a UTC timestamp prefix. Debug writes only to the console
 * and adds no breadcrumb.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TorneTor
{
    public class Logger
    {
        private static string WrapWithDate( string consoleMsg) {
            // Uses the current culture's default date format, so the prefix layout varies by
            // machine.
            return $"{DateTime.UtcNow} {consoleMsg}";
        }
        private static void OutputToConsole(string message)
        {       
            Console.WriteLine(message);
            FileLogger.Log(message);
        }

        public static void Log(string message)
        {
            string content = "LOG: " + message;

            TorneTor.Sentry.SentryClient.AddBreadcrumb(
                TorneTor.Sentry.SentryBreadcrumbLevel.INFO,
                content
            );

            OutputToConsole(WrapWithDate(content));
        }

        /// <summary>
        /// Joins the parts with a space after each, so Log("a", "b") produces "LOG: a b " with a
        /// trailing space; a single string binds to the overload above.
        /// </summary>
        public static void Log(params string[] messages)
        {
            StringBuilder finalMsg = new StringBuilder();

            foreach (string message in messages)
            {
                finalMsg.Append($"{message} ");
            }

            string content = string.Format("LOG: {0}", finalMsg);

            TorneTor.Sentry.SentryClient.AddBreadcrumb(
                TorneTor.Sentry.SentryBreadcrumbLevel.INFO,
                content
            );

            OutputToConsole(WrapWithDate(content));
        }

        public static void Error(string errorTitle, Exception err)
        {
            // err must not be null; its message and stack trace follow the title on separate
            // lines.
            string errMessage = $"ERROR: {errorTitle}\n{err.Message}\n{err.StackTrace}";

            TorneTor.Sentry.SentryClient.AddBreadcrumb(
                TorneTor.Sentry.SentryBreadcrumbLevel.ERROR,
                errMessage
            );

            OutputToConsole(WrapWithDate(errMessage));
        }

        public static void Debug(object message)
        {
            // Only public instance fields count, and auto-properties keep private backing fields,
            // so objects with only properties print through ToString. A null message throws here.
            FieldInfo[] fields = message.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);

            if (fields.Length == 0)
            {
                // Not a class
                Console.WriteLine(
                    WrapWithDate(String.Format("DEBUG: {0}", message))
                );
                return;
            }

            StringBuilder msgBuilder = new StringBuilder();
            foreach (var field in fields)
            {
                string name = field.Name;
                object value = field.GetValue(message);
                // Name-value pairs are appended with no separator between them.
                msgBuilder.Append($"{name}: {value?.ToString()}");
            }

            Console.WriteLine(
                WrapWithDate(
                    String.Format("DEBUG: {0}", msgBuilder)
                )
            );
        }
    }
}
