/*
 * Waits for a Windows service, matched by name ignoring case, to reach the Running state. It does
 * this by polling the service list once per interval on a worker thread. Each call to
 * WaitForServiceToStart cancels the previous wait's source and resets the shared check counter, so
 * a wait still pending ends with a cancellation exception from its delay. Every poll disposes all
 * the ServiceController objects it obtained.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Helpers
{
    class ServiceManager
    {
        private CancellationTokenSource cts;
        private TimeSpan serviceCheckInterval = TimeSpan.FromSeconds(1);
        private int intervalCheckCount;
        /// <summary>
        /// The count is a field, reset by each wait.
        /// </summary>
        private int maxIntervalCheckCount = 10;

        public async Task<bool> WaitForServiceToStart(string serviceName)
        {
            // Cancelling the old source makes that wait's pending delay throw instead of returning
            // a result.
            cts?.Cancel();
            cts = new CancellationTokenSource();
            // The counter is a field, so a wait still running beside a newer one advances the same
            // count.
            intervalCheckCount = 0;
            return await CheckServices(serviceName, cts.Token);
        }

        private async Task<bool> CheckServices(string serviceName, CancellationToken token)
        {
            // Task.Run keeps the blocking GetServices calls off the caller's thread.
            return await Task.Run(async () =>
            {
                do
                {
                    intervalCheckCount++;
                    var services = ServiceController.GetServices();
                    try
                    {
                        // A service that is not installed is not an error here. It is simply
                        // polled again until the check limit.
                        var targetService = services.FirstOrDefault(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));

                        if (targetService != null)
                        {
                            Logger.Log($"Current service state of \"{serviceName}\": {targetService.Status}");
                            if (targetService.Status == ServiceControllerStatus.Running)
                            {
                                return true;
                            }
                        }
                    }
                    finally
                    {
                        // Disposal sits in finally so that returning true from inside the try
                        // still releases every controller.
                        foreach (var service in services) service.Dispose();
                    }

                    // The delay comes after the status check, so a service that is already running
                    // returns true on the first poll with no wait.
                    await Task.Delay(serviceCheckInterval, token);

                    // The counter starts from 1. The eleventh poll is the first to exceed 10, so a
                    // service that never runs gives false after about eleven one-second delays.
                    if (intervalCheckCount > maxIntervalCheckCount)
                    {
                        // Only this wait's own source; a newer wait may have replaced the field.
                        if (cts.Token == token) cts.Cancel();
                        return false;
                    }

                } while (!token.IsCancellationRequested);
                return false;
            });
        }
    }
}
