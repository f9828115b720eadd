namespace MelsaRa.SafeErase.WinApp.UI.Controls;

/// <summary>
/// Why a feature's action button is shown locked instead of active.
/// </summary>
public enum FeatureLock
{
    /// <summary>Not locked — the action button is active.</summary>
    None,

    /// <summary>Trial period over and not yet licensed.</summary>
    Trial,

    /// <summary>Not run as administrator.</summary>
    NotAdministrator,

    /// <summary>Free-space erase is switched off.</summary>
    FreeSpaceSwitchedOff
}
