/*
 * Turns one loaded report and its summary into the display strings for a row in the reports list,
 * each computed on demand from Summary and Report. Switches over report kind, signature state and
 * status choose the title, subtitle, status text and tone. AccessibleHelp and ToString then
 * combine several of these into one spoken description.
 */
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.Shared.Lib.UI.Controls;
using System.Globalization;

namespace MelsaRa.SafeErase.WinApp.UI.Reports;

public sealed class ReportRowViewModel
{
    public ReportRowViewModel(XmlReportLite report, ReportSummary summary)
    {
        Report = report;
        Summary = summary;
    }

    public XmlReportLite Report { get; }
    public ReportSummary Summary { get; }

    /// <summary>
    /// Security checks and cleanups get fixed titles, and any other kind is titled by its task
    /// names. For example, tasks A, B and C give Reports_Title_More formatted with "A" and 2, while
    /// a report with no tasks gets the generic erase title.
    /// </summary>
    public string Title => Summary.Kind switch
    {
        ReportKind.SecurityCheck => Strings.Reports_Title_SecurityCheck,
        ReportKind.Cleanup => Strings.Reports_Title_CleanUp,
        _ => Summary.TaskNames.Count switch
        {
            0 => Strings.Reports_Title_Erase,
            1 => Summary.TaskNames[0],
            _ => string.Format(Strings.Reports_Title_More, Summary.TaskNames[0], Summary.TaskNames.Count - 1),
        },
    };

    public string Subtitle => $"{KindText} · {ScopeText} · {SignatureText}";
    /// <summary>
    /// Any signature state not matched here, including enum values added later, falls through to
    /// the legacy unsigned text.
    /// </summary>
    public string SignatureText => Report.SignatureState switch
    {
        ReportSignatureState.Verified => Strings.Reports_Record_Valid,
        ReportSignatureState.VerifiedWithoutTimestamp => Strings.Reports_Record_ValidWithoutTimestamp,
        ReportSignatureState.Tampered => Strings.Reports_Record_Changed,
        ReportSignatureState.Unsigned => Strings.Reports_Record_Unsigned,
        ReportSignatureState.SignerRevoked => Strings.Reports_Record_Gap,
        _ => Strings.Reports_UnsignedLegacy,
    };

    /// <summary>
    /// Only a changed record or a revoked signer raises a warning; an unsigned report does not.
    /// </summary>
    public bool HasRecordWarning => Report.SignatureState
        is ReportSignatureState.Tampered or ReportSignatureState.SignerRevoked;
    public string KindText => Summary.Kind switch
    {
        ReportKind.SecurityCheck => Strings.Reports_Kind_SecurityCheck,
        ReportKind.Cleanup => Strings.Reports_Kind_CleanUp,
        _ => Strings.Reports_Kind_Erase,
    };
    /// <summary>
    /// With two or more tasks the title shows only the first name, so the tooltip lists all of
    /// them.
    /// </summary>
    public string TitleToolTip => Summary.TaskNames.Count > 1 ? string.Join(", ", Summary.TaskNames) : Title;
    /// <summary>
    /// The standard "d" and "t" formats give the current culture's short date and short time.
    /// </summary>
    public string DateText => Summary.CreationDate.ToString("d");
    public string TimeText => Summary.CreationDate.ToString("t");
    public string DurationText => Summary.Duration is { } duration
        ? EraseJobInfo.FormatDuration(duration)
        : Strings.Reports_NoValue;
    public string ScopeText
    {
        get
        {
            int count = Summary.ItemCount;
            // Group separators follow the current culture; for example, 12345 becomes "12,345"
            // under en-US.
            string number = count.ToString("#,##0", CultureInfo.CurrentCulture);
            // The singular wording is used only for exactly one, so zero takes the plural form.
            // Security checks count findings, and every other kind counts items.
            return Summary.Kind == ReportKind.SecurityCheck
                ? string.Format(count == 1 ? Strings.Reports_Finding : Strings.Reports_Findings, number)
                : string.Format(count == 1 ? Strings.Reports_Item : Strings.Reports_Items, number);
        }
    }
    public string MethodText => Summary.Method ?? Strings.Reports_NoValue;
    public string StatusText => Summary.Status switch
    {
        XmlReportStatus.Warning => Strings.Reports_Status_Warning,
        XmlReportStatus.Error => Strings.Reports_Status_Error,
        XmlReportStatus.Aborted => Strings.Reports_Status_Aborted,
        _ => Strings.Reports_Status_Ok,
    };
    /// <summary>
    /// Tone follows the same status cases as StatusText, so any status not listed here shows as
    /// success.
    /// </summary>
    public PillTone Tone => Summary.Status switch
    {
        XmlReportStatus.Warning => PillTone.Warning,
        XmlReportStatus.Error => PillTone.Danger,
        XmlReportStatus.Aborted => PillTone.Neutral,
        _ => PillTone.Success,
    };
    public string ExportToolTip => Strings.Reports_Action_Export;
    public string DeleteToolTip => Strings.Reports_Action_Delete;
    public string AccessibleHelp => string.Join(", ",
        Subtitle,
        $"{Strings.Reports_Col_Date} {DateText} {TimeText}",
        $"{Strings.Reports_Col_Duration} {DurationText}",
        $"{Strings.Reports_Col_Method} {MethodText}",
        StatusText);
    public override string ToString() => $"{Title}, {AccessibleHelp}";
}
