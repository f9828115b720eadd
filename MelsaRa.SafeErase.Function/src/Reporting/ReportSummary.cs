using System.Xml;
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
/// A listed report's row data: the metadata lines XmlReportLite reads, and the erase method and
/// the run's start and end from the report's body.
/// </summary>
public sealed record ReportSummary(ReportKind Kind, IReadOnlyList<string> TaskNames, DateTime CreationDate,
    XmlReportStatus Status, int ItemCount, string? Method, TimeSpan? Duration)
{
    public static ReportSummary FromReport(XmlReportLite report)
    {
        var (method, duration) = ReadMethodAndDuration(report.FileName);
        return new(report.IsAnalyse ? ReportKind.SecurityCheck : report.IsClean ? ReportKind.Cleanup : ReportKind.Erase,
            report.XmlReportTasks.Where(task => task.Length > 0).ToList(), report.CreationDate,
            report.ReportStatus, report.XmlReportTasks.Count(task => task.Length > 0), method, duration);
    }

    /// <summary>
    /// The report's DeleteMethod, and EndTime less StartTime (both written in the local culture);
    /// null where a value is missing or the file can't be read.
    /// </summary>
    private static (string? Method, TimeSpan? Duration) ReadMethodAndDuration(string path)
    {
        var values = new Dictionary<string, string>();
        try
        {
            // Read as text: the declaration names UTF-16 while the file is written in UTF-8.
            using var reader = XmlReader.Create(new StreamReader(path), new XmlReaderSettings { CloseInput = true });
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == 1 && reader.LocalName is nameof(XmlReport.DeleteMethod) or nameof(XmlReport.StartTime) or nameof(XmlReport.EndTime))
                    values[reader.LocalName] = reader.ReadElementContentAsString();
                else
                    reader.Read();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            return (null, null);
        }
        TimeSpan? duration = DateTime.TryParse(values.GetValueOrDefault(nameof(XmlReport.StartTime)), out var start)
            && DateTime.TryParse(values.GetValueOrDefault(nameof(XmlReport.EndTime)), out var end) && end >= start ? end - start : null;
        return (values.GetValueOrDefault(nameof(XmlReport.DeleteMethod)) is { Length: > 0 } method ? method : null, duration);
    }
}
