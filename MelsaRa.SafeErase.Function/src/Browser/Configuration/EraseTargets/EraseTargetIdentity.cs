namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

/// <summary>
/// What identifies the physical disk under a disk or partition target, so that an erase reaches
/// the disk that was chosen and not another one that took its number since.
/// </summary>
public sealed record EraseTargetIdentity(string? DiskSerialNumber, string? DiskUniqueId, string? DiskLayoutId)
{
  /// <summary>
  /// The identity of the target's disk; null for targets that are not on a disk of their own.
  /// </summary>
  public static EraseTargetIdentity? From(EraseTarget target) => target switch
  {
    DiskTarget disk => new(disk.Device?.SerialNumber ?? disk.SerialNumber, disk.Device?.UniqueId, disk.Device?.LayoutId),
    PartitionTarget partition => new(partition.Device?.SerialNumber ?? partition.SerialNumber, partition.Device?.UniqueId, partition.Device?.LayoutId),
    _ => null
  };
}
