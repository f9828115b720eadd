using System.Diagnostics;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Agent;

/// <summary>
/// Decides which of the <see cref="OperationMode"/> operation modes is used, and connects to the Agent service.
/// </summary>
public static class AgentStartup
{
    /// <summary>
    /// Limit for a single connection attempt. The overall wait for a required service is the
    /// separate timeout budget of ConnectWithRetry.
    /// </summary>
    private const int AttemptTimeoutMs = 5000;

    /// <summary>
    /// Decides the operation mode from the start options and the state of the Agent service.
    /// </summary>
    public static AgentUsage Decide(bool fortressMode, bool blueCon, bool compatMode, bool serviceStartDisabled,
                                    bool agentRunning)
    {
        // Order matters: fortressMode and blueCon win over every other option. compatMode is
        // checked before the service state, so it tries the service even when its start is
        // disabled.
        if (fortressMode)
        {
            return new AgentUsage(OperationMode.AgentlessOnly, "Fortress Mode, there is no Agent service");
        }

        if (blueCon)
        {
            return new AgentUsage(OperationMode.AgentlessOnly, "O&O BlueCon, there is no Agent service");
        }

        if (compatMode)
        {
            return new AgentUsage(OperationMode.AgentPreferred,
                                  "compatibility mode (/COMPAT): the Agent service if it answers, otherwise direct execution");
        }

        // A running service is used even when its start is disabled. Only disabled and not running
        // together leave the service out.
        if (serviceStartDisabled && agentRunning == false)
        {
            return new AgentUsage(OperationMode.AgentlessOnly, "the Agent service is disabled or not installed");
        }

        return new AgentUsage(OperationMode.AgentRequired, "the Agent service is expected");
    }

    /// <summary>
    /// Whether erasing requires the console to elevate: the process is not elevated and the operations are
    /// executed by the Agent service.
    /// </summary>
    public static bool ErasingNeedsElevation(IOperationExecutor executor, bool elevated)
    {
        // An elevated process, or an executor other than the Agent one, never causes elevation
        // here.
        return elevated == false && executor is AgentOperationExecutor;
    }

    /// <summary>
    /// The elevation decision including the tasks. When all tasks are user-level tasks no elevation is needed.
    /// When some of them are, elevation is only requested if it can happen as the same user.
    /// </summary>
    public static bool ErasingNeedsElevation(IOperationExecutor executor, bool elevated,
                                             bool canElevateAsSameUser, IReadOnlyCollection<BaseTask> tasks)
    {
        ArgumentNullException.ThrowIfNull(tasks);

        if (ErasingNeedsElevation(executor, elevated) == false)
        {
            return false;
        }

        // With no tasks there is no per-user task, so the result is true whenever the basic rule
        // asks for elevation.
        var hasPerUserTasks = tasks.Any(SessionUser.IsPerUserTask);

        if (hasPerUserTasks && tasks.All(SessionUser.IsPerUserTask))
        {
            return false;
        }

        // Mixed tasks elevate only when that can happen as the same user. Tasks without any
        // per-user task always elevate.
        return canElevateAsSameUser || hasPerUserTasks == false;
    }

    /// <summary>
    /// Whether a task requires administrator rights when it is erased by the client itself. User-level targets
    /// can be erased in the user context.
    /// </summary>
    public static bool NeedsAdministrator(BaseTask task, bool erasesWithClientRights)
    {
        return erasesWithClientRights && !SessionUser.IsPerUserTask(task);
    }

    /// <summary>
    /// Creates the executor for the given operation mode. A required Agent service is connected with retries.
    /// </summary>
    public static IOperationExecutor CreateExecutor(AgentUsage usage, TimeSpan timeout)
    {
        Internals.Log?.Info($"Operation executor: {usage.Mode}, {usage.Reason}");

        if (usage.Mode == OperationMode.AgentRequired)
        {
            // Only the required mode retries. The other modes get one attempt bounded by
            // AttemptTimeoutMs, and the preferred mode falls back to local execution.
            return ConnectWithRetry(timeout);
        }

        return ExecutionStrategyFactory.Create(usage.Mode, AttemptTimeoutMs);
    }

