// Stands in, until issue "The agent" brings src/Agent/* into the build, for the one member of
// Agent/ExecutionStrategyFactory.cs that SafeEraseEngine calls. Without the agent's client in the
// build no agent can be reached, so the answer is false. That issue deletes this file.
namespace MelsaRa.SafeErase.Function.Agent;

public static class ExecutionStrategyFactory
{
    public static bool IsAgentServiceRunning() => false;
}
