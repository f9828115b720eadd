namespace MelsaRa.SafeErase.Function.Agent;

/// <summary>
/// Decides which account an agent invocation may use. A non-destructive operation, or
/// any operation of an administrator, runs as the service; a destructive one confined
/// to the caller's own files runs as the invoking client.
/// </summary>
public static class AgentOperationAccess
{
  /// <summary>
  /// Works out how an operation may be run, from its message type and whether the
  /// invoking account is an administrator.
  /// </summary>
  /// <param name="messageType">The agent message type</param>
  /// <param name="isAdministrator">True when the invoking account is an administrator</param>
  /// <returns>The access the operation requires</returns>
  public static AgentAccess Decide(string? messageType, bool isAdministrator)
  {
    if (messageType is null)
    {
      return AgentAccess.Denied;
    }

    // The administrator check comes before the client-rights check, so an administrator running
    // "RunList" gets AsService, not AsClient.
    if (!IsDestructive(messageType) || isAdministrator)
    {
      return AgentAccess.AsService;
    }

    if (IsLimitedToClientRights(messageType))
    {
      return AgentAccess.AsClient;
    }

    // These two messages are destructive by the list below, yet a non-administrator still gets
    // service rights for them.
    if (messageType is "BeginErasureRecord" or "CompleteErasureRecord")
    {
      return AgentAccess.AsService;
    }

    // Unknown message types fall into the destructive default of IsDestructive and end here. A new
    // message type must be added to a list, or non-administrators are refused.
    return AgentAccess.Denied;
  }

  /// <summary>
  /// Whether an operation destroys data and therefore runs with administrator
  /// rights, unless limited to the client's rights.
  /// </summary>
  internal static bool IsDestructive(string messageType)
    => messageType switch
    {
      "GetStatus" => false,
      "Cancel" => false,
      "GetErasureRecordSigning" => false,
      "GetErasureRecordChain" => false,
      "StampPendingErasureRecords" => false,
      "GetVersion" => false,
      "Ping" => false,
      "CheckResetForSale" => false,
      _ => true,
    };

  /// <summary>
  /// Whether an operation is confined to the invoking client's own files, so it
  /// never needs administrator rights.
  /// </summary>
  internal static bool IsLimitedToClientRights(string messageType)
    => messageType switch
    {
      "RunList" => true,
      "ProcessTrash" => true,
      "EnumerateTrashFiles" => true,
      "WhoIsLocking" => true,
      _ => false,
    };
}
