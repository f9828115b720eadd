namespace MelsaRa.SafeErase.WinApp;

/// <summary>The main (page) navigation targets.</summary>
public enum NavTarget
{
    /// <summary>
    /// Start is 0, the value an unset NavTarget takes by default.
    /// </summary>
    Start,
    SecureDelete,
    FilesFolders,
    FreeSpace,
    Drives,
    Privacy,
    Reports,
    FortressMode,
    Tools
}
