using System.Globalization;
using System.Runtime.Versioning;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Utilities;
using static MelsaRa.SafeErase.Function.Platform.Eal;


namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>
/// Observes an erasure run — for each selected target it records which method
/// was used, how far it got, and how it finished, then turns the
/// observations into the records the completion receipt is made from.
///
/// It is a passive observer: it never alters an erasure, it is only fed
/// notifications while one runs.
///
/// [thread: any]. The notifications arrive from the worker threads that write
/// to the targets. Every member is self-contained and safe to call from any
/// thread.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ErasureRecordCollector
{
    /// <summary>
    /// Guards _entries and every mutable field of each Entry. Every read and write of them happens
    /// under this lock.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<Entry> _entries = [];

    private readonly Func<IEnumerable<DriveProperty>> _drives;


    /// <summary>
    /// Creates a collector for an erasure run.
    /// </summary>
    /// <param name="selectedMethod">
    /// The standard method the user chose.
    /// </param>
    /// <param name="drives">
    /// Lists the drives a target's device is looked up in.
    /// Optional, it defaults to the real lookup, and tests pass a fake.
    /// </param>
    public ErasureRecordCollector(
        EraseMethod selectedMethod,
        Func<IEnumerable<DriveProperty>>? drives = null)
    {
        SelectedMethod = selectedMethod;
        _drives = drives ?? GetAllDriveProperties;
    }


    /// <summary>The standard method the user chose for this run.</summary>
    public EraseMethod SelectedMethod { get; }


    /// <summary>The size of an engine sector, in bytes.</summary>
    internal const int EngineSectorSize = 512;


    /// <summary>
    /// The note every record carries for verification: the writes were checked
    /// for completion, the data was not read back.
    /// </summary>
    internal const string CompletionStatusNote =
        "Write completion verified: every write finished without an error reported by " +
        "the device. The data was not read back.";


    // ──────── notifications ────────


    /// <summary>
    /// Starts recording a target — who it is and which method is being used on it. Everything
    /// notified afterwards belongs to it until it is ended.
    /// </summary>
    /// <param name="effectiveMethod">
    /// The method actually used on the target.
    /// </param>
    public void BeginTarget(EraseTarget target, RecordTargetKind kind, EraseMethod effectiveMethod)
    {
        // A disk or partition target may carry its device already; otherwise
        // it is looked up by disk number.
        var device = (target as DiskTarget)?.Device
                  ?? (target as PartitionTarget)?.Device
                  ?? LookUpDevice(target);

        lock (_lock)
        {
            // A target notified more than once keeps its first entry —
            // BuildTargets has no dedupe of its own.
            if (Find(target) is not null)
                return;

            _entries.Add(new Entry(target, kind, effectiveMethod, device));
        }
    }


    /// <summary>
    /// Notes how far the target has got, as the write loop reports it. Only the
    /// furthest point reached is kept.
    /// </summary>
    public void ReportProgress(EraseTarget target, long bytesWritten)
    {
        lock (_lock)
        {
            var entry = Find(target);
            // Only a larger count replaces the stored one, so a late or repeated lower report
            // never moves progress backwards.
            if (entry is not null &&
                (entry.BytesWritten is not { } previous || bytesWritten > previous))
            {
                entry.BytesWritten = bytesWritten;
            }
        }
    }


    /// <summary>
    /// Converts the engine's sector count into the byte count the record carries. Every
    /// earlier pass counts in full, the current one up to the sectors done, each sector
    /// being <see cref="EngineSectorSize"/> bytes wide.
    /// </summary>
    /// <param name="passCurrent">
    /// The pass the loop is running, counted from 1.
    /// </param>
    /// <param name="sectorCurrent">The sectors in the current pass that are done.</param>
    /// <param name="sectorTotal">The sectors in one pass.</param>
    public void ReportSectorProgress(
        EraseTarget target,
        int passCurrent,
        long sectorCurrent,
        long sectorTotal)
    {
        // A pass count or pass size of zero or less gives no meaningful byte count, so the report
        // is dropped.
        if (passCurrent <= 0 || sectorTotal <= 0)
            return;

        // Earlier passes count in full and the current one only up to its sectors done. For
        // example, pass 3 at sector 100 of 1000 gives (2 × 1000 + 100) × 512 = 1,075,200 bytes.
        // The clamp keeps an overshooting sector count from reaching into the next pass.
        ReportProgress(target,
            ((passCurrent - 1) * sectorTotal + Math.Min(sectorCurrent, sectorTotal)) * EngineSectorSize);
    }


    /// <summary>
    /// Records a problem on the target. This is diagnostics only — it never
    /// alters what the record reports about how far the erasure got.
    /// </summary>
    /// <param name="win32Error">The code from the failing call, 0 when there is none.</param>
    public void ReportError(EraseTarget target, string message, uint win32Error = 0)
    {
        lock (_lock)
        {
            var entry = Find(target);
            // An error for a target never begun is dropped.
            entry?.Errors.Add(new RecordError
            {
                Code = win32Error != 0 ? $"0x{win32Error:X8}" : null,
                Message = string.IsNullOrWhiteSpace(message) ? "Error" : message
            });
        }
    }


    /// <summary>
    /// Records how the trim pass finished for a free-space target.
    /// </summary>
    public void ReportTrim(EraseTarget target, string trim)
    {
        lock (_lock)
        {
            var entry = Find(target);
            // Only free-space targets carry a trim outcome. Reports for other kinds are ignored.
            if (entry is { Kind : RecordTargetKind.FreeSpace })
                entry.Trim = trim;
        }
    }


    /// <summary>
    /// Records the shadow-copy deletion outcome for a free-space target.
    /// </summary>
    public void ReportShadowCopies(EraseTarget target, int found, int deleted)
    {
        lock (_lock)
        {
            var entry = Find(target);
            if (entry is { Kind : RecordTargetKind.FreeSpace })
            {
                // A negative found count becomes 0, and deleted is held between 0 and found. For
                // example, found 3 and deleted 5 records 3 deleted.
                entry.ShadowCopies = new RecordShadowCopies
                {
                    Found = Math.Max(found, 0),
                    Deleted = Math.Clamp(deleted, 0, Math.Max(found, 0))
                };
            }
        }
    }


    /// <summary>
    /// Records how many shadow copies remained for a free-space target whose
    /// shadow-copy outcome was already reported.
    /// </summary>
    public void ReportShadowCopiesRemaining(EraseTarget target, int remaining)
    {
        lock (_lock)
        {
            var entry = Find(target);
            // Dropped unless ReportShadowCopies already ran for this target.
            if (entry is { Kind : RecordTargetKind.FreeSpace } && entry.ShadowCopies is { } sc)
                sc.Remaining = Math.Max(remaining, 0);
        }
    }


    /// <summary>
    /// The erasure finished every write for the target.
    /// </summary>
    public void Complete(EraseTarget target)
    {
        lock (_lock)
        {
            var entry = Find(target);
            if (entry is not null)
                entry.Completed = true;
        }
    }


    /// <summary>
    /// The erasure stopped with the target unfinished — a write failed beyond
    /// retry, or the user cancelled.
    /// </summary>
    public void End(EraseTarget target, bool stopped)
    {
        lock (_lock)
        {
            var entry = Find(target);
            // Once a target has completed, a later End leaves Stopped alone. The OR keeps a stop
            // already noted from being cleared by a later End(false).
            if (entry is not null && !entry.Completed)
                entry.Stopped |= stopped;
        }
    }


    /// <summary>
    /// The target was passed over before anything happened to it — it is
    /// filtered out of the run, or it cannot run the selected standard. It still
    /// gets a record: a complete one names what was not erased and why, where an
    /// absent one would pass for a run that looked at nothing.
    /// </summary>
    public void Skip(EraseTarget target, RecordTargetKind kind, string reason)
    {
        // When the target was already begun, its existing entry is marked skipped and keeps the
        // method it started with.
        BeginTarget(target, kind, SelectedMethod);
        lock (_lock)
        {
            var entry = Find(target);
            if (entry is null)
                return;

            entry.Skipped = true;
            entry.Errors.Add(new RecordError { Message = reason });
        }
    }


    /// <summary>
    /// Whether anything was recorded — a run that selected nothing has no
    /// record to write.
    /// </summary>
    public bool IsEmpty
    {
        get
        {
            lock (_lock)
                return _entries.Count == 0;
        }
    }


    // ──────── building the record targets ────────


    /// <summary>
    /// Turns what was observed into the records the receipt is made from, in the order the
    /// targets were notified.
    /// </summary>
    public List<RecordTarget> BuildTargets()
    {
        // Built under the lock, so the snapshot cannot interleave with notifications still
        // arriving.
        lock (_lock)
            return _entries.Select(BuildTarget).ToList();
    }


    private RecordTarget BuildTarget(Entry entry)
    {
        // Skipped outranks everything, and any recorded error outranks completion, so a target
        // that finished every write but reported an error is still Failed. One neither completed
        // nor stopped also counts as Failed.
        var result = entry.Skipped ? RecordTargetResult.Skipped
            : entry.Errors.Count > 0 ? RecordTargetResult.Failed
            : entry.Completed ? RecordTargetResult.Success
            : entry.Stopped ? RecordTargetResult.Stopped
            : RecordTargetResult.Failed;

        var errors = entry.Errors.ToList();
        if (result == RecordTargetResult.Failed && errors.Count == 0)
            errors.Add(new RecordError { Message = "The erasure did not complete." });

        var method = DescribeMethod(entry.Kind, entry.EffectiveMethod);

        return new RecordTarget
        {
            Kind = entry.Kind,
            Manufacturer = entry.Device?.Manufacturer ?? FallbackManufacturer(entry.Target),
            Model = entry.Device?.Model,
            SerialNumber = entry.Device?.SerialNumber ?? NullIfEmpty(SerialNumberOf(entry.Target)),
            Firmware = entry.Device?.Firmware ?? NullIfEmpty((entry.Target as DiskTarget)?.Revision),
            BusType = GetBusTypeName(entry.Device?.StorageBusType ?? 0, BusTypeOf(entry.Target)),
            MediaType = GetMediaType(DiskTypeOf(entry.Target)),
            CapacityBytes = GetCapacity(entry),
            LogicalSectorSize = entry.Device is { LogicalSectorSize: > 0 } d ? d.LogicalSectorSize : null,
            AssetTag = entry.AssetTag,

            Partition = entry.Target is PartitionTarget partition
                ? new RecordPartition
                {
                    OffsetBytes = partition.StartCluster < 0 ? null : partition.StartCluster,
                    SizeBytes = partition.Size > 0 ? partition.Size : null,
                    FileSystem = NullIfEmpty(partition.FileSystem),
                    Volume = NullIfEmpty(partition.VolumeLetter)
                }
                : null,

            Method = method,
            Result = result,
            BytesWritten = GetBytesWritten(entry, result, method),
            Errors = errors,

            Verification = new RecordVerification
            {
                Method = VerificationMethod.CompletionStatus,
                Result = result switch
                {
                    RecordTargetResult.Success => VerificationResult.Passed,
                    RecordTargetResult.Failed => VerificationResult.Failed,
                    _ => VerificationResult.NotPerformed
                },
                Note = CompletionStatusNote
            },

            Trim = entry.Trim,
            ShadowCopies = entry.ShadowCopies is { } sc
                ? new RecordShadowCopies { Found = sc.Found, Deleted = sc.Deleted, Remaining = sc.Remaining }
                : null,
            Disposition = entry.Disposition
        };
    }


    // ──────── what the record shows, from what the method says about itself ────────


    /// <summary>
    /// Describes the method the record shows for a target of the given kind,
    /// noting when a solid-state erasure replaced the chosen standard.
    /// </summary>
    internal RecordMethod DescribeMethod(RecordTargetKind kind, EraseMethod effectiveMethod)
    {
        // Only a whole-disk target is recorded as NIST Clear. Partitions and free space are
        // NotApplicable.
        var nist = kind == RecordTargetKind.Disk ? NistMethod.Clear : NistMethod.NotApplicable;

        // Only a firmware sanitize is marked as replacing the chosen standard.
        return ErasureMethodIds.Describe(
            effectiveMethod,
            nist,
            SelectedMethod,
            effectiveMethod == EraseMethod.Solid
                ? RecordOverrideReason.SolidEraseForSsd
                : null);
    }


    private static long? GetBytesWritten(Entry entry, RecordTargetResult result, RecordMethod method)
    {
        // The engine writes its own structures as it goes, so free space has no
        // byte count of its own to report.
        if (entry.Kind == RecordTargetKind.FreeSpace || result == RecordTargetResult.Skipped)
            return entry.Kind == RecordTargetKind.FreeSpace ? null : 0;

        // A target that ran to the end wrote every pass across its whole span —
        // recording that is exact and needs no engine cooperation. One that
        // stopped reports how far the loop had got.
        if (result == RecordTargetResult.Success && entry.Target.Size > 0)
            return entry.Target.Size * method.Passes.Count;

        // Null when the loop never reported progress.
        return entry.BytesWritten;
    }


    private static long? GetCapacity(Entry entry)
    {
        if (entry.Device is { CapacityBytes: > 0 } device)
            return device.CapacityBytes;

        // The target carries its own copy of the capacity.
        return entry.Target is DiskTarget disk && entry.Target.Size > 0 ? disk.Size : null;
    }


    private StorageDeviceInfo? LookUpDevice(EraseTarget target)
    {
        var diskId = target switch { DiskTarget d => d.DiskId, PartitionTarget p => p.DiskId, _ => -1 };
        if (diskId < 0)
            return null;

        try
        {
            var serial = SerialNumberOf(target);
            // A blank serial matches on disk number alone. Otherwise both must agree, with the
            // serials trimmed and compared case-insensitively.
            var drive = _drives().FirstOrDefault(d =>
                d.DiskNumber == diskId &&
                (string.IsNullOrWhiteSpace(serial) ||
                 string.Equals(d.SerialNumber?.Trim(), serial.Trim(), StringComparison.OrdinalIgnoreCase)));

            return drive is null ? null : StorageDeviceInfo.From(drive);
        }
        catch (Exception ex)
        {
            // A failed lookup leaves the device unknown, so the record falls back to the fields
            // the target carries itself.
            Helper.LogException(ex);
            return null;
        }
    }


    // ──────── what was observed ────────


    private Entry? Find(EraseTarget? target) =>
        target is null ? null : _entries.Find(e => ReferenceEquals(e.Target, target));


    private static string? SerialNumberOf(EraseTarget target) =>
        target switch { DiskTarget t => t.SerialNumber, PartitionTarget p => p.SerialNumber, _ => null };


    private static XmlDiskType DiskTypeOf(EraseTarget target) =>
        target switch { DiskTarget t => t.DiskType, PartitionTarget p => p.DiskType, _ => XmlDiskType.Unknown };


    private static XmlBusType BusTypeOf(EraseTarget target) =>
        target switch { DiskTarget t => t.BusType, PartitionTarget p => p.BusType, _ => XmlBusType.ebtUnknown };


    private static string? FallbackManufacturer(EraseTarget target) =>
        NullIfEmpty((target as DiskTarget)?.VendorName);


    /// <summary>
    /// Turns the bus code Windows reports into the label the report shows. The
    /// code is authoritative: a drive on a USB enclosure or a hub reports USB
    /// even when the erasure engine labelled it NVMe or SATA. When no code was
    /// reported, the target's own bus type stands in for the buses it can name.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A code beyond the known ones is shown as its number rather than guessed at.
    /// A wrong bus on a label handed over with a destroyed drive is worse than an
    /// unknown one.
    /// </para>
    /// <para>
    /// Not exhaustive over the enum — Windows can report a bus these builds have
    /// never seen.
    /// </para>
    /// </remarks>
    public static string? GetBusTypeName(int storageBusType, XmlBusType fallback = XmlBusType.ebtUnknown)
    {
        return storageBusType switch
        {
            1 => "SCSI",
            2 => "ATAPI",
            3 => "ATA",
            4 => "1394",
            5 => "SSA",
            6 => "FibreChannel",
            7 => "USB",
            8 => "RAID",
            9 => "iSCSI",
            10 => "SAS",
            11 => "SATA",
            12 => "SD",
            13 => "MMC",
            14 => "Virtual",
            15 => "FileBackedVirtual",
            16 => "StorageSpaces",
            17 => "NVMe",
            18 => "SCM",
            19 => "UFS",

            > 19 => string.Create(CultureInfo.InvariantCulture, $"Other ({storageBusType})"),

            _ => fallback switch
            {
                XmlBusType.ebtBusTypeUsb => "USB",
                XmlBusType.ebtBusTypeSd => "SD",
                XmlBusType.ebtBusTypeMmc => "MMC",
                XmlBusType.ebtBusTypeFileBackedVirtual => "FileBackedVirtual",
                _ => null
            }
        };
    }


    public static RecordMediaType GetMediaType(XmlDiskType diskType)
    {
        return diskType switch
        {
            XmlDiskType.HDD => RecordMediaType.HDD,
            XmlDiskType.SSD => RecordMediaType.SSD,
            XmlDiskType.FLOPPY => RecordMediaType.Floppy,
            _ => RecordMediaType.Unknown
        };
    }


    private static string? NullIfEmpty(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();


    /// <summary>
    /// What is recorded about one target while an erasure runs.
    /// </summary>
    private sealed class Entry
    {
        public Entry(
            EraseTarget target,
            RecordTargetKind kind,
            EraseMethod effectiveMethod,
            StorageDeviceInfo? device)
        {
            Target = target;
            Kind = kind;
            EffectiveMethod = effectiveMethod;
            Device = device;
            AssetTag = NullIfEmpty((target as DiskTarget)?.AssetTag);
            Disposition = (target as DiskTarget)?.Disposition;
            Errors = [];
        }

        public EraseTarget Target { get; }
        public RecordTargetKind Kind { get; }
        public EraseMethod EffectiveMethod { get; }
        public StorageDeviceInfo? Device { get; }
        public string? AssetTag { get; }
        public RecordDisposition? Disposition { get; }

        /// <summary>
        /// Null until the first progress report arrives.
        /// </summary>
        public long? BytesWritten { get; set; }
        public string? Trim { get; set; }
        public RecordShadowCopies? ShadowCopies { get; set; }
        public bool Completed { get; set; }
        public bool Stopped { get; set; }
        public bool Skipped { get; set; }

        public List<RecordError> Errors { get; }
    }
}