    /// <summary>
    /// Connects to the Agent service, waiting through its start instead of giving up while it is only starting.
    /// </summary>
    /// <remarks>
    /// When the service is required there is no fallback, so the wait is bounded and ends with an exception.
    /// <paramref name="timeout"/> is a budget for the whole process, not for a single attempt.
    /// </remarks>
    public static IOperationExecutor ConnectWithRetry(TimeSpan timeout)
    {
        // Started before the first attempt, so the time spent inside each attempt counts against
        // the budget. For example, with 30 s and attempts that each run into the 5 s limit, about
        // five attempts fit (5 s plus a 1 s delay each).
        var watch = Stopwatch.StartNew();

        return ConnectWithRetry(() => ExecutionStrategyFactory.Create(OperationMode.AgentRequired, AttemptTimeoutMs),
                                AgentStatusChecker.IsAgentStartPending, timeout, () => watch.Elapsed, Thread.Sleep);
    }

    /// <summary>
    /// The retry loop with its dependencies, so it can be driven without a running service and with a simulated
    /// clock.
    /// </summary>
    /// <remarks>
    /// <para>While the service reports <i>start pending</i> no attempt is made, the loop polls until it is started
    /// or the budget is used up.</para>
    /// <para>The budget is checked once per iteration, so an attempt started just inside it can still end after
    /// it.</para>
    /// <para>An incompatible protocol version is not retried.</para>
    /// </remarks>
    internal static T ConnectWithRetry<T>(Func<T> connect, Func<bool> isStartPending, TimeSpan timeout,
                                          Func<TimeSpan> elapsed, Action<TimeSpan> wait)
    {
        var attempt = 0;
        var waitedOnStart = false;
        Exception? lastFailure = null;

        while (true)
        {
            if (isStartPending())
            {
                if (waitedOnStart == false)
                {
                    Internals.Log?.Info("Agent service is still starting, waiting for it");
                    waitedOnStart = true;
                }

                // A service stuck in start pending is bounded by the same budget and ends with
                // attempt still 0, which selects the "did not finish starting" message.
                if (elapsed() >= timeout)
                {
                    break;
                }

                wait(StartPendingPoll);
                continue;
            }

            attempt++;

            try
            {
                var connection = connect();

                if (attempt > 1 || waitedOnStart)
                {
                    Internals.Log?.Info($"Connected to the Agent service after {attempt} attempt(s) and {elapsed().TotalSeconds:0.0} s");
                }

                return connection;
            }
            catch (AgentVersionMismatchException exception)
            {
                // Rethrown without retry, because another attempt meets the same version. This
                // catch has to stay ahead of the general one, which would otherwise swallow it and
                // keep retrying.
                Internals.Log?.Error($"Agent service uses another protocol version: {exception.Message}");
                throw;
            }
            catch (Exception exception)
            {
                lastFailure = exception;
                Internals.Log?.Warning($"Connection attempt {attempt} to the Agent service failed after {elapsed().TotalSeconds:0.0} s: {exception.Message}");
            }

            // Checked after the attempt, so even a zero timeout makes exactly one attempt when the
            // service is not starting.
            if (elapsed() >= timeout)
            {
                break;
            }

            wait(RetryDelay);
        }

        var reason = attempt == 0
                         ? $"The Agent service did not finish starting within {timeout.TotalSeconds:0} s."
                         : $"No connection to the Agent service within {timeout.TotalSeconds:0} s ({attempt} attempt(s)).";

        Internals.Log?.Error(reason);

        // lastFailure stays null when only start pending was seen, so the exception then has no
        // inner exception.
        throw new InvalidOperationException(reason, lastFailure);
    }

    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan StartPendingPoll = TimeSpan.FromMilliseconds(250);
}
