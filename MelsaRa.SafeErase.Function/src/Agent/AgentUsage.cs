namespace MelsaRa.SafeErase.Function.Agent;

/// <summary>
/// How an application is using the engine.
/// </summary>
public enum OperationMode { AgentlessOnly, AgentRequired, AgentPreferred }

/// <summary>
/// An application's declared usage of the engine — its mode and a human-readable
/// reason.
/// </summary>
public readonly record struct AgentUsage(OperationMode Mode, string? Reason);
