using TorneTor.Helpers;
using TorneTor.Sentry;
using TorneTor.Types;
using System;
using System.Windows;

namespace TorneTor
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Command line argument parser
            var cmdParser = new CommandLineArgsParser(args);
            // "NoUI" runs the console pipeline. Otherwise the WPF app starts. "NoConsole" only
            // matters together with NoUI.
            bool noUIFlagDetected = cmdParser.DoesFlagExist("NoUI");
            bool noConsoleFlagDetected = cmdParser.DoesFlagExist("NoConsole");

            // Check assigment
            if (noUIFlagDetected)
            {
                StartCLIApp(noConsoleFlagDetected);
            }
            else
            {
                // Else show UI mode
                App.Main();
            }

        }

        private static void StartCLIApp(bool noConsoleFlag)
        {
            bool enabledConsole = !noConsoleFlag;

            var sentry = new SentryClient();
            var consoleMgr = new ConsoleManager();

            // If flag not provided, attach console
            if (enabledConsole)
            {
                consoleMgr.Attatch();
            }

            try
            {
                var executer = new Executer(ExecutionMode.Console);
                executer.OnError += (ExecutePhase currentPhase, Exception error) =>
                {
                    // Any phase error is reported and ends the process with code 1.
                    sentry.CaptureSync("Unable to run phase", error);
                    Logger.Error(
                      "Phase Execute error: " + currentPhase.ToString().ToUpperInvariant(),
                      error
                    );

                    // On error, close with 1 exit code
                    if (enabledConsole)
                    {
                        CloseCLI(consoleMgr);
                    }

                    Environment.Exit(1);
                };
                executer.OnPhaseUpdate += (ExecutePhase currentPhase) =>
                {
                    Logger.Log("Currently on Phase: " + currentPhase.ToString().ToUpperInvariant());
                };

                // Start the execution
                executer.Start().GetAwaiter().GetResult();
                var resetEvent = new System.Threading.ManualResetEvent(false);
                // Keep the app running until the process exits
                resetEvent.WaitOne();
            }
            catch (Exception err)
            {
                Logger.Error(
                  "Unable to run phase executor",
                  err
                );
                sentry.CaptureSync(
                  "Unable to run phase executor",
                  err
                );

                // On error, close with 1 exit code
                if (enabledConsole)
                {
                    CloseCLI(consoleMgr);
                }
            }
        }

        private static void CloseCLI(ConsoleManager consoleMgr)
        {
            // Gives the user two seconds to read the output before the console is detached and the
            // process exits with code 1.
            System.Threading.Thread.Sleep(2000);
            consoleMgr.Detatch();
            Environment.Exit(1);
        }
    }
}
