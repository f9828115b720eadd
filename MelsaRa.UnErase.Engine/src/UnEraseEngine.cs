using System.Runtime.InteropServices;
using System.Text;
using MelsaRa.UnErase.Engine.FileSystems;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.UnErase.Engine
{
    /// <summary>
    /// Finds the partitions UnErase can read and opens one for scanning.
    /// </summary>
    public static class UnEraseEngine
    {
        private const uint FILE_DEVICE_DISK = 7;
        private const uint RemovableMedia = 11;

        /// <summary>
        /// Every volume holding NTFS or FAT, and every locked BitLocker volume (callers skip those).
        /// DeviceName is the volume path without the trailing backslash, so reads start at the
        /// volume's first sector (Offset 0). Windows only.
        /// </summary>
        public static List<PartitionData> QueryPartitions()
        {
            var partitions = new List<PartitionData>();
            char[] volumeName = new char[NativeMethods.MAX_PATH];

            using SafeFindVolumeHandle find = NativeMethods.FindFirstVolume(volumeName, (uint)volumeName.Length);
            if (find.IsInvalid)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

            do
            {
                PartitionData? partition = QueryPartition(new string(volumeName, 0, Array.IndexOf(volumeName, '\0')));
                if (partition != null)
                    partitions.Add(partition);
            }
            while (NativeMethods.FindNextVolume(find, volumeName, (uint)volumeName.Length));

            return partitions;
        }

        private static PartitionData? QueryPartition(string volume)
        {
            var partition = new PartitionData { DeviceName = volume.TrimEnd('\\') };

            // The paths come as null-terminated strings; the first drive root gives the letter.
            char[] paths = new char[NativeMethods.MAX_PATH];
            if (!NativeMethods.GetVolumePathNamesForVolumeName(volume, paths, (uint)paths.Length, out uint needed) &&
                Marshal.GetLastWin32Error() == NativeMethods.ERROR_INSUFFICIENT_BUFFER)
            {
                paths = new char[needed];
                NativeMethods.GetVolumePathNamesForVolumeName(volume, paths, needed, out _);
            }
            foreach (string path in new string(paths).Split('\0', StringSplitOptions.RemoveEmptyEntries))
            {
                if (path.Length == 3 && path[1] == ':')
                {
                    partition.DriveLetter = char.ToUpperInvariant(path[0]);
                    break;
                }
            }

            char[] label = new char[NativeMethods.MAX_PATH + 1];
            char[] fileSystem = new char[NativeMethods.MAX_PATH + 1];
            if (NativeMethods.GetVolumeInformation(volume, label, (uint)label.Length, out _, out _, out _, fileSystem, (uint)fileSystem.Length))
            {
                partition.VolumeName = new string(label).TrimEnd('\0');
                partition.FileSystemString = new string(fileSystem).TrimEnd('\0');
            }

            if (NativeMethods.GetDiskFreeSpace(volume, out uint sectorsPerCluster, out uint bytesPerSector, out _, out uint totalClusters))
            {
                partition.SectorsPerCluster = sectorsPerCluster;
                partition.BytesPerSector = bytesPerSector;
                partition.TotalClusters = totalClusters;
            }

            using (SafeFileHandle device = NativeMethods.CreateFile(partition.DeviceName, NativeMethods.GENERIC_READ,
                NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE, IntPtr.Zero,
                NativeMethods.OPEN_EXISTING, NativeMethods.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero))
            {
                if (device.IsInvalid)
                    return null;

                if (DeviceIoControl(device, NativeMethods.IOCTL_DISK_GET_DRIVE_GEOMETRY, out NativeMethods.DISK_GEOMETRY geometry))
                {
                    partition.IsRemovable = geometry.MediaType == RemovableMedia;
                    if (partition.BytesPerSector == 0)
                        partition.BytesPerSector = geometry.BytesPerSector;
                }
                if (partition.BytesPerSector == 0)
                    return null;

                if (DeviceIoControl(device, NativeMethods.IOCTL_DISK_GET_PARTITION_INFO, out NativeMethods.PARTITION_INFORMATION info))
                    partition.TotalSectors = (ulong)info.PartitionLength / partition.BytesPerSector;

                if (DeviceIoControl(device, NativeMethods.IOCTL_STORAGE_GET_DEVICE_NUMBER, out NativeMethods.STORAGE_DEVICE_NUMBER number))
                {
                    partition.IsDisk = number.DeviceType == FILE_DEVICE_DISK;
                    partition.DiskNumber = number.DeviceNumber;
                    partition.DiskSignature = ReadDiskSignature(number.DeviceNumber);
                }

                // A locked BitLocker volume has no readable file system; its boot sector carries
                // the "-FVE-FS-" OEM name instead.
                if (partition.FileSystemString.Length == 0)
                {
                    byte[]? bootSector = ReadFirstSector(device, partition.BytesPerSector);
                    if (bootSector != null && Encoding.ASCII.GetString(bootSector, 3, 8) == "-FVE-FS-")
                    {
                        partition.IsBitLockerEncrypted = true;
                        partition.IsBitLockerUnlocked = false;
                        return partition;
                    }
                }
            }

            bool readable = partition.FileSystemString.Equals("NTFS", StringComparison.OrdinalIgnoreCase) || IsFat(partition.FileSystemString);
            return readable ? partition : null;
        }

        /// <summary>
        /// The parser for the partition's file system, or null when there is none or the partition
        /// cannot be read. Whether the boot sector really holds that file system is checked by Scan.
        /// </summary>
        public static IPartition? OpenPartition(PartitionData partitionData)
        {
            PartitionBase? partition = CreatePartition(partitionData);
            if (partition != null && partition.TestReadBootSector() == null)
            {
                partition.Dispose();
                return null;
            }
            return partition;
        }

        private static PartitionBase? CreatePartition(PartitionData partitionData)
        {
            if (partitionData.FileSystemString.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
                return new NtfsPartition(partitionData);
            if (IsFat(partitionData.FileSystemString))
                return new FatPartition(partitionData);
            return null;
        }

        private static bool IsFat(string fileSystem) =>
            fileSystem.Equals("FAT", StringComparison.OrdinalIgnoreCase) || fileSystem.Equals("FAT32", StringComparison.OrdinalIgnoreCase);

        private static bool DeviceIoControl<T>(SafeFileHandle device, uint controlCode, out T result) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                bool ok = NativeMethods.DeviceIoControl(device, controlCode, IntPtr.Zero, 0, buffer, (uint)size, out _, IntPtr.Zero);
                result = ok ? Marshal.PtrToStructure<T>(buffer) : default;
                return ok;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static byte[]? ReadFirstSector(SafeFileHandle device, uint bytesPerSector)
        {
            byte[] sector = new byte[Math.Max(bytesPerSector, 512u)];
            if (!NativeMethods.SetFilePointerEx(device, 0, out _, NativeMethods.FILE_BEGIN) ||
                !NativeMethods.ReadFile(device, sector, (uint)sector.Length, out uint read, IntPtr.Zero) || read < 512)
                return null;
            return sector;
        }

        /// <summary>
        /// The MBR disk signature at byte 440 of the disk's first sector; 0 when it cannot be read.
        /// </summary>
        private static uint ReadDiskSignature(uint diskNumber)
        {
            using SafeFileHandle disk = NativeMethods.CreateFile($@"\\.\PhysicalDrive{diskNumber}", NativeMethods.GENERIC_READ,
                NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE, IntPtr.Zero,
                NativeMethods.OPEN_EXISTING, NativeMethods.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
            if (disk.IsInvalid)
                return 0;
            byte[]? sector = ReadFirstSector(disk, 512);
            return sector != null ? BitConverter.ToUInt32(sector, 440) : 0;
        }
    }
}
