using System.Management;

namespace MelsaRa.Shared.Lib.WMI;

/// <summary>
/// MSFT_PartitionToVolume: associates a partition with the volume on it.
/// </summary>
public class PartitionToVolume : StorageObject
{
    public PartitionToVolume(ManagementObject instance)
        : base(instance)
    {
    }

    public static IEnumerable<PartitionToVolume> GetInstances() => Query("MSFT_PartitionToVolume").Select(o => new PartitionToVolume(o)).ToList();

    public ManagementPath Partition => new(Get<string>("Partition"));
    public ManagementPath Volume => new(Get<string>("Volume"));
}
