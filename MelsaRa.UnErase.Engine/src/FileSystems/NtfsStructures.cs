/*
 * Maps the fixed headers of an NTFS MFT record and of the attribute bodies parsed from it. The
 * record header leads to the first attribute. Resident or non-resident info follows each
 * AttributeHeader, and the standard-information and file-name bodies are read from resident
 * values.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.UnErase.Engine.FileSystems
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct MftRecordHeader
    {
        public const uint MAGIC_FILE = 0x454C4946; // "FILE"
        /// <summary>
        /// A record whose Flags lack FLAG_IN_USE is free, which is how the record of a deleted file
        /// is recognised.
        /// </summary>
        public const ushort FLAG_IN_USE = 0x0001;
        public const ushort FLAG_DIRECTORY = 0x0002;

        public uint Magic;
        /// <summary>
        /// These give the offset and word count of the update sequence array. The last two bytes of
        /// each sector hold the sequence number, and the real bytes must be restored from the array
        /// before the record is parsed.
        /// </summary>
        public ushort OffsetUpdateSequence;
        public ushort UpdateSequenceSizeInWords;
        public ulong LogSequenceNumber;
        public ushort Sequence;
        public ushort HardLinkCount;
        public ushort OffsetFirstAttribute;
        public ushort Flags;
        public uint RecordSize;
        public uint AllocatedRecordSize;
        public MftFileReference BaseRecord;
        public ushort NextAttributeId;
        public ushort AlignXP;
        public uint RecordNumberXP;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct StandardInformationAttribute
    {
        public const uint FLAG_READONLY = 0x0001;
        public const uint FLAG_HIDDEN = 0x0002;
        public const uint FLAG_SYSTEM = 0x0004;
        public const uint FLAG_ARCHIVE = 0x0020;
        public const uint FLAG_TEMP = 0x0100;
        public const uint FLAG_SPARSE = 0x0200;
        public const uint FLAG_COMPRESSED = 0x0800;

        /// <summary>
        /// The times are Windows FILETIME values, counted in 100-nanosecond ticks.
        /// </summary>
        public ulong CreationTime;
        public ulong ModifiedTime;
        public ulong MftTime;
        public ulong ReadTime;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct FileNameAttribute
    {
        public MftFileReference ParentDirectory;
        public ulong CreationTime;
        public ulong ModifiedTime;
        public ulong MftTime;
        public ulong ReadTime;
        public ulong AllocatedSize;
        public ulong RealSize;
        public uint Flags;
        public uint EAReparse;
        public byte FileNameLength;
        public byte NameSpace;
        // User data follows: Name (FileNameLength * 2 bytes)
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct NonResidentAttributeInfo
    {
        public ulong StartVcn;
        public ulong LastVcn;
        /// <summary>
        /// Gives the offset of the run list from the start of the attribute header. Runs are stored
        /// as variable-length pairs of cluster count and cluster offset.
        /// </summary>
        public ushort OffsetDataRuns;
        /// <summary>
        /// Holds the log2 of clusters per compression unit, so 4 means 16 clusters, and 0 for
        /// uncompressed data.
        /// </summary>
        public ushort CompressionUnitSize;
        public uint Padding;
        public ulong AllocatedAttributeSize;
        public ulong AttributeSize;
        public ulong InitializedStreamSize;
        public ulong CompressedSize;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct ResidentAttributeInfo
    {
        public uint AttributeLength;
        public ushort OffsetAttribute;
        public byte Indexed;
        public byte Padding;
    }
}
