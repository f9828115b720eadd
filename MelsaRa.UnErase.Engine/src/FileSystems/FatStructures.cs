/*
 * Describes the FAT12/16/32 on-disk layouts that raw sectors are marshalled into. The 32-byte
 * directory entry also serves as a long-file-name entry over the same bytes. The 512-byte boot
 * sector carries two overlapping BPB tails, and attribute and FAT32 mirroring flags come with
 * them. A reader decodes the common BPB first, then chooses the FAT12/16 or FAT32 tail and the
 * short or long-name view of each entry.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.UnErase.Engine.FileSystems
{
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 32)]
    internal struct DirEntry
    {
        /// <summary>
        /// The short name is 8 name bytes plus 3 extension bytes, space-padded, with no dot stored.
        /// In the FAT format a first byte of 0xE5 marks a deleted entry.
        /// </summary>
        [FieldOffset(0)]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        public byte[] Name;

        [FieldOffset(11)]
        public byte Attribute;

        [FieldOffset(12)]
        public byte NTRsvd;

        [FieldOffset(13)]
        public byte CrtTimeTenth;

        [FieldOffset(14)]
        public ushort CrtTime;

        [FieldOffset(16)]
        public ushort CrtDate;

        [FieldOffset(18)]
        public ushort AccDate;

        /// <summary>
        /// These are the high 16 bits of the start cluster, and the full number is (FirstClusterHI
        /// &lt;&lt; 16) | FirstClusterLO. HI=0x0001 with LO=0x0002 gives cluster 0x00010002, while
        /// FAT12/16 entries use only the low word.
        /// </summary>
        [FieldOffset(20)]
        public ushort FirstClusterHI;

        [FieldOffset(22)]
        public ushort WriteTime;

        [FieldOffset(24)]
        public ushort WriteDate;

        [FieldOffset(26)]
        public ushort FirstClusterLO;

        [FieldOffset(28)]
        public uint FileSize;

        // LFN Specific Fields (Overlapping offsets). The runtime refuses an array field that
        // overlaps another field or sits off pointer alignment, so the ones that would are read
        // from the short-name fields holding the same bytes.
        public readonly byte Ord => Name[0];

        /// <summary>
        /// Name[1..11] yields bytes 1 to 10, which are the first five UTF-16 characters of a
        /// long-name piece.
        /// </summary>
        public readonly byte[] Name1_5 => Name[1..11];

        [FieldOffset(12)]
        public byte Type;

        /// <summary>
        /// Holds the checksum of the 11-byte short name that this long-name entry belongs to,
        /// stored in the same byte as CrtTimeTenth.
        /// </summary>
        [FieldOffset(13)]
        public byte ChkSum;

        /// <summary>
        /// Rebuilds bytes 14 to 25, six UTF-16 characters, from the six ushort fields. BitConverter
        /// uses host byte order, which matches the little-endian disk order only on little-endian
        /// machines.
        /// </summary>
        public readonly byte[] Name6_11 =>
            [.. BitConverter.GetBytes(CrtTime), .. BitConverter.GetBytes(CrtDate), .. BitConverter.GetBytes(AccDate),
             .. BitConverter.GetBytes(FirstClusterHI), .. BitConverter.GetBytes(WriteTime), .. BitConverter.GetBytes(WriteDate)];

        /// <summary>
        /// Overlaps FirstClusterLO, and the FAT format requires 0 here in a long-name entry.
        /// </summary>
        [FieldOffset(26)]
        public ushort FirstClusterLO_LFN;

        /// <summary>
        /// The four FileSize bytes (28 to 31) hold the last two characters, so one entry carries 5
        /// + 6 + 2 = 13 characters.
        /// </summary>
        public readonly byte[] Name12_13 => BitConverter.GetBytes(FileSize);
    }

    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 512)]
    internal unsafe struct FatBootSector
    {
        // Fixed buffers: the runtime refuses array fields at unaligned or shared offsets.
        [FieldOffset(0)]
        public fixed byte JmpBoot[3];

        [FieldOffset(3)]
        public fixed byte OEMName[8];

        // BPB (BIOS Parameter Block)
        [FieldOffset(11)]
        public ushort BytesPerSector;

        [FieldOffset(13)]
        public byte SectorsPerCluster;

        [FieldOffset(14)]
        public ushort ReservedSectors;

        [FieldOffset(16)]
        public byte NumberOfFATs;

        /// <summary>
        /// Each root entry takes 32 bytes, so 512 entries fill 16384 bytes, which is 32 sectors of
        /// 512 bytes ahead of the data area.
        /// </summary>
        [FieldOffset(17)]
        public ushort RootEntries; // 0 for FAT32

        /// <summary>
        /// When this is 0, the sector count is in TotalSectors32 instead.
        /// </summary>
        [FieldOffset(19)]
        public ushort TotalSectors16; // 0 for FAT32

        [FieldOffset(21)]
        public byte Media;

        [FieldOffset(22)]
        public ushort FATSectors; // FAT12/16 only (0 for FAT32)

        [FieldOffset(24)]
        public ushort SecPerTrack;

        [FieldOffset(26)]
        public ushort NumHeads;

        [FieldOffset(28)]
        public uint HiddenSectors;

        [FieldOffset(32)]
        public uint TotalSectors32; // FAT32 uses this

        // FAT12/16 BPB
        [FieldOffset(36)]
        public byte DrvNum16;

        [FieldOffset(37)]
        public byte Reserved1_16;

        [FieldOffset(38)]
        public byte BootSig16;

        [FieldOffset(39)]
        public uint VolID16;

        [FieldOffset(43)]
        public fixed byte VolLab16[11];

        [FieldOffset(54)]
        public fixed byte FSType16[8];

        // FAT32 BPB Ext
        [FieldOffset(36)]
        public uint FatSectors32;

        /// <summary>
        /// ExtFlags through FSType32 reuse the bytes that FAT12/16 volumes spend on DrvNum16
        /// through FSType16, so only one set is meaningful for a given volume.
        /// </summary>
        [FieldOffset(40)]
        public ushort ExtFlags;

        [FieldOffset(42)]
        public ushort FSVer;

        /// <summary>
        /// The FAT32 root directory starts at this cluster in the data area, as any other directory
        /// does, rather than in a fixed region.
        /// </summary>
        [FieldOffset(44)]
        public uint RootCluster;

        [FieldOffset(48)]
        public ushort FSInfoSector;

        [FieldOffset(50)]
        public ushort BkBootSector;

        [FieldOffset(52)]
        public fixed byte Reserved32[12];

        [FieldOffset(64)]
        public byte DrvNum32;

        [FieldOffset(65)]
        public byte Reserved1_32;

        [FieldOffset(66)]
        public byte BootSig32;

        [FieldOffset(67)]
        public uint VolID32;

        [FieldOffset(71)]
        public fixed byte VolLab32[11];

        [FieldOffset(82)]
        public fixed byte FSType32[8];

        /// <summary>
        /// Offsets 510 and 511 must read 0x55 and then 0xAA, which read as a little-endian ushort
        /// gives 0xAA55.
        /// </summary>
        [FieldOffset(510)]
        public byte Signature55; // 0x55

        [FieldOffset(511)]
        public byte SignatureAA; // 0xAA
    }

    [Flags]
    internal enum FatAttribute : byte
    {
        ReadOnly = 0x01,
        Hidden = 0x02,
        System = 0x04,
        VolumeID = 0x08,
        Directory = 0x10,
        Archive = 0x20,
        /// <summary>
        /// An entry is a long-name piece when (Attribute &amp; LongNameMask) == LongName. For
        /// example 0x0F &amp; 0x3F = 0x0F passes, while a plain Directory entry gives 0x10 and
        /// fails.
        /// </summary>
        LongName = ReadOnly | Hidden | System | VolumeID,
        LongNameMask = ReadOnly | Hidden | System | VolumeID | Directory | Archive
    }

    internal static class Fat32Flags
    {
        /// <summary>
        /// This is bit 7 of ExtFlags. When it is set, only the FAT chosen by the low four bits
        /// (ACTIVE_FAT_MASK) is active; when it is clear, all FATs are mirrored.
        /// </summary>
        public const ushort FAT_MIRRORING = 0x80;
        public const ushort ACTIVE_FAT_MASK = 0x0F;
    }
}
