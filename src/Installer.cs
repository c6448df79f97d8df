using TorneTor.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace TorneTor
{
    /// <summary>
    /// Runs the downloaded setup, then waits for the app file and the CSDaemon service to appear.
    /// </summary>
    class Installer
    {
        private static string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "cs");
        private static string ElectronApp = Path.Combine(InstallDir, "SolsaVikActiveProtect-win32-x64\\SolsaVikActiveProtect.exe");
        private string DaemonService = "CSDaemon";

        public async Task<(bool, Exception)> InstallCAP(string CAPBinaryPath, bool silent)
        {
            try
            {
                string installCommand = silent ? "/S" : "";
                // Start the installer
                Process.Start(CAPBinaryPath, installCommand)?.Dispose();

                // Check if installed using the necessary apps
                (bool isInstalled, Exception installError) = await WaitForElectronApp();
                (bool isDaemonRunning, Exception daemonError) = await WaitForDaemonService();

                // Both waits always run, one after the other, so this can take up to about 90
                // seconds.
                if (isInstalled && isDaemonRunning)
                {
                    return (true, null);
                }

                // IMPORTANT Order of precedence for the actual error displayed
                return (false, installError ?? daemonError);
            }
            catch (Exception err)
            {
                // Assumed to be process.Start()
                // If this fails, we do not know
                // how to handle this
                return (false, err);
            }
        }

        /// <summary>
        /// Waits up to 30 seconds for the app executable to appear.
        /// </summary>
        private async Task<(bool, Exception)> WaitForElectronApp()
        {
            TimeSpan timeoutPeriod = TimeSpan.FromSeconds(30);
            FileManager fileManager = new FileManager();
            try
            {
                // This will wait for "timeout" period of time to pass before erroring
                bool isPresent = await fileManager.CheckFileExistsAsync(ElectronApp, timeoutPeriod);
                return (isPresent,null);
            }
            catch (Exception err)
            {
                return (false, err);
            }
        }

        /// <summary>
        /// Polls once a second, up to 30 tries, first for the service to exist, then for it to
        /// reach Running.
        /// </summary>
        private async Task<(bool, Exception)> WaitForDaemonService()
        {
            bool isInstalled = false;
            int attempt = 1;

            // First wait until installed
            while (attempt <= 30)
            {
                ServiceController[] services = ServiceController.GetServices();
                bool found = services.Any(service => service.ServiceName == DaemonService);
                foreach (ServiceController listed in services) listed.Dispose();
                if (found)
                {
                    // If service is found, break the loop
                    Logger.Log($"Daemon has been installed after {attempt} seconds");
                    isInstalled = true;
                    break;
                }

                // Wait for the interval before the next attempt
                await Task.Delay(1000); // 1 second interval

                attempt++;
            }

            if (!isInstalled)
            {
                return (false, new Exception("Unable to determine is service is installed"));
            }

            // Second wait until started
            attempt = 1;
            while (attempt <= 30)
            {
                // A new controller on each try reads the current status, since Status is cached
                // per instance.
                using (ServiceController controller = new ServiceController(DaemonService))
                {
                    if (controller.Status == ServiceControllerStatus.Running)
                    {
                        Logger.Log($"Daemon has started after {attempt} seconds");
                        return (true, null);

                    }
                }

                // Wait for the interval before the next attempt
                await Task.Delay(1000); // 1 second interval

                attempt++;
            }

            return (false, new Exception($"Timed out waiting for the service '{DaemonService}' to start."));
        }
    }
}
