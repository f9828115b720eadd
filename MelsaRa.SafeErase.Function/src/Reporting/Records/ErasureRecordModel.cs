// The erasure-record model: what a run begins and ends a record with, what the record says of each
// target, and how the chain of stored records checks out.
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;

namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>What a record is begun with, when the run starts.</summary>
public class ErasureRecordStart
{
    public string? Product { get; set; }
    public string? ProductVersion { get; set; }
    public string? Computer { get; set; }
    public string? User { get; set; }
    public string? Method { get; set; }
    public RecordClassification? Classification { get; set; }
    public DateTime StartedUtc { get; set; }
}

/// <summary>What a record is completed with, when the run ends.</summary>
public class ErasureRecordEnd
{
    public DateTime EndedUtc { get; set; }
    public string? Status { get; set; }
    public List<RecordTarget> Targets { get; set; } = [];
}

/// <summary>The answer to completing a record: where it is kept, a note, or why it could not be.</summary>
public class ErasureRecordResult
{
    public Guid RecordId { get; set; }
    public string? Path { get; set; }
    public string? Note { get; set; }
    public string? Error { get; set; }
}

/// <summary>The stored records in chain order, each checked, and the sequence numbers missing.</summary>
public class ErasureRecordChainReport
{
    public List<ErasureRecordCheck> Records { get; set; } = [];
    public List<long> Gaps { get; set; } = [];
    public bool HasGaps => Gaps.Count > 0;
    /// <summary>True when every record is unchanged, signed and linked to the one before.</summary>
    public bool IsValid => !HasGaps && Records.All(r => r.State == RecordCheckState.Valid);
}

public enum RecordCheckState { Valid, Changed, Unsigned, Gap }

/// <summary>One stored record as the chain checks it.</summary>
public class ErasureRecordCheck
{
    public Guid RecordId { get; set; }
    public long Sequence { get; set; }
    public string? Path { get; set; }
    public List<string> Tasks { get; set; } = [];
    public DateTime? CompletedUtc { get; set; }
    public RecordCheckState State { get; set; }
    public RecordSigningInfo? SignerInfo { get; set; }
    public RecordTimestamp? Timestamp { get; set; }
}

public class RecordTarget
{
    public RecordTargetKind Kind { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public string? Firmware { get; set; }
    public string? BusType { get; set; }
    public RecordMediaType MediaType { get; set; }
    public long? CapacityBytes { get; set; }
    public int? LogicalSectorSize { get; set; }
    public string? AssetTag { get; set; }
    public RecordPartition? Partition { get; set; }
    public RecordMethod Method { get; set; } = new();
    public RecordTargetResult Result { get; set; }
    public long? BytesWritten { get; set; }
    public List<RecordError> Errors { get; set; } = [];
    public RecordVerification? Verification { get; set; }
    public string? Trim { get; set; }
    public RecordShadowCopies? ShadowCopies { get; set; }
    public RecordDisposition? Disposition { get; set; }
}

public enum RecordTargetKind { Disk, FreeSpace }

public enum RecordTargetResult { Success, Failed, Skipped, Stopped }

public enum RecordMediaType { Unknown, HDD, SSD, Floppy }

public enum RecordDisposition { InternalReuse, ExternalReuse, Recycling, Manufacturer, Other }

public enum RecordClassification { Normal, High, VeryHigh }

public enum RecordOverrideReason { SolidEraseForSsd }

/// <summary>NIST SP 800-88 category of a method.</summary>
public enum NistMethod { NotApplicable, Clear, Purge }

public enum VerificationMethod { CompletionStatus }

public enum VerificationResult { Passed, Failed, NotPerformed }

public class RecordMethod
{
    /// <summary>The stable id of the method used, see <see cref="ErasureMethodIds"/>.</summary>
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public NistMethod Nist { get; set; }
    /// <summary>One entry per overwrite pass: a fixed pattern or random data.</summary>
    public List<string> Passes { get; set; } = [];
    /// <summary>The standard chosen, when another one replaced it.</summary>
    public string? SelectedId { get; set; }
    public RecordOverrideReason? OverrideReason { get; set; }
}

public class RecordError
{
    public string? Code { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class RecordShadowCopies
{
    public int Found { get; set; }
    public int Deleted { get; set; }
    public int? Remaining { get; set; }
}

public class RecordPartition
{
    public long? OffsetBytes { get; set; }
    public long? SizeBytes { get; set; }
    public string? FileSystem { get; set; }
    public string? Volume { get; set; }
}

public class RecordVerification
{
    public VerificationMethod Method { get; set; }
    public VerificationResult Result { get; set; }
    public string? Note { get; set; }
}

/// <summary>The stable ids a record names a method by, whatever the method is called on screen.</summary>
public static class ErasureMethodIds
{
    public static string Of(EraseMethod method) => method switch
    {
        EraseMethod.Zeros => "zeros-1",
        EraseMethod.Nsa3 => "nsa-3",
        EraseMethod.Nsa7 => "nsa-7",
        EraseMethod.Bsi => "bsi-6",
        EraseMethod.Gutmann => "gutmann-35",
        EraseMethod.Random => "random",
        EraseMethod.Solid => "solid-erase",
        EraseMethod.NistClear => "nist-clear",
        _ => method.ToString().ToLowerInvariant()
    };

    /// <summary>Describes the method used, naming the chosen one when the reason says it was replaced.</summary>
    public static RecordMethod Describe(EraseMethod method, NistMethod nist, EraseMethod selected, RecordOverrideReason? overrideReason)
    {
        return new RecordMethod
        {
            Id = Of(method),
            Name = method.ToString(),
            Nist = nist,
            Passes = EraseMethodFactory.CreateFillMethods(method)
                .Select(pass => pass.IsConstantBetweenRuns ? "pattern" : "random").ToList(),
            SelectedId = overrideReason is null || method == selected ? null : Of(selected),
            OverrideReason = method == selected ? null : overrideReason
        };
    }
}

/// <summary>Takes the folder names out of paths, as the reports do when anonymized.</summary>
public static class ReportAnonymizer
{
    private const string FolderPattern = @"\\[^\\\.]+";

    // Each path segment after a backslash, up to the next backslash or dot, becomes "\*".
    public static string? Anonymize(string? text) =>
        text is null ? null : System.Text.RegularExpressions.Regex.Replace(text, FolderPattern, @"\*");

    /// <summary>Whether the report's object names were anonymized when it was written.</summary>
    public static bool IsAnonymized(Xml.XmlReport report) =>
        report.XmlReportTask?.Any(task => task.XmlReportDeletedObject?.Any(o => o.ObjectName?.Contains(@"\*") == true) == true) == true;
}
