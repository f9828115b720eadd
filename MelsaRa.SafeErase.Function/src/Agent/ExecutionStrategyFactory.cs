using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.SafeErase.Function.Agent.Communication;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Agent.Models;

namespace MelsaRa.SafeErase.Function.Agent;

/// <summary>
/// Factory for creating the appropriate operation executor based on the operation mode.
/// </summary>
public static class ExecutionStrategyFactory
{
    private const int AgentConnectionTimeoutMs = 5000;

    /// <summary>
    /// Creates an executor based on the operation mode.
    /// </summary>
    /// <param name="mode">Which operation mode to use.</param>
    /// <param name="connectionTimeoutMs">Timeout for establishing a connection to the Agent service.</param>
    /// <returns>An <see cref="IOperationExecutor"/> ready to serve, and with a connection when it is the Agent one.</returns>
    /// <exception cref="InvalidOperationException">
    /// Thrown when the Agent service is required but is unreachable or not responsive.
    /// </exception>
    public static IOperationExecutor Create(OperationMode mode, int connectionTimeoutMs = AgentConnectionTimeoutMs)
    {
        // An undefined OperationMode value, for example one produced by a cast, ends in
        // ArgumentException rather than a default executor.
        return mode switch
        {
            OperationMode.AgentlessOnly => CreateLocalExecutor(),
            OperationMode.AgentRequired => CreateAgentExecutorOrThrow(connectionTimeoutMs),
            OperationMode.AgentPreferred => CreateAgentExecutorWithFallback(connectionTimeoutMs),
            _ => throw new ArgumentException($"Unknown operation mode: {mode}", nameof(mode))
        };
    }

    /// <summary>
    /// Checks whether the Agent service is installed and currently running.
    /// </summary>
    /// <returns>True if the Agent service is running, false otherwise.</returns>
    public static bool IsAgentServiceRunning()
    {
        return AgentStatusChecker.IsAgentRunning();
    }

    /// <summary>
    /// Connects to the Agent service and confirms it properly responds to a ping.
    /// </summary>
    /// <param name="timeoutMs">Timeout for establishing a connection.</param>
    /// <param name="incompatibleVersion">The reported version when the service responds but uses another protocol version; otherwise null.</param>
    /// <returns>A connected client, or null when the service could not be reached or is not usable.</returns>
    private static NamedPipeAgentClient? TryConnectToAgent(int timeoutMs, out AgentVersionInfo? incompatibleVersion)
    {
        // Set first, so every return, including the one from the catch, reports no mismatch unless
        // one was seen.
        incompatibleVersion = null;

        NamedPipeAgentClient? client = null;

        try
        {
            client = new NamedPipeAgentClient();

            client.ConnectAsync(timeoutMs).GetAwaiter().GetResult();

            if (client.IsConnected == false)
            {
                return null;
            }

            var version = client.GetAgentVersion();

            // Checked before the ping, so a mismatch is reported apart from plain unreachability.
            // Each caller decides whether it throws or only logs.
            if (version is not null && version.IsCompatible == false)
            {
                incompatibleVersion = version;

                return null;
            }

            // A missing version is treated as unusable, the same as a failed ping.
            if (version != null && client.Ping())
            {
                var result = client;

                // Ownership passes to the caller. Clearing client keeps the finally block from
                // disposing the returned connection, while every other path disposes it.
                client = null;

                return result;
            }

            return null;
        }
        catch
        {
            return null;
        }
        finally
        {
            client?.Dispose();
        }
    }

    private static IOperationExecutor CreateLocalExecutor()
    {
        return new LocalOperationExecutor();
    }

    /// <summary>
    /// Creates the Agent executor, failing with a clear error if the service is unavailable or unreachable.
    /// </summary>
    /// <param name="timeoutMs">Timeout for establishing a connection to the Agent service.</param>
    /// <returns>An <see cref="AgentOperationExecutor"/> for ExecutionAgent service communication.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the Agent service is not running or connection fails.</exception>
    private static IOperationExecutor CreateAgentExecutorOrThrow(int timeoutMs)
    {
        var connected = TryConnectToAgent(timeoutMs, out var incompatibleVersion);

        // A mismatch is reported before any other failure, so ConnectWithRetry stops retrying
        // instead of waiting out its budget.
        if (incompatibleVersion != null)
        {
            throw new AgentVersionMismatchException(incompatibleVersion);
        }

        if (connected != null)
        {
            IOperationExecutor executor = new AgentOperationExecutor(connected);

            return executor;
        }

        throw new InvalidOperationException(
                                            $"Failed to connect to Agent service within {timeoutMs}ms. "
                                          + "Verify that the service is running and accessible.");
    }

    /// <summary>
    /// Creates the Agent executor when the service is reachable, otherwise falls back to local execution.
    /// </summary>
    /// <param name="timeoutMs">Timeout for establishing a connection to the Agent service.</param>
    /// <returns>An agent or local operation executor.</returns>
    private static IOperationExecutor CreateAgentExecutorWithFallback(int timeoutMs)
    {
        // Only a running service is tried. One that is still starting is not waited for, and local
        // execution is used.
        if (IsAgentServiceRunning())
        {
            var client = TryConnectToAgent(timeoutMs, out var incompatibleVersion);

            if (client != null)
            {
                var executor = new AgentOperationExecutor(client);

                return executor;
            }

            // In preferred mode a mismatch only logs and falls back, whereas the required mode
            // throws it.
            if (incompatibleVersion != null)
            {
                Internals.Log?.Warning("Not using the Agent service: " + new AgentVersionMismatchException(incompatibleVersion).Message + " Falling back to direct execution.");
            }
        }

        return CreateLocalExecutor();
    }
}
