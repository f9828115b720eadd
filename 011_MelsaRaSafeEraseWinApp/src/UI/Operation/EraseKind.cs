namespace MelsaRa.SafeErase.WinApp.UI.Operation;

/// <summary>Which kind of job the operation workspace is executing.</summary>
public enum EraseKind
{
    /// <summary>
    /// Files is 0, the default; values follow declaration order, so append new kinds to keep
    /// numbers stable.
    /// </summary>
    Files,
    FreeSpace,
    Drives,
    Privacy,
    CleanAll,
    TotalErase
}

/// <summary>
/// What the hosting workspace can do for a running erase operation.
/// </summary>
public interface IEraseOperationHost
{
    /// <summary>Hide to the background.</summary>
    void RunInBackground();

    bool CloseWhenFinished { get; }

    string LeaveResultText { get; }

    /// <summary>Close the whole application.</summary>
    void CloseApplication();

    /// <summary>True for a compact instance.</summary>
    bool IsCompact { get; }
}
