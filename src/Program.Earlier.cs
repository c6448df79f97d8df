/*
 * Entry point that picks a mode from command-line flags: with NoUI it runs the install pipeline in
 * console mode, and otherwise it starts the WPF application. The console path attaches a console
 * unless NoConsole is given, wires error and phase handlers onto an Executer, and runs Start to
 * completion. It then blocks, so the process stays alive until a handler or Executer's cleanup
 * exits it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using TorneTor.Helpers;
using TorneTor.Sentry;

namespace TorneTor
{
    public static class Program
    {
        // Main file for CLI application
        [STAThread]
        public static void Main(string[] args)
        {
            CommandLineArgsParser cmdArgsParser = new CommandLineArgsParser(args);
            bool contains_NoUI = cmdArgsParser.DoesFlagExist("NoUI");
            bool contains_NoConsole = cmdArgsParser.DoesFlagExist("NoConsole");
           
            if (contains_NoUI)
            {
                StartCLIApp(contains_NoConsole);
                return;
            }

            // Default to loading the GUI application
            App.Main();
        }

        private static void StartCLIApp(bool noConsoleFlag)
        {
            bool enabledConsole = !noConsoleFlag;

            // Its constructor also hooks unhandled exceptions for this console run.
            SentryClient sentry = new SentryClient();
            ConsoleManager consoleMgr = new ConsoleManager();
            
            if (enabledConsole)
            {
                consoleMgr.Attatch();
            }
            
            try
            {
                Executer exe = new Executer(ExecutionMode.Console);

                exe.OnError += (ExecutePhase currentPhase, Exception error) =>
                {
                    sentry.CaptureSync("Unable to run phase", error);

                    Logger.Error("Phase Execute error: " + currentPhase.ToString().ToUpperInvariant(), error);

                    if (enabledConsole)
                    {
                        // CloseCLI exits with code 0, so with the console attached the Exit(1)
                        // below is never reached.
                        CloseCLI(consoleMgr);
                    }

                    Environment.Exit(1);
                };

                exe.OnPhaseUpdate += (ExecutePhase currentPhase) =>
                {
                    Logger.Log("Currently on Phase: " + currentPhase.ToString().ToUpperInvariant());
                };

                exe.Start().GetAwaiter().GetResult();

                // To prevent the CLI from closing the terminal
                ManualResetEvent waithHandler = new ManualResetEvent(false);
                // Waits forever: in console mode Application.Current is null, so Executer's
                // cleanup ends the process with Environment.Exit(0).
                waithHandler.WaitOne();
            }
            catch (System.Exception err)
            {
                Logger.Error("Unable to run phase executor", err);
                sentry.CaptureSync("Unable to run phase executor", err);

                if (enabledConsole)
                {
                    CloseCLI(consoleMgr);
                }
            }
        }

        private static void CloseCLI(ConsoleManager consoleMgr)
        {
            // Two seconds for the user to read the output before the console is detached and the
            // process exits with 0.
            System.Threading.Thread.Sleep(2000);
            consoleMgr.Detatch();

            Environment.Exit(0);
        }
    }
}
