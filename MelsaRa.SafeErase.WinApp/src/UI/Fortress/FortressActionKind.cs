namespace MelsaRa.SafeErase.WinApp.UI.Fortress;

/// <summary>The button style for a Fortress tile/action.</summary>
public enum FortressActionKind
{
    /// <summary>
    /// Primary is 0 and so the style an unset value takes.
    /// </summary>
    Primary,
    Secondary,
    Danger,

    // FortressView's name for the destructive confirmation.
    Destructive = Danger
}
