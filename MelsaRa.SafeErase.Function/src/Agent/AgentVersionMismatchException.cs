using MelsaRa.SafeErase.Function.Agent.Models;

namespace MelsaRa.SafeErase.Function.Agent;

/// <summary>
/// The Agent service runs an instance with an incompatible protocol version.
/// </summary>
public class AgentVersionMismatchException : InvalidOperationException
{
    public AgentVersionMismatchException(AgentVersionInfo agentVersion)
        : base($"The Agent service speaks protocol version {agentVersion.ProtocolVersion} (agent {agentVersion.AgentVersion}), this program version {AgentProtocol.Version}.")
    {
        AgentVersion = agentVersion;
    }

    /// <summary>
    /// The version information the Agent service reported.
    /// </summary>
    public AgentVersionInfo? AgentVersion { get; }
}
