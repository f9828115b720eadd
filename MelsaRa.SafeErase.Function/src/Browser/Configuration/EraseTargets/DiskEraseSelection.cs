using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

/// <summary>One row of a drive list: a disk or one of its partitions, and what is ticked.</summary>
public sealed record DiskSelectionRow(EraseTarget Item, bool IsDrive, bool? Selected, bool ParentDiskSelected);

/// <summary>
/// The rules of a disk erase selection, shared by the drive lists: a ticked disk is erased whole
/// and takes its partitions with it; a ticked partition of an unticked disk is erased alone.
/// </summary>
public static class DiskEraseSelection
{
    /// <summary>
    /// The tick a disk row shows: ticked when the disk itself is; otherwise from its partitions,
    /// null for some of them.
    /// </summary>
    public static bool? GetDiskState(bool diskSelected, IEnumerable<bool?> childStates)
    {
        if (diskSelected)
            return true;
        List<bool?> states = childStates.ToList();
        if (states.Count == 0 || states.All(state => state == false))
            return false;
        return states.All(state => state == true) ? true : null;
    }

    public static List<EraseTarget> GetTargets(IEnumerable<DiskSelectionRow> rows)
        => rows.Where(row => row.Selected == true && (row.IsDrive || !row.ParentDiskSelected))
               .Select(row => row.Item)
               .ToList();

    /// <summary>How the last warning names a target: its name and size.</summary>
    public static string GetConfirmationName(EraseTarget target)
        => $"{target.DisplayName} ({target.ReadableSizeString ?? Helper.GetReadableFileSize(target.Size)})";

    /// <summary>
    /// Partitions without a drive letter (boot, recovery) are not in the list but go with their
    /// disk: one warning per ticked disk that has any.
    /// </summary>
    public static IEnumerable<string> GetUnlistedPartitionWarnings(IReadOnlyCollection<EraseTarget> targets)
    {
        List<DiskTarget> disks = targets.OfType<DiskTarget>().ToList();
        if (disks.Count == 0)
            return [];
        List<PartitionTarget> partitions = ManagedMethods.GetDrivesAndRegions(false, false).OfType<PartitionTarget>().ToList();
        return disks.Select(disk => (disk, count: partitions.Count(p => p.DiskId == disk.DiskId && string.IsNullOrEmpty(p.VolumeLetter))))
                    .Where(entry => entry.count > 0)
                    .Select(entry => string.Format(Strings.Confirm_UnlistedPartitions, GetConfirmationName(entry.disk), entry.count))
                    .ToList();
    }
}
