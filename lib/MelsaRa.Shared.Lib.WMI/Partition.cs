using System.Management;

namespace MelsaRa.Shared.Lib.WMI;

/// <summary>
/// MSFT_Partition: a partition on a disk.
/// </summary>
public class Partition : StorageObject
{
    public Partition(ManagementObject instance)
        : base(instance)
    {
    }

    /// <summary>
    /// Opens the partition an association (MSFT_PartitionToVolume) refers to.
    /// </summary>
    public Partition(ManagementPath path)
        : base(path)
    {
    }

    public static IEnumerable<Partition> GetInstances() => Query("MSFT_Partition").Select(o => new Partition(o)).ToList();

    public uint DiskNumber => Get<uint>("DiskNumber");
    public uint PartitionNumber => Get<uint>("PartitionNumber");
    public string[] AccessPaths => Get<string[]>("AccessPaths") ?? [];
    public ulong Offset => Get<ulong>("Offset");
    public ulong Size => Get<ulong>("Size");
    public bool IsSystem => Get<bool>("IsSystem");
    public bool IsBoot => Get<bool>("IsBoot");
    public bool IsActive => Get<bool>("IsActive");
    /// <summary>
    /// The drive letter, or '\0' when the partition has none.
    /// </summary>
    public char DriveLetter => Get<char>("DriveLetter");

    /// <summary>
    /// Deletes the partition; returns the method's result code (0 = success).
    /// </summary>
    public uint DeleteObject(out string? ExtendedStatus)
    {
        var code = Invoke("DeleteObject", new Dictionary<string, object>(), out var result);
        ExtendedStatus = result?.Properties.Cast<PropertyData>().FirstOrDefault(p => p.Name == "ExtendedStatus")?.Value as string;
        return code;
    }
}
