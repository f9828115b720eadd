using System;
using System.ServiceProcess;
using MelsaRa.SafeErase.Function.Configuration;

namespace MelsaRa.SafeErase.Function.Agent
{
    /// <summary>
    /// Helper class for checking and controlling the OSE Agent service status.
    /// </summary>
    public static class AgentStatusChecker
    {
        /// <summary>
        /// Default timeout used when waiting for the Agent service to reach the Running state.
        /// </summary>
        public static readonly TimeSpan DefaultStartTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Checks if the Agent service is running.
        /// </summary>
        /// <returns>True if the Agent service is running; otherwise, false.</returns>
        public static bool IsAgentRunning()
        {
            try
            {
                // Query service status from Service Control Manager
                using (var serviceController = new ServiceController(SharedGlobals.AgentName))
                {
                    // Status is read once when first used. StartPending and other transitional
                    // states count as not running.
                    return serviceController.Status == ServiceControllerStatus.Running;
                }
            }
            catch
            {
                // Service doesn't exist or can't be queried
                return false;
            }
        }

        /// <summary>
        /// Ensures the Agent service is running, attempting to start it if necessary.
        /// </summary>
        /// <param name="tryStart">Whether to attempt starting the service if it is stopped.</param>
        /// <param name="timeout">Maximum time to wait for the service to reach the Running state.</param>
        /// <returns>True if the Agent service is running after the check; otherwise, false.</returns>
        public static bool EnsureAgentRunning(bool tryStart, TimeSpan timeout)
        {
            try
            {
                using (var serviceController = new ServiceController(SharedGlobals.AgentName))
                {
                    // Ensure we have latest status snapshot
                    serviceController.Refresh();

                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        return true;
                    }

                    // Respect disabled services – caller decides how to handle this.
                    if (GetServiceStartMode() == ServiceStartMode.Disabled)
                    {
                        return false;
                    }

                    // A start already in progress counts as issued, so the code waits for it even
                    // when tryStart is false.
                    bool startIssued = serviceController.Status == ServiceControllerStatus.StartPending;

                    if (tryStart && serviceController.Status == ServiceControllerStatus.Stopped)
                    {
                        try
                        {
                            // If Start throws, for example because another caller started the
                            // service meanwhile, the status check below decides the result.
                            serviceController.Start();
                            startIssued = true;
                        }
                        catch
                        {
                            // ignore – we'll re-check status below
                        }
                    }

                    // If service is still not running and we did not manage to start it, fail fast.
                    if (!startIssued)
                    {
                        // Without a start, the wait is only worth doing if the service is already
                        // starting; any other state fails at once instead of blocking until the
                        // timeout.
                        serviceController.Refresh();
                        if (serviceController.Status != ServiceControllerStatus.StartPending &&
                            serviceController.Status != ServiceControllerStatus.Running)
                        {
                            return false;
                        }
                    }

                    return WaitForRunning(serviceController, timeout);
                }
            }
            catch
            {
                // Service doesn't exist or communication failed
                return false;
            }
        }

        /// <summary>
        /// Blocks until the service reaches the Running state or the timeout elapses.
        /// </summary>
        private static bool WaitForRunning(ServiceController serviceController, TimeSpan timeout)
        {
            // The status is checked at least once even with a zero timeout. Checks happen every
            // 250 ms, so the wait can run up to one interval past the deadline.
            DateTime deadline = DateTime.UtcNow + timeout;

            while (true)
            {
                try
                {
                    serviceController.Refresh();

                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        return true;
                    }
                }
                catch
                {
                    // A failed Refresh, for example because the service was removed, ends the wait
                    // rather than retrying.
                    return false;
                }

                if (DateTime.UtcNow >= deadline)
                {
                    return false;
                }

                System.Threading.Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Gets the start mode of the Agent service (Automatic, Manual, Disabled).
        /// </summary>
        /// <returns>The service start mode, or Disabled if it cannot be determined.</returns>
        public static ServiceStartMode GetServiceStartMode()
        {
            try
            {
                // StartType is read from the full service list so that a missing service gives
                // null, which is mapped to Disabled.
                var service = System.Linq.Enumerable.FirstOrDefault(ServiceController.GetServices(),
                    s => s.ServiceName == SharedGlobals.AgentName);

                return service?.StartType ?? ServiceStartMode.Disabled;
            }
            catch
            {
                return ServiceStartMode.Disabled;
            }
        }

        /// <summary>
        /// Checks if the Agent service is enabled (not disabled).
        /// </summary>
        /// <returns>True if the service is enabled; otherwise, false.</returns>
        public static bool IsServiceEnabled()
        {
            return GetServiceStartMode() != ServiceStartMode.Disabled;
        }
    }
}
