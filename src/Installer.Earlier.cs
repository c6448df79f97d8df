using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace TorneTor
{
    class Installer
    {
        // Local service information
        string DaemonService = "CSDaemon";

        public async System.Threading.Tasks.Task<Tuple<bool, Exception>> InstallCAP(string CAPBinaryPath, bool silent)
        {
            try
            {
                string silentFlag = silent ? "/S" : "";
                Process installProcess = Process.Start(CAPBinaryPath, silentFlag);
                installProcess?.Dispose();

                Tuple<bool, Exception> afterInstallResult = await this.WaitForDaemonService();
                bool installSuccessResult = afterInstallResult.Item1;
                Exception afterInstallException = afterInstallResult.Item2;

                if (installSuccessResult)
                {
                    return new Tuple<bool, Exception>(true, null);
                }
                else
                {
                    return new Tuple<bool, Exception>(false, afterInstallException);
                }
            }
            catch (Exception err)
            {
                return new Tuple<bool, Exception>(false, err);
            }        
        }

        private async System.Threading.Tasks.Task<Tuple<bool, Exception>> WaitForDaemonService()
        {
            bool isInstalled = false;

            // Wait for the service to be installed for up to 30 seconds
            int attempt = 1;
            while (attempt <= 30)
            {
                ServiceController[] services = ServiceController.GetServices();
                bool found = services.Any(service => service.ServiceName == DaemonService);
                foreach (ServiceController listed in services) listed.Dispose();
                if (found)
                {
                    Logger.Log($"Daemon has been installed after {attempt} seconds");
                    isInstalled = true;
                    break;
                }
                
                await System.Threading.Tasks.Task.Delay(1000); // Wait for 1 second before checking again
                attempt++;
            }

            // After while loop we immidiately return to throw an error that could not be sure if service is installed
            if (!isInstalled)
            {
                return new Tuple<bool, Exception>(false, new Exception("Unable to determine is service is installed"));
            }

            // Wait for the service to start
            attempt = 1;
            while (attempt <= 30)
            {
                using (ServiceController service = new ServiceController(DaemonService))
                {
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        Logger.Log($"Daemon has started after {attempt} seconds");
                        return new Tuple<bool, Exception>(true, null);
                    }
                }

                await System.Threading.Tasks.Task.Delay(1000); // Wait for 1 second before checking again
                attempt++;
            }

            // If the service is not running after the timeout, throw an exception
            return new Tuple<bool, Exception>(false, new Exception("Timed out waiting for the service '" + DaemonService + "' to start."));
        }
    }
}
