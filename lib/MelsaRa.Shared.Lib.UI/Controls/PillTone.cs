namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>The tint of a status pill.</summary>
public enum PillTone
{
    Neutral,
    Success,
    Warning,
    Attention,
    Danger
}
