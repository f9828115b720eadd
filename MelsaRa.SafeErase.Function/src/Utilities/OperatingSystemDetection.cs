using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Utilities;

/// <summary>
/// Finds installed Windows systems on the targets of a disk erase, so the last warning can name
/// them: a volume that holds Windows' registry hive holds an installed Windows.
/// </summary>
public static class OperatingSystemDetection
{
    public static bool HoldsWindows(PartitionTarget partition)
        => !string.IsNullOrEmpty(partition.VolumeLetter)
           && File.Exists(Path.Combine(partition.VolumeLetter.TrimEnd('\\') + "\\", @"Windows\System32\config\SYSTEM"));

    /// <summary>One warning per volume with Windows among the targets (a disk: its volumes).</summary>
    public static List<string> GetOperatingSystemWarnings(IReadOnlyCollection<EraseTarget> targets)
    {
        List<PartitionTarget>? allPartitions = null;
        var warnings = new List<string>();
        foreach (EraseTarget target in targets)
        {
            IEnumerable<PartitionTarget> partitions = target switch
            {
                PartitionTarget partition => [partition],
                DiskTarget disk => (allPartitions ??= ManagedMethods.GetDrivesAndRegions(false, false).OfType<PartitionTarget>().ToList())
                                   .Where(partition => partition.DiskId == disk.DiskId),
                _ => [],
            };
            warnings.AddRange(partitions.Where(HoldsWindows)
                                        .Select(partition => string.Format(Strings.Confirm_OperatingSystem, partition.DisplayName)));
        }
        return warnings;
    }
}
