namespace MelsaRa.SafeErase.Function.Agent;

/// <summary>
/// How the agent may run an operation (see <see cref="AgentOperationAccess.Decide"/>).
/// </summary>
public enum AgentAccess
{
  /// <summary>The operation is refused.</summary>
  Denied,
  /// <summary>The operation runs with the rights of the service.</summary>
  AsService,
  /// <summary>The operation runs with the rights of the invoking client.</summary>
  AsClient
}
