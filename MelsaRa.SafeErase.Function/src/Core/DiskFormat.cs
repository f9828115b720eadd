using System.Management;
using System.Runtime.Versioning;

namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// Makes an erased disk usable again (the drive page's "Format afterwards"): through the Storage
/// Management API the disk is initialised (GPT), one partition over all of it is created with a
/// drive letter, and its volume is formatted NTFS.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class DiskFormat
{
  /// <returns>null on success, otherwise an error message</returns>
  internal static string Run(uint diskNumber)
  {
    try
    {
      return Format(diskNumber);
    }
    catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
    {
      return ex.Message;
    }
  }

  private static string Format(uint diskNumber)
  {
    var scope = new ManagementScope(StorageManagementApi.StorageNamespace);
    scope.Connect();
    using ManagementObject disk = StorageManagementApi.FindFirst(scope, "SELECT * FROM MSFT_Disk WHERE Number = " + diskNumber);
    if (disk is null)
      return "MSFT_Disk " + diskNumber + " not found";

    // The erase removed the partition table; the disk's cached state is read anew first.
    string error = StorageManagementApi.Invoke(disk, "Refresh", null);
    disk.Get();
    // PartitionStyle 0: RAW, not initialised.
    if (error is null && Convert.ToUInt32(disk["PartitionStyle"]) == 0)
      error = StorageManagementApi.Invoke(disk, "Initialize", p => p["PartitionStyle"] = (ushort)2);

    uint partitionNumber = 0;
    error ??= StorageManagementApi.Invoke(disk, "CreatePartition", p =>
    {
      p["UseMaximumSize"] = true;
      p["AssignDriveLetter"] = true;
    }, result => partitionNumber = Convert.ToUInt32(((ManagementBaseObject)result["CreatedPartition"])["PartitionNumber"]));
    if (error is not null)
      return error;

    using ManagementObject partition = StorageManagementApi.FindFirst(scope,
      $"SELECT * FROM MSFT_Partition WHERE DiskNumber = {diskNumber} AND PartitionNumber = {partitionNumber}");
    using ManagementObject volume = partition?.GetRelated("MSFT_Volume").OfType<ManagementObject>().FirstOrDefault();
    if (volume is null)
      return "no volume on the new partition of disk " + diskNumber;

    return StorageManagementApi.Invoke(volume, "Format", p =>
    {
      p["FileSystem"] = "NTFS";
      p["Full"] = false;
    });
  }
}
