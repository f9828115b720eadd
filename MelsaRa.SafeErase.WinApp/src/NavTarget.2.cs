namespace MelsaRa.SafeErase.WinApp;

/// <summary>
/// Every place a control can send the user.
/// </summary>
public enum NavTarget
{
    /// <summary>
    /// Start is the first member, so an unset NavTarget points at the Start page. Reordering
    /// members changes their numeric values.
    /// </summary>
    Start,
    SecureDelete,
    FilesFolders,
    FreeSpace,
    Drives,
    Privacy,
    Reports,
    FortressMode,
    Tools,
}

/// <summary>Which section the Privacy page opens with.</summary>
public enum PrivacySection
{
    /// <summary>Browser data first.</summary>
    BrowserData,

    /// <summary>Windows data first.</summary>
    WindowsData,
}

/// <summary>Action for the Start page's one-click "security check" entry point.</summary>
public enum StartAction
{
    /// <summary>"Run security check now".</summary>
    RunSecurityCheck,
}

/// <summary>Entry kind in the operation log.</summary>
public enum LogEntryKind
{
    /// <summary>
    /// Ok is the first member and so the default kind of a log entry.
    /// </summary>
    Ok,
    Info,
    Warning,
    Error,
}
