/*
 * Wraps raw physical-drive access and Windows storage WMI queries so callers can open a drive,
 * wipe or repartition it, write at byte offsets and query its size, identity and media type.
 * Drives are picked by number: the same value forms the \\.\PhysicalDriveN path and is matched
 * against the Number of each Disk instance or against WMI DeviceId and Index. WMI helpers catch
 * their own exceptions, log through an optional logger and return false, null or 0. The stream
 * helpers let exceptions reach the caller. IsSolidStateDrive chains two WMI queries and then falls
 * back to GetStorageDeviceProperties.
 */
using MelsaRa.Shared.Lib.WMI;
using System;
using System.IO;
using System.Management;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.SafeErase.Function.Core
{
    public static class DiskManagement
    {

        public static FileStream OpenPhysicalDrive(uint driveNumber, bool readOnly = false)
        {
            // The @ verbatim string keeps both leading backslashes, so drive 0 becomes
            // \\.\PhysicalDrive0, the Windows device path for that disk.
            string drivePath = $@"\\.\PhysicalDrive{driveNumber}";
            // FileMode.Open is used because the device already exists. The share flags let other
            // handles stay open on the same drive. The caller owns the returned stream and must
            // dispose it.
            return new FileStream(drivePath, FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete);
        }

        public static bool ClearDisk(uint driveNumber)
        {
            // Returning true only means that no exception was thrown. The loop's match count does
            // not affect the result.
            try
            {
                var disks = Disk.GetInstances();
                foreach (var disk in disks)
                {
                    if (disk.Number != driveNumber) continue;
                    disk.Clear(true, true, false, false, false, out _, out _);
                }
                return true;
            }
            catch (Exception ex)
            {
                // The null-conditional call skips logging when no logger is set, and false is
                // still returned.
                Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"Failed to clear disk {driveNumber}");
                return false;
            }
        }

        public static bool RemovePartition(uint driveNumber, uint partitionNumber)
        {
            try
            {
                var partitions = Partition.GetInstances();
                foreach (var partition in partitions)
                {
                    // Every partition the loop inspects is disposed, whether or not it matches.
                    using (partition)
                    {
                        // A partition is picked only when both its disk number and its partition
                        // number match, and the break stops after the first match.
                        if (partition.DiskNumber == driveNumber && partition.PartitionNumber == partitionNumber)
                        {
                            partition.DeleteObject(out _);
                            break;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"Failed to remove partition {partitionNumber} from disk {driveNumber}");
                return false;
            }
        }

        /// <summary>
        /// The seek is absolute from the start of the device, so offset 1048576 writes buffer at
        /// the 1 MiB mark. Seek and Write exceptions reach the caller, so true is the only value
        /// ever returned.
        /// </summary>
        public static bool WriteSectors(FileStream driveHandle, byte[] buffer, long offset)
        {
            driveHandle.Seek(offset, SeekOrigin.Begin);
            driveHandle.Write(buffer);
            return true;
        }

        public static bool FlushDrive(FileStream driveHandle)
        {
            // Flush(true) pushes buffered data to the OS and asks it to flush its own buffers to
            // the device. A null handle is tolerated and still yields true.
            driveHandle?.Flush(true);
            return true;
        }

        public static StorageDeviceProperties GetStorageDeviceProperties(int driveNumber)
        {
            try
            {
                var disks = Disk.GetInstances();
                foreach (var disk in disks)
                {
                    if (disk.Number != driveNumber) continue;
                    // A null WMI string becomes an empty string. RemovableMedia and DeviceType are
                    // always set to false and 0 here rather than read from the disk.
                    var properties = new StorageDeviceProperties
                    {
                        VendorName = disk.Manufacturer ?? "",
                        ProductId = disk.Model ?? "",
                        SerialNumber = disk.SerialNumber ?? "",
                        Revision = disk.FirmwareVersion ?? "",
                        BusType = (int)disk.BusType,
                        RemovableMedia = false,
                        DeviceType = 0
                    };
                    return properties;
                }
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"Failed to get storage device properties for drive {driveNumber}");
            }
            // Null means either that no disk number matched or that the query threw.
            return null;
        }

        private static string GetWmiStringProperty(ManagementObject obj, string propertyName)
        {
            try
            {
                object value = obj[propertyName];
                // Null stays null through both conditional operators, and non-null values are
                // trimmed of surrounding whitespace.
                return value?.ToString()?.Trim();
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"Failed to get WMI string property '{propertyName}'");
                return null;
            }
        }

        public static long GetDriveSize(int driveNumber)
        {
            try
            {
                var disks = Disk.GetInstances();
                foreach (var disk in disks)
                {
                    using (disk)
                    {
                        if (disk.Number == driveNumber)
                        {
                            // The returned size comes from the first disk whose number matches.
                            // The result is 0 both when no disk matches and when the query fails.
                            return (long)disk.Size;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"Failed to get drive size for drive {driveNumber}");
            }
            return 0;
        }

        public static bool IsSolidStateDrive(int driveNumber)
        {
            try
            {
                string query = $"SELECT MediaType FROM MSFT_PhysicalDisk WHERE DeviceId = '{driveNumber}'";
                // The nested try lets a failed Storage-namespace query fall through to the
                // Win32_DiskDrive check instead of ending detection.
                try
                {
                    using (var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", query))
                    using (var results = searcher.Get())
                    {
                        foreach (ManagementObject result in results)
                        {
                            using (result)
                            {
                                ushort mediaType = GetWmiUShortProperty(result, "MediaType");
                                // Only the first row is judged, and it decides the result either
                                // way. MediaType values 4 and 5 count as solid-state, so a row
                                // reporting 3 returns false without reaching the fallbacks.
                                return mediaType == 4 || mediaType == 5;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"MSFT_PhysicalDisk query failed for drive {driveNumber}, falling back to other methods");
                }

                // The fallback is reached only when the first query throws or returns no rows.
                query = $"SELECT MediaType FROM Win32_DiskDrive WHERE Index = {driveNumber}";
                using (var searcher = new ManagementObjectSearcher(query))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject result in results)
                    {
                        using (result)
                        {
                            string mediaType = GetWmiStringProperty(result, "MediaType");
                            if (!string.IsNullOrEmpty(mediaType))
                            {
                                // The match is a case-insensitive substring test, so "Fixed hard
                                // disk media" matches none of the terms and detection moves on to
                                // the bus check.
                                var lowerMedia = mediaType.ToLowerInvariant();
                                if (lowerMedia.Contains("ssd") || lowerMedia.Contains("solid state") || 
                                    lowerMedia.Contains("flash"))
                                {
                                    return true;
                                }
                            }
                        }
                    }

                    // This is the last resort: NVMe, SD and MMC buses are treated as solid-state.
                    // The helper returns null on no match, which leads to false.
                    var properties = GetStorageDeviceProperties(driveNumber);
                    if (properties != null)
                    {
                        if (properties.BusType == (int)STORAGE_BUS_TYPE.BusTypeNvme || 
                            properties.BusType == (int)STORAGE_BUS_TYPE.BusTypeSd || 
                            properties.BusType == (int)STORAGE_BUS_TYPE.BusTypeMmc)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"Failed to detect SSD status for drive {driveNumber}");
            }
            
            return false;
        }

        /// <summary>
        /// Accepts any of four stored shapes and maps out-of-range or unparsable values to 0. For
        /// example, short -1 gives 0, int 70000 gives 0, and the string "4" gives 4.
        /// </summary>
        private static ushort GetWmiUShortProperty(ManagementObject obj, string propertyName)
        {
            try
            {
                object value = obj[propertyName];
                if (value == null) return 0;
                if (value is ushort ushortValue) return ushortValue;
                if (value is short shortValue && shortValue >= 0) return (ushort)shortValue;
                if (value is int intValue && intValue >= 0 && intValue <= 65535) return (ushort)intValue;
                if (value is string stringValue && ushort.TryParse(stringValue, out ushort parsedValue)) return parsedValue;
                return 0;
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Error(ex, $"Failed to get WMI ushort property '{propertyName}'");
                return 0;
            }
        }

        /// <summary>
        /// The members count up from 0, so BusTypeSd is 12, BusTypeMmc is 13 and BusTypeNvme is 17.
        /// These integers are compared with the disk's BusType cast to int, so reordering or
        /// inserting members would change which drives count as solid-state.
        /// </summary>
        private enum STORAGE_BUS_TYPE
        {
            BusTypeUnknown = 0,
            BusTypeScsi,
            BusTypeAtapi,
            BusTypeAta,
            BusType1394,
            BusTypeSsa,
            BusTypeFibre,
            BusTypeUsb,
            BusTypeRAID,
            BusTypeiScsi,
            BusTypeSas,
            BusTypeSata,
            BusTypeSd,
            BusTypeMmc,
            BusTypeVirtual,
            BusTypeFileBackedVirtual,
            BusTypeSpaces,
            BusTypeNvme,
            BusTypeSCM,
            BusTypeUfs,
            BusTypeMax,
            BusTypeMaxReserved = 0x7F
        }

        /// <summary>
        /// GetStorageDeviceProperties fills this holder, and IsSolidStateDrive reads only its
        /// BusType.
        /// </summary>
        public class StorageDeviceProperties
        {
            public string VendorName { get; set; } = string.Empty;
            public string ProductId { get; set; } = string.Empty;
            public string SerialNumber { get; set; } = string.Empty;
            public string Revision { get; set; } = string.Empty;
            public int BusType { get; set; }
            public bool RemovableMedia { get; set; }
            public byte DeviceType { get; set; }
        }
    }
}
