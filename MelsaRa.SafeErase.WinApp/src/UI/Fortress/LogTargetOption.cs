using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI.Operation;

using IOPath = System.IO.Path;

namespace MelsaRa.SafeErase.WinApp.UI.Fortress;

/// <summary>
/// One place the report can be saved to. A null Root means the report stays in memory.
/// IsNetwork means the report is written to a network share instead. VolumeName is kept so that
/// the target can be checked again before the run starts writing logs there.
/// </summary>
public sealed class LogTargetOption
{
    /// <summary>
    /// Shared sentinel for keeping the report in memory: Root and VolumeName stay null and DiskId
    /// is -1, so it is never tied to a disk.
    /// </summary>
    public static LogTargetOption None { get; } = new(null, -1, Strings.TotalErase_LogTarget_None);

    /// <summary>
    /// Sentinel for writing to a share; Root is null because the share path comes from the session,
    /// not from this option.
    /// </summary>
    public static LogTargetOption Network { get; } = new(null, -1, Strings.TotalErase_LogTarget_Network, isNetwork: true);

    // Cheap guard against targets that are obviously too full to hold a report.
    private const long MinFreeBytes = 16L * 1024 * 1024;

    private LogTargetOption(string? root, int diskId, string text, bool isNetwork = false, string? volumeName = null)
    {
        Root = root;
        VolumeName = volumeName;
        DiskId = diskId;
        Text = text;
        IsNetwork = isNetwork;
    }

    public bool IsNetwork { get; }

    public string? Root { get; }

    public string? VolumeName { get; }

    public int DiskId { get; }

    public string Text { get; }

    public override string ToString() => Text;

    /// <summary>
    /// Only partitions with a drive letter on a connection that CanHoldLogs are considered; Create
    /// drops any that are full, not ready or not writable.
    /// </summary>
    public static List<LogTargetOption> FindExternal(IEnumerable<PartitionTarget> partitions) =>
        [.. partitions
            .Where(partition => DiskClassification.CanHoldLogs(partition.Connection ?? DiskConnection.Internal) && !string.IsNullOrEmpty(partition.VolumeLetter))
            .Select(partition => Create(partition.VolumeLetter!, partition.DiskId, partition.VolumeName))
            .OfType<LogTargetOption>()];

    /// <summary>
    /// Any drive at all that looks like somewhere a report could go. Internal disks included,
    /// since sending logs to another internal disk is still better than losing them.
    /// </summary>
    public static List<LogTargetOption> FindAll()
    {
        List<LogTargetOption> targets = [];

        foreach (var drive in SafeGetDrives())
        {
            try
            {
                // X: is skipped along with drives that cannot hold files, so the report is never
                // offered a destination on that letter.
                if (!drive.IsReady || drive.DriveType is DriveType.Unknown or DriveType.NoRootDirectory or DriveType.CDRom or DriveType.Ram ||
                    drive.Name.StartsWith("X:", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var option = Create(drive.Name, -1, drive.VolumeLabel);
                if (option is not null)
                {
                    targets.Add(option);
                }
            }
            catch (System.Exception ex)
            {
                CommonUtilities.LogException(ex);
            }
        }

        return targets;
    }

    private static System.IO.DriveInfo[] SafeGetDrives()
    {
        try
        {
            return DriveInfo.GetDrives();
        }
        catch (System.Exception ex)
        {
            CommonUtilities.LogException(ex);
            return Array.Empty<DriveInfo>();
        }
    }

    /// <summary>
    /// Returns null rather than throwing, so callers can filter unusable drives. A 10 MB free
    /// volume fails the 16 MB floor and is dropped.
    /// </summary>
    private static LogTargetOption? Create(string root, int diskId, string? label)
    {
        try
        {
            var info = new DriveInfo(root);
            if (!info.IsReady || info.AvailableFreeSpace < MinFreeBytes || !IsWritable(info.RootDirectory.FullName))
            {
                return null;
            }

            var drive = info.Name.TrimEnd('\\');
            var display = string.IsNullOrWhiteSpace(label) ? drive : label.Trim() + " (" + drive + ")";
            // The volume name is captured now so BeginLogRun can detect that the letter was
            // remapped to another volume before logs are written.
            return new LogTargetOption(info.RootDirectory.FullName, diskId, string.Format(Strings.LogTarget_Free, display, EraseJobInfo.FormatSize(info.AvailableFreeSpace)), volumeName: FileSystemLinks.GetVolumeName(info.RootDirectory.FullName));
        }
        catch (System.Exception ex)
        {
            CommonUtilities.LogException(ex);
            return null;
        }
    }

    /// <summary>
    /// Some of these volumes will turn out not to be writable at all, write protected,
    /// or a filesystem we cannot touch. This is fine.
    /// We just do not want to offer them as a destination.
    /// </summary>
    private static bool IsWritable(string root)
    {
        try
        {
            // A random name with CreateNew never overwrites an existing file, and DeleteOnClose
            // removes the probe when the stream is disposed.
            var probe = IOPath.Combine(root, $"~qualerio-{System.Guid.NewGuid():N}.tmp");
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
                // Content does not matter, we only want to create and remove the file.
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
