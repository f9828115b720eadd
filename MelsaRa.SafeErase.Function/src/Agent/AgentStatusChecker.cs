using System.ServiceProcess;
using MelsaRa.SafeErase.Function.Configuration;

namespace MelsaRa.SafeErase.Function.Agent;

/// <summary>
/// Utility class for checking the status of the ExecutionAgent service.
/// </summary>
public static class AgentStatusChecker
{
    private const int StartPollDelayMs = 250;

    /// <summary>
    /// How long to wait for the Agent service to start.
    /// </summary>
    public static readonly TimeSpan DefaultStartTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Checks whether the Agent service is installed and currently running.
    /// </summary>
    /// <returns>True if the service exists and is running, false otherwise.</returns>
    public static bool IsAgentRunning()
    {
        try
        {
            using var serviceController = new ServiceController(SharedGlobals.AgentName);

            return serviceController.Status == ServiceControllerStatus.Running;
        }
        catch
        {
            // Service doesn't exist or we don't have permission to check it.

            return false;
        }
    }

    /// <summary>
    /// Checks whether the Agent service is installed and currently starting.
    /// </summary>
    /// <returns>True if the service exists and is in the start pending state, false otherwise.</returns>
    public static bool IsAgentStartPending()
    {
        try
        {
            using var serviceController = new ServiceController(SharedGlobals.AgentName);

            return serviceController.Status == ServiceControllerStatus.StartPending;
        }
        catch
        {
            // An unknown state counts as not starting, so ConnectWithRetry then tries to connect
            // instead of polling.
            return false;
        }
    }

    /// <summary>
    /// Makes sure the Agent service is running, optionally starting it and waiting for it to reach the running state.
    /// </summary>
    /// <param name="tryStart">True to actually start the service if it isn't running already.</param>
    /// <param name="timeout">How long to wait for the running state.</param>
    /// <returns>True if the service is running, false if it is not installed, disabled, or could not be started in time.</returns>
    /// <remarks>
    /// A disabled service is never started, since that would contradict the setting the user made.
    /// </remarks>
    public static bool EnsureAgentRunning(bool tryStart, TimeSpan timeout)
    {
        try
        {
            using var serviceController = new ServiceController(SharedGlobals.AgentName);

            serviceController.Refresh();

            if (serviceController.Status == ServiceControllerStatus.Running)
            {
                return true;
            }

            // A disabled service is not started, since this would contradict the settings

            if (GetServiceStartMode() == ServiceStartMode.Disabled)
            {
                return false;
            }

            // Captured before any start of our own, so a service that is already starting is
            // waited on even when tryStart is false.
            var startPending = serviceController.Status == ServiceControllerStatus.StartPending;

            // Only a stopped service is started. Paused or stopping states are left to the status
            // check below.
            if (tryStart && serviceController.Status == ServiceControllerStatus.Stopped)
            {
                try
                {
                    serviceController.Start();

                    // After a successful Start the re-check below is skipped, and WaitForRunning
                    // alone bounds the wait. A failed Start leaves startPending false, so a
                    // service started elsewhere in the meantime is still accepted.
                    startPending = true;
                }
                catch
                {
                    // Starting needs administrator rights, the status decides what is left as the answer.
                }
            }

            // Without a start of our own, the service has to be starting or running already

            if (startPending == false)
            {
                // The controller caches Status since its first read. Without Refresh this check
                // would see the state from before the start attempt.
                serviceController.Refresh();

                if (serviceController.Status != ServiceControllerStatus.StartPending && serviceController.Status != ServiceControllerStatus.Running)
                {
                    return false;
                }
            }

            // timeout covers only this wait, not the time spent above.
            return WaitForRunning(serviceController, timeout);
        }
        catch
        {
            return false;
        }
    }

    private static bool WaitForRunning(ServiceController serviceController, TimeSpan timeout)
    {
        // Status is read before the deadline check, so a zero timeout still gives one check.
        // Polling every 250 ms, a 30 s timeout allows about 120 reads.
        var deadline = DateTime.UtcNow + timeout;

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
                // A refresh failure, such as the service being removed while waiting, ends the
                // wait at once.
                return false;
            }

            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            Thread.Sleep(StartPollDelayMs);
        }
    }

    /// <summary>
    /// The start type the user configured for the Agent service.
    /// </summary>
    /// <returns>
    /// The start type, or <see cref="ServiceStartMode.Disabled"/> when the service is not installed or cannot be
    /// queried.
    /// </returns>
    public static ServiceStartMode GetServiceStartMode()
    {
        try
        {
            using var serviceController = new ServiceController(SharedGlobals.AgentName);

            return serviceController.StartType;
        }
        catch
        {
            // A missing service reads as disabled, so IsServiceEnabled is false for it and
            // EnsureAgentRunning returns false.
            return ServiceStartMode.Disabled;
        }
    }

    /// <summary>
    /// Whether the user configured the Agent service to start, manually or automatically.
    /// </summary>
    public static bool IsServiceEnabled()
    {
        return GetServiceStartMode() != ServiceStartMode.Disabled;
    }

    /// <summary>
    /// Asks a running Agent service for its protocol version.
    /// </summary>
    /// <remarks>
    /// Null when the service is not installed, not running or not reachable. The connection is closed again
    /// before returning.
    /// </remarks>
    public static Models.AgentVersionInfo? QueryAgentVersion(int timeoutMs = 5000)
    {
        try
        {
            using var client = new Communication.NamedPipeAgentClient();

            client.ConnectAsync(timeoutMs).GetAwaiter().GetResult();

            // An incompatible version is returned as well. The compatibility decision is left to
            // the caller.
            return client.IsConnected ? client.GetAgentVersion() : null;
        }
        catch
        {
            return null;
        }
    }
}
