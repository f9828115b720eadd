/*
 * Maps one reset precondition to a display row made of a label taken from its id. Only when the
 * precondition is unmet does the row also get a remediation text, the cancel glyph and the failure
 * brush. For builds these rows, and the two private switches turn each precondition id into its
 * label and its fix string.
 */
using MelsaRa.SafeErase.Function.ResetForSale;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Sale;

/// <summary>
/// Display row for a precondition (how it reports) and the friendly label /
/// remediation text per precondition (how it presents). Pure display mapping.
/// </summary>
public sealed class RequirementRow
{
    private const string MetGlyph = "\uE73E";   // CheckMark — ready
    private const string UnmetGlyph = "\uE711"; // Cancel — needs fixing

    public required string Label { get; init; }
    public string? Fix { get; init; }
    public required string Glyph { get; init; }
    public required System.Windows.Media.Brush GlyphBrush { get; init; }

    /// <summary>
    /// Fix is null for a met precondition and empty for an id with no fix string, and either case
    /// hides the fix line.
    /// </summary>
    public System.Windows.Visibility FixVisibility =>
        string.IsNullOrEmpty(Fix) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    /// <summary>
    /// Screen readers hear the fix after the label only when there is one, as in "Label. Fix".
    /// </summary>
    public string AccessibleText => string.IsNullOrEmpty(Fix) ? Label : $"{Label}. {Fix}";

    /// <summary>
    /// Met decides every visual at once: true gives no fix, the check mark and the ok brush, while
    /// false gives the id's fix text, the cancel glyph and the failed brush.
    /// </summary>
    public static RequirementRow For(
        ResetPrecondition precondition,
        System.Windows.Media.Brush ok,
        System.Windows.Media.Brush failed) =>
        new RequirementRow()
        {
            Label = verbName(precondition.Id),
            Fix = precondition.Met ? null : failText(precondition.Id),
            Glyph = precondition.Met ? MetGlyph : UnmetGlyph,
            GlyphBrush = precondition.Met ? ok : failed,
        };

    /// <summary>
    /// An id with no mapped label falls back to its enum name, so ids added later still display
    /// something readable.
    /// </summary>
    private static string verbName(ResetPreconditionId id) => id switch
    {
        ResetPreconditionId.FeatureEnabled => Strings.ResetForSale_Pre_FeatureEnabled,
        ResetPreconditionId.PolicyAllows => Strings.ResetForSale_Pre_PolicyAllows,
        ResetPreconditionId.InstalledWindows => Strings.ResetForSale_Pre_InstalledWindows,
        ResetPreconditionId.ModuleInstalled => Strings.ResetForSale_Pre_ModuleInstalled,
        ResetPreconditionId.RecoveryEnvironmentEnabled => Strings.ResetForSale_Pre_RecoveryEnvironmentEnabled,
        ResetPreconditionId.RemoteWipeAvailable => Strings.ResetForSale_Pre_RemoteWipeAvailable,
        ResetPreconditionId.OnAcPower => Strings.ResetForSale_Pre_OnAcPower,
        ResetPreconditionId.EnoughFreeSpace => Strings.ResetForSale_Pre_EnoughFreeSpace,
        ResetPreconditionId.TargetReachable => Strings.ResetForSale_Pre_TargetReachable,
        _ => id.ToString(),
    };

    // One distinct reason per precondition.
    private static string failText(ResetPreconditionId id) => id switch
    {
        ResetPreconditionId.FeatureEnabled => Strings.ResetForSale_Pre_FeatureEnabled_Fix,
        ResetPreconditionId.PolicyAllows => Strings.ResetForSale_Pre_PolicyAllows_Fix,
        ResetPreconditionId.InstalledWindows => Strings.ResetForSale_Pre_InstalledWindows_Fix,
        ResetPreconditionId.ModuleInstalled => Strings.ResetForSale_Pre_ModuleInstalled_Fix,
        ResetPreconditionId.RecoveryEnvironmentEnabled => Strings.ResetForSale_Pre_RecoveryEnvironmentEnabled_Fix,
        ResetPreconditionId.RemoteWipeAvailable => Strings.ResetForSale_Pre_RemoteWipeAvailable_Fix,
        ResetPreconditionId.OnAcPower => Strings.ResetForSale_Pre_OnAcPower_Fix,
        ResetPreconditionId.EnoughFreeSpace => Strings.ResetForSale_Pre_EnoughFreeSpace_Fix,
        ResetPreconditionId.TargetReachable => Strings.ResetForSale_Pre_TargetReachable_Fix,
        _ => string.Empty,
    };
}
