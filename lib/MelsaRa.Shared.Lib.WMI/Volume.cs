using System.Management;

namespace MelsaRa.Shared.Lib.WMI;

/// <summary>
/// MSFT_Volume: a volume with its file system.
/// </summary>
public class Volume : StorageObject
{
    public Volume(ManagementObject instance)
        : base(instance)
    {
    }

    /// <summary>
    /// Opens the volume an association (MSFT_PartitionToVolume) refers to.
    /// </summary>
    public Volume(ManagementPath path)
        : base(path)
    {
    }

    public string UniqueId => Get<string>("UniqueId") ?? string.Empty;
    public ulong Size => Get<ulong>("Size");
    public ulong SizeRemaining => Get<ulong>("SizeRemaining");
    /// <summary>
    /// The class's Path property (the volume GUID path).
    /// </summary>
    public string Path0 => Get<string>("Path") ?? string.Empty;
    public string FileSystem => Get<string>("FileSystem") ?? string.Empty;
    public string FileSystemLabel => Get<string>("FileSystemLabel") ?? string.Empty;
}
