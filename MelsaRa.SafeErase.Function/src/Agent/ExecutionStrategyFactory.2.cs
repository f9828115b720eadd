using System;
using System.Threading;
using MelsaRa.SafeErase.Function.Agent.Communication;
using MelsaRa.SafeErase.Function.Agent.Executors;

namespace MelsaRa.SafeErase.Function.Agent
{
    /// <summary>
    /// Factory for creating operation executors based on the specified operation mode.
    /// </summary>
    public static class ExecutionStrategyFactory
    {
        private const int AgentConnectionTimeoutMs = 5000; // 5 seconds

        /// <summary>
        /// Creates an operation executor based on the specified mode.
        /// </summary>
        /// <param name="mode">The operation mode determining how operations are executed.</param>
        /// <param name="connectionTimeoutMs">Timeout in milliseconds for connecting to Agent service (5000ms recommended).</param>
        /// <returns>An <see cref="IOperationExecutor"/> instance configured for the specified mode.</returns>
        public static IOperationExecutor Create(OperationMode mode, int connectionTimeoutMs = AgentConnectionTimeoutMs)
        {
            return mode switch
            {
                OperationMode.AgentlessOnly => CreateLocalExecutor(),
                OperationMode.AgentRequired => CreateAgentExecutorOrThrow(connectionTimeoutMs),
                OperationMode.AgentPreferred => CreateAgentExecutorWithFallback(connectionTimeoutMs),
                _ => throw new ArgumentException($"Unknown operation mode: {mode}", nameof(mode))
            };
        }

        /// <summary>
        /// Checks if the Agent service is currently running.
        /// </summary>
        /// <returns>True if Agent service is running; otherwise, false.</returns>
        public static bool IsAgentServiceRunning()
        {
            // Use centralized AgentStatusChecker for consistent service status detection
            return AgentStatusChecker.IsAgentRunning();
        }

        /// <summary>
        /// Attempts to connect to the Agent service via named pipe.
        /// </summary>
        /// <param name="timeoutMs">Connection timeout in milliseconds.</param>
        /// <returns>Connected <see cref="NamedPipeAgentClient"/> if successful; otherwise, null.</returns>
        private static NamedPipeAgentClient? TryConnectToAgent(int timeoutMs)
        {
            try
            {
                // Connect to the Agent Service via named pipe using synchronous helper
                var client = new NamedPipeAgentClient();
                // The asynchronous connect is blocked on so the factory can stay synchronous.
                client.ConnectAsync(timeoutMs).GetAwaiter().GetResult();

                // Verify connection by sending a ping
                if (client.IsConnected && client.Ping())
                {
                    return client;
                }

                // A connected client that fails the ping is disposed here, because the caller gets
                // only null.
                client.Dispose();
                return null;
            }
            catch
            {
                // Any connect or ping exception is turned into null, so AgentRequired reports it
                // as a timeout message.
                return null;
            }
        }

        /// <summary>
        /// Creates a local operation executor.
        /// </summary>
        private static IOperationExecutor CreateLocalExecutor()
        {
            return new LocalOperationExecutor();
        }

        /// <summary>
        /// Creates an Agent operation executor or throws if connection fails.
        /// </summary>
        private static IOperationExecutor CreateAgentExecutorOrThrow(int timeoutMs)
        {
            // Unlike AgentPreferred, this skips the service status check and tries the pipe
            // directly.
            var client = TryConnectToAgent(timeoutMs);
            if (client != null)
            {
                return new AgentOperationExecutor(client);
            }
            throw new InvalidOperationException(
                $"Failed to connect to Agent service within {timeoutMs}ms. " +
                "Verify that the service is running and accessible.");
        }

        /// <summary>
        /// Creates an Agent operation executor with fallback to local execution.
        /// </summary>
        private static IOperationExecutor CreateAgentExecutorWithFallback(int timeoutMs)
        {
            // Checking the service status first avoids spending the full connection timeout when
            // the service is clearly not running.
            var isAgentRunning = IsAgentServiceRunning();
            if (isAgentRunning)
            {
                var client = TryConnectToAgent(timeoutMs);
                if (client != null)
                {
                    return new AgentOperationExecutor(client);
                }
            }

            // Fallback to local execution
            return CreateLocalExecutor();
        }
    }
}
