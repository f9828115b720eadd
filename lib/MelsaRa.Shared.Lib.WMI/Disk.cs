using System.Management;

namespace MelsaRa.Shared.Lib.WMI;

/// <summary>
/// MSFT_Disk: a disk as Windows Storage Management sees it.
/// </summary>
public class Disk : StorageObject
{
    /// <summary>
    /// MSFT_Disk.BusType values.
    /// </summary>
    public enum BusTypeValues : ushort
    {
        Unknown = 0,
        SCSI = 1,
        ATAPI = 2,
        ATA = 3,
        IEEE1394 = 4,
        SSA = 5,
        FibreChannel = 6,
        USB = 7,
        RAID = 8,
        iSCSI = 9,
        SAS = 10,
        SATA = 11,
        SdBus = 12,
        MultimediaCard = 13,
        MAX = 14,
        FileBackedVirtual = 15,
        StorageSpaces = 16,
        NVMe = 17,
        SCM = 18,
        UFS = 19,
        ConvergedInfrastructure = 20,
    }

    public Disk(ManagementObject instance)
        : base(instance)
    {
    }

    public static IEnumerable<Disk> GetInstances() => Query("MSFT_Disk").Select(o => new Disk(o)).ToList();

    public uint Number => Get<uint>("Number");
    public ulong Size => Get<ulong>("Size");
    public string SerialNumber => Get<string>("SerialNumber")?.Trim() ?? string.Empty;
    public string FriendlyName => Get<string>("FriendlyName") ?? string.Empty;
    public string Manufacturer => Get<string>("Manufacturer")?.Trim() ?? string.Empty;
    public string Model => Get<string>("Model")?.Trim() ?? string.Empty;
    public string FirmwareVersion => Get<string>("FirmwareVersion")?.Trim() ?? string.Empty;
    public BusTypeValues BusType => (BusTypeValues)Get<ushort>("BusType");
    public string UniqueId => Get<string>("UniqueId") ?? string.Empty;
    public uint LogicalSectorSize => Get<uint>("LogicalSectorSize");
    /// <summary>
    /// The GPT disk GUID; empty on an MBR disk.
    /// </summary>
    public string Guid => Get<string>("Guid") ?? string.Empty;
    /// <summary>
    /// The MBR disk signature; 0 on a GPT disk.
    /// </summary>
    public uint Signature => Get<uint>("Signature");

    /// <summary>
    /// Removes the partition information and returns the disk to RAW; returns the method's result
    /// code (0 = success).
    /// </summary>
    public uint Clear(bool RemoveData, bool RemoveOEM, bool ZeroOutEntireDisk, bool RunAsJob, bool PassThru, out ManagementBaseObject? CreatedStorageJob, out string? ExtendedStatus)
    {
        var code = Invoke("Clear", new Dictionary<string, object>
        {
            [nameof(RemoveData)] = RemoveData,
            [nameof(RemoveOEM)] = RemoveOEM,
            [nameof(ZeroOutEntireDisk)] = ZeroOutEntireDisk,
            [nameof(RunAsJob)] = RunAsJob,
            [nameof(PassThru)] = PassThru,
        }, out var result);
        CreatedStorageJob = result?.Properties.Cast<PropertyData>().FirstOrDefault(p => p.Name == "CreatedStorageJob")?.Value as ManagementBaseObject;
        ExtendedStatus = result?.Properties.Cast<PropertyData>().FirstOrDefault(p => p.Name == "ExtendedStatus")?.Value as string;
        return code;
    }
}
