namespace MelsaRa.SafeErase.WinApp.UI.Fortress;

/// <summary>How prominent a phase's action button draws: the one click that advances the phase, a quiet
/// alternative, or a destructive confirmation.</summary>
public enum FortressActionKind
{
    /// <summary>
    /// Primary is the first member, so an unset action kind draws as primary.
    /// </summary>
    Primary,
    Secondary,
    Danger,
}
