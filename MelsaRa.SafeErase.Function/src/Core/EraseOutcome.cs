using System.Globalization;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// What became of one erased object, as the engine reports it with IsItemDone.
/// </summary>
public enum EraseOutcome
{
    /// <summary>The object was overwritten and deleted.</summary>
    Erased,

    /// <summary>A link inside a folder: only the link was removed, what it leads to was left.</summary>
    LinkRemoved,

    /// <summary>A link inside a folder: what it leads to was erased, then the link removed.</summary>
    LinkFollowed
}

/// <summary>
/// The texts shown and reported for an <see cref="EraseOutcome"/>.
/// </summary>
public static class EraseOutcomeTexts
{
    /// <summary>The object's name, with the target it links to when the engine reports one.</summary>
    public static string ObjectName(string objectName, EraseOutcome outcome, string? linkTarget)
        => string.IsNullOrEmpty(linkTarget) ? objectName : objectName + " -> " + linkTarget;

    /// <summary>The result column of the report.</summary>
    public static string ReportResult(EraseOutcome outcome) => outcome switch
    {
        EraseOutcome.LinkRemoved => Strings.LinkRemoved,
        EraseOutcome.LinkFollowed => Strings.LinkFollowed,
        _ => Strings.SecurelyDeleted
    };

    /// <summary>The log line of the erase run.</summary>
    public static string LogLine(EraseOutcome outcome, string objectName) => outcome == EraseOutcome.Erased
        ? string.Format(CultureInfo.CurrentCulture, Strings.DeletedObject, objectName)
        : objectName + " " + ReportResult(outcome);
}
