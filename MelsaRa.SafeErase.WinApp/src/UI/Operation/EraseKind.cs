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
