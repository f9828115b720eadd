using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.Reporting.Xml;

namespace MelsaRa.SafeErase.Function.Reporting;

/// <summary>
/// How a saved report checks out against the erasure-record chain. The report list and the
/// report window name the same states differently; the second names are the list's.
/// </summary>
public enum ReportSignatureState
{
    /// <summary>No record belongs to the report (file erasures, reports from before records).</summary>
    NoSignature,
    Valid,
    /// <summary>The record is valid but has no verified timestamp.</summary>
    PartiallyVerified,
    Tampered,
    Unsigned,
    /// <summary>The record is valid but records are missing from the chain.</summary>
    RecordSetGap,
    Verified = Valid,
    VerifiedWithoutTimestamp = PartiallyVerified,
    SignerRevoked = RecordSetGap,
}

/// <summary>The state of one report and the record it was matched to, if any.</summary>
public sealed record ReportVerificationResult(ReportSignatureState State, ErasureRecordCheck? Check);

/// <summary>How many of a batch of reports came out in each state.</summary>
public sealed record ReportVerificationSummary(int Reports, int Valid, int Changed, int Unsigned, int Legacy);

public static class ReportVerification
{
    // A record is completed right before its report is written.
    private static readonly TimeSpan MatchWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Matches the report to the record completed with the same tasks closest before the report
    /// was written, and takes that record's check.
    /// </summary>
    public static ReportVerificationResult Evaluate(string reportPath, ErasureRecordChainReport? chain)
    {
        if (chain is null || string.IsNullOrEmpty(reportPath) || !File.Exists(reportPath))
            return new ReportVerificationResult(ReportSignatureState.NoSignature, null);
        DateTime written = File.GetLastWriteTimeUtc(reportPath);
        string[] tasks = XmlReportLite.GetTasks(reportPath);
        ErasureRecordCheck? check = chain.Records
            .Where(r => r.CompletedUtc is { } done && (written - done).Duration() <= MatchWindow
                        && r.Tasks.SequenceEqual(tasks))
            .OrderBy(r => (written - r.CompletedUtc!.Value).Duration())
            .FirstOrDefault();
        if (check is null) return new ReportVerificationResult(ReportSignatureState.NoSignature, null);
        ReportSignatureState state = check.State switch
        {
            RecordCheckState.Changed => ReportSignatureState.Tampered,
            RecordCheckState.Unsigned => ReportSignatureState.Unsigned,
            RecordCheckState.Gap => ReportSignatureState.RecordSetGap,
            _ when chain.HasGaps => ReportSignatureState.RecordSetGap,
            _ when check.Timestamp?.State != RecordTimestampState.Verified => ReportSignatureState.PartiallyVerified,
            _ => ReportSignatureState.Valid,
        };
        return new ReportVerificationResult(state, check);
    }

    public static ReportVerificationSummary Summarize(IReadOnlyCollection<string> reports, ErasureRecordChainReport? chain)
    {
        var states = reports.Select(report => Evaluate(report, chain).State).ToList();
        return new ReportVerificationSummary(states.Count,
            states.Count(s => s is ReportSignatureState.Valid or ReportSignatureState.PartiallyVerified),
            states.Count(s => s is ReportSignatureState.Tampered or ReportSignatureState.RecordSetGap),
            states.Count(s => s == ReportSignatureState.Unsigned),
            states.Count(s => s == ReportSignatureState.NoSignature));
    }
}
