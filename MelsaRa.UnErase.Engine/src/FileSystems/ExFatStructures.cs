using System;
using System.Runtime.InteropServices;

namespace MelsaRa.UnErase.Engine.FileSystems
{
    /// <summary>
    /// exFAT Boot Sector structure according to Microsoft exFAT specification
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 512)]
    internal struct ExFatBootSector
    {
        /// <summary>
        /// This range covers where a FAT BPB would sit, so it must be zero for the sector to count
        /// as exFAT.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] 
        public byte[] JumpBoot;                    // 0-2: Jump instruction (must be 0xEB 0x76 0x90)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] FileSystemName;              // 3-10: "EXFAT   " (must be exactly this string)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 53)]
        public byte[] MustBeZero;                  // 11-63: Must be zero (validation field)

        public ulong PartitionOffset;              // 64-71: Sector offset from start of media
        public ulong VolumeLength;                 // 72-79: Total sectors in partition
        public uint FatOffset;                     // 80-83: Sector offset of FAT
        public uint FatLength;                     // 84-87: Sectors per FAT
        /// <summary>
        /// Clusters are numbered from 2. Cluster N starts at sector ClusterHeapOffset + ((N - 2)
        /// &lt;&lt; SectorsPerClusterShift).
        /// </summary>
        public uint ClusterHeapOffset;             // 88-91: Sector offset of cluster heap
        public uint ClusterCount;                  // 92-95: Total clusters
        public uint FirstClusterOfRootDirectory;   // 96-99: Cluster number of root directory
        public uint VolumeSerialNumber;            // 100-103: Random serial number
        public ushort FileSystemRevision;          // 104-105: Major.minor version
        public ushort VolumeFlags;                 // 106-107: Volume state flags
        /// <summary>
        /// Cluster bytes = 1 &lt;&lt; (BytesPerSectorShift + SectorsPerClusterShift). For example,
        /// 9 + 3 gives 4096.
        /// </summary>
        public byte BytesPerSectorShift;           // 108: Power of 2 (9=512, 10=1024...)
        public byte SectorsPerClusterShift;        // 109: Power of 2 sectors per cluster
        public byte NumberOfFats;                  // 110: Always 1 for exFAT
        public byte DriveSelect;                   // 111: BIOS drive number
        public byte PercentInUse;                  // 112: Approximate used space
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public byte[] Reserved;                    // 113-119: Reserved
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 390)]
        public byte[] BootCode;                    // 120-509: Boot code
        /// <summary>
        /// Read as a little-endian ushort, the on-disk bytes 0x55 0xAA give the value 0xAA55.
        /// </summary>
        public ushort BootSignature;               // 510-511: Must be 0x55AA
    }

    /// <summary>
    /// exFAT Directory Entry Types
    /// </summary>
    internal static class ExFatDirectoryConstants
    {
        public const int DIRECTORY_ENTRY_SIZE = 32;
        /// <summary>
        /// Name entries needed = ceil(NameLength / 15). For example, a 20-character name needs 2.
        /// </summary>
        public const int FILENAME_ENTRY_CHARS = 15;  // UTF-16 characters per filename entry
        public const int MAX_FILENAME_LENGTH = 255;

        // Entry type byte values
        public const byte ENTRY_TYPE_END = 0x00;           // End of Directory
        /// <summary>
        /// Deletion clears bit 7 of the type byte, so a deleted set shows 0x05, 0x40 and 0x41
        /// instead of 0x85, 0xC0 and 0xC1.
        /// </summary>
        public const byte ENTRY_TYPE_FILE = 0x85;          // File Directory Entry
        public const byte ENTRY_TYPE_STREAM = 0xC0;        // Stream Extension Directory Entry
        public const byte ENTRY_TYPE_FILENAME = 0xC1;      // File Name Directory Entry
        public const byte ENTRY_TYPE_VOLUME_LABEL = 0x83;  // Volume Label Directory Entry
        public const byte ENTRY_TYPE_ALLOCATION_BITMAP = 0x81; // Allocation Bitmap
        public const byte ENTRY_TYPE_UPCASE_TABLE = 0x82;  // Upcase Table
        
        // Bit masks for entry type byte
        public const byte ENTRY_IN_USE_MASK = 0x80;        // Bit 7: 1=In Use, 0=Deleted
        /// <summary>
        /// Masking with this compares the type while ignoring whether the entry is in use.
        /// </summary>
        public const byte ENTRY_TYPE_MASK = 0x7F;          // Bits 0-6: Entry Type
    }

    /// <summary>
    /// exFAT File Directory Entry Type 0x85 (32 bytes)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 32)]
    internal struct ExFatFileDirectoryEntry
    {
        public byte EntryType;                    // 0x85
        /// <summary>
        /// The set spans 1 + SecondaryCount entries of 32 bytes. For example, a count of 2 gives 96
        /// bytes. SetChecksum covers the whole set except its own two bytes.
        /// </summary>
        public byte SecondaryCount;               // Number of secondary entries (1-18)
        public ushort SetChecksum;                // Checksum of all entries in set
        public ushort FileAttributes;             // File attributes bitmask
        public ushort Reserved1;                  // Reserved
        /// <summary>
        /// The date is packed DOS-style in the high 16 bits and the time in the low 16 bits with
        /// 2-second resolution. The 10ms increment adds up to 1.99 seconds.
        /// </summary>
        public uint CreateTimestamp;              // Creation timestamp
        public uint LastModifiedTimestamp;        // Last modified timestamp
        public uint LastAccessedTimestamp;        // Last accessed timestamp
        public byte Create10msIncrement;          // 10ms creation increment
        public byte LastModified10msIncrement;    // 10ms modified increment
        /// <summary>
        /// Bit 7 flags the offset as valid. The low 7 bits are a signed count of 15-minute steps.
        /// </summary>
        public byte CreateUtcOffset;              // UTC offset for creation
        public byte LastModifiedUtcOffset;        // UTC offset for modification
        public byte LastAccessedUtcOffset;        // UTC offset for access
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public byte[] Reserved2;                  // Reserved
    }

    /// <summary>
    /// exFAT File Attributes Bitmask
    /// </summary>
    [Flags]
    internal enum ExFatFileAttributes : ushort
    {
        ReadOnly = 0x0001,
        Hidden = 0x0002,
        System = 0x0004,
        Reserved1 = 0x0008,
        Directory = 0x0010,
        Archive = 0x0020,
    }

    /// <summary>
    /// exFAT Stream Extension Directory Entry Type 0xC0 (32 bytes)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 32)]
    internal struct ExFatStreamExtensionEntry
    {
        public byte EntryType;                    // 0xC0
        public byte GeneralSecondaryFlags;        // Stream flags
        public byte Reserved1;                    // Reserved
        public byte NameLength;                   // Length of file name in UTF-16 characters
        public ushort NameHash;                   // Hash of upcased name
        public ushort Reserved2;                  // Reserved
        /// <summary>
        /// Never more than DataLength. Bytes between the two read as zero.
        /// </summary>
        public ulong ValidDataLength;             // Valid data length in bytes
        public uint Reserved3;                    // Reserved
        /// <summary>
        /// With NoFatChain set, the data is contiguous for ceil(DataLength / cluster size)
        /// clusters. For example, 10000 bytes at 4096 take 3 clusters.
        /// </summary>
        public uint FirstCluster;                 // Starting cluster number
        public ulong DataLength;                  // Data length in bytes
    }

    /// <summary>
    /// exFAT Stream Extension flags
    /// </summary>
    [Flags]
    internal enum ExFatStreamFlags : byte
    {
        AllocationPossible = 0x01,    // Bit 0: Space allocation possible
        NoFatChain = 0x02,            // Bit 1: No FAT chain (contiguous)
    }

    /// <summary>
    /// exFAT File Name Directory Entry Type 0xC1 (32 bytes)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 32)]
    internal struct ExFatFileNameEntry
    {
        public byte EntryType;                    // 0xC1
        public byte GeneralSecondaryFlags;        // Name flags
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public byte[] FileName;                   // Up to 15 UTF-16 characters (30 bytes)
    }

    /// <summary>
    /// Raw directory entry for generic parsing
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 32)]
    internal struct ExFatDirectoryEntryRaw
    {
        /// <summary>
        /// The type byte decides which typed 32-byte struct the same bytes are reread as.
        /// </summary>
        public byte EntryType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        public byte[] Data;
    }
}
