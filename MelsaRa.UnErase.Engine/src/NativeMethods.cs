/*
 * Declares the Win32 and ntdll entry points used to enumerate volumes, query geometry and disk
 * placement, read raw sectors through a device handle and expand LZNT1-compressed NTFS data. The
 * constants and native structs these calls take are declared alongside them. The kernel32 imports
 * set SetLastError, so the error code can be read with Marshal.GetLastWin32Error right after a
 * failed call.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.UnErase.Engine
{
    internal static class NativeMethods
    {
        /// <summary>
        /// FindNextVolume fails with this code once the volume list runs out, which marks a normal
        /// end rather than an error.
        /// </summary>
        internal const int ERROR_NO_MORE_FILES = 18;
        /// <summary>
        /// GetVolumePathNamesForVolumeName fails with this code when the buffer is too small, and
        /// it reports the needed size in characters through lpcchReturnLength.
        /// </summary>
        internal const int ERROR_INSUFFICIENT_BUFFER = 122;

        internal const uint IOCTL_DISK_GET_DRIVE_GEOMETRY = 0x00070000;
        internal const uint IOCTL_DISK_GET_PARTITION_INFO = 0x00074004;
        internal const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x002D1080;
        internal const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;

        internal const uint GENERIC_READ = 0x80000000;
        internal const uint FILE_SHARE_READ = 0x00000001;
        internal const uint FILE_SHARE_WRITE = 0x00000002;
        internal const uint OPEN_EXISTING = 3;
        internal const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        /// <summary>
        /// Serves as a buffer length in characters for the name buffers; with CharSet.Unicode each
        /// char is one UTF-16 unit.
        /// </summary>
        internal const uint MAX_PATH = 260;

        internal const uint FILE_SUPPORTS_ENCRYPTION = 0x00020000;

        /// <summary>
        /// These are the move methods for SetFilePointerEx: from the start, from the current
        /// position, or from the end.
        /// </summary>
        internal const uint FILE_BEGIN = 0;
        internal const uint FILE_CURRENT = 1;
        internal const uint FILE_END = 2;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern SafeFindVolumeHandle FindFirstVolume(
            [Out] char[] lpszVolumeName,
            uint cchBufferLength);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool FindNextVolume(
            SafeFindVolumeHandle hFindVolume,
            [Out] char[] lpszVolumeName,
            uint cchBufferLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FindVolumeClose(
            IntPtr hFindVolume);

        /// <summary>
        /// Fills the buffer with null-terminated paths one after another, ending in an extra null.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool GetVolumePathNamesForVolumeName(
            string lpszVolumeName,
            [Out] char[] lpszVolumePathNames,
            uint cchBufferLength,
            out uint lpcchReturnLength);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool GetVolumeInformation(
            string lpRootPathName,
            [Out] char[] lpVolumeNameBuffer,
            uint nVolumeNameSize,
            out uint lpVolumeSerialNumber,
            out uint lpMaximumComponentLength,
            out uint lpFileSystemFlags,
            [Out] char[] lpFileSystemNameBuffer,
            uint nFileSystemNameSize);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool GetDiskFreeSpace(
            string lpRootPathName,
            out uint lpSectorsPerCluster,
            out uint lpBytesPerSector,
            out uint lpNumberOfFreeClusters,
            out uint lpTotalNumberOfClusters);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// The buffers are raw pointers, so the caller must supply memory of the size of the output
        /// struct, for example Marshal.SizeOf&lt;DISK_GEOMETRY&gt;().
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            uint nInBufferSize,
            IntPtr lpOutBuffer,
            uint nOutBufferSize,
            out uint lpBytesReturned,
            IntPtr lpOverlapped);

        /// <summary>
        /// On a volume handle, the offset and the byte count must both be multiples of the sector
        /// size, or the read fails.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadFile(
            SafeFileHandle hFile,
            byte[] lpBuffer,
            uint nNumberOfBytesToRead,
            out uint lpNumberOfBytesRead,
            IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetFilePointerEx(
            SafeFileHandle hFile,
            long liDistanceToMove,
            out long lpNewFilePointer,
            uint dwMoveMethod);

        internal const ushort COMPRESSION_FORMAT_LZNT1 = 0x0002;
        internal const ushort COMPRESSION_FORMAT_NONE = 0x0000;

        /// <summary>
        /// Returns an NTSTATUS in which 0 means success. Because SetLastError is not set, the
        /// return value is the only failure signal. FinalUncompressedSize can come out smaller than
        /// the buffer.
        /// </summary>
        [DllImport("ntdll.dll")]
        internal static extern int RtlDecompressBuffer(
            ushort CompressionFormat,
            [Out] byte[] UncompressedBuffer,
            uint UncompressedBufferSize,
            [In] byte[] CompressedBuffer,
            uint CompressedBufferSize,
            out uint FinalUncompressedSize);

        internal struct DISK_GEOMETRY
        {
            public long Cylinders;
            public uint MediaType;
            public uint TracksPerCylinder;
            public uint SectorsPerTrack;
            public uint BytesPerSector;
        }

        internal struct PARTITION_INFORMATION
        {
            public long StartingOffset;
            public long PartitionLength;
            public uint HiddenSectors;
            public uint PartitionNumber;
            public byte PartitionType;
            /// <summary>
            /// Win32 BOOLEAN is one byte, and without U1 a bool would marshal as four bytes and
            /// shift every field after it.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool BootIndicator;
            [MarshalAs(UnmanagedType.U1)]
            public bool RecognizedPartition;
            [MarshalAs(UnmanagedType.U1)]
            public bool RewritePartition;
        }

        internal struct STORAGE_DEVICE_NUMBER
        {
            public uint DeviceType;
            public uint DeviceNumber;
            public uint PartitionNumber;
        }

        internal struct DISK_EXTENT
        {
            /// <summary>
            /// Default sequential layout pads four bytes after DiskNumber so that StartingOffset
            /// sits on an 8-byte boundary, as in the native struct.
            /// </summary>
            public uint DiskNumber;
            public long StartingOffset;
            public long ExtentLength;
        }

        internal struct VOLUME_DISK_EXTENTS
        {
            /// <summary>
            /// The native struct ends in a variable-length extent array of which only the first
            /// element is declared. A volume spanning several disks therefore needs a larger
            /// buffer, with the later extents read beyond this struct.
            /// </summary>
            public uint NumberOfDiskExtents;
            public DISK_EXTENT FirstExtent;
        }
    }
}
