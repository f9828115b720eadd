namespace MelsaRa.SafeErase.WinApp.UI.Controls;

/// <summary>Why a run button is locked.</summary>
public enum FeatureLock
{
    /// <summary>
    /// None is zero, the enum default, so a button with no lock reason set is not locked.
    /// </summary>
    None,
    /// <summary>Trial version.</summary>
    Trial,
    /// <summary>Not running as administrator.</summary>
    NotAdministrator,
    FreeSpaceSwitchedOff,
}
