using MelsaRa.SafeErase.Function.Reporting.Xml;

namespace MelsaRa.SafeErase.Function.Reporting;

/// <summary>What a report is of. The report list's filters name two kinds differently.</summary>
public enum ReportKind
{
    Erase,
    SecurityCheck,
    Cleanup,
    ShutdownCheck = SecurityCheck,
    FreeSpaceCleanup = Cleanup,
}

/// <summary>
/// A listed report's row data, from the metadata lines XmlReportLite reads; method and duration
/// are not among them and stay empty.
/// </summary>
public sealed record ReportSummary(ReportKind Kind, IReadOnlyList<string> TaskNames, DateTime CreationDate,
    XmlReportStatus Status, int ItemCount, string? Method, TimeSpan? Duration)
{
    public static ReportSummary FromReport(XmlReportLite report) =>
        new(report.IsAnalyse ? ReportKind.SecurityCheck : report.IsClean ? ReportKind.Cleanup : ReportKind.Erase,
            report.XmlReportTasks.Where(task => task.Length > 0).ToList(), report.CreationDate,
            report.ReportStatus, report.XmlReportTasks.Count(task => task.Length > 0), null, null);
}
