namespace MelsaRa.SafeErase.Function.Agent.Models;

/// <summary>
/// The version of the request/response protocol spoken between the engine and the agent.
/// </summary>
public static class AgentProtocol {
    /// <summary>The protocol version this build speaks; sent with every request and reported by GetVersion.</summary>
    public const int Version = 1;

    /// <summary>An agent is usable only when it speaks the same protocol version.</summary>
    public static bool IsCompatible(int protocolVersion) => protocolVersion == Version;
}
