/*
 * Maps raw NTFS on-disk bytes onto managed types. The boot sector struct is packed byte-for-byte
 * so Parse can pin a sector buffer and marshal it in one step. The smaller structs split packed
 * integers into their parts with masks and shifts.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace MelsaRa.UnErase.Engine.FileSystems;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct NtfsBootSector
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public byte[] JmpBoot;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] OemName;

    public ushort BytesPerSector;
    public byte SectorsPerCluster;
    public ushort ReservedSectors;
    public byte NumberOfFATs;
    public ushort RootEntries;
    public ushort TotalSectors16;
    public byte Media;
    public ushort FATSectors;
    public ushort SecPerTrack;
    public ushort NumHeads;
    public uint HiddenSectors;
    public uint TotalSectors32;
    public uint Unused;

    // NTFS extended fields
    public ulong NumberSectors;
    public ulong MftStartLcn;
    public ulong MftMirrorStartLcn;
    public int ClustersPerMftRecord;
    public int ClustersPerIndexRecord;
    public ulong SerialNumber;
    public uint CheckSum;

    // Remaining execution code, ignored
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 428)]
    public byte[] Skip;

    public static NtfsBootSector? Parse(byte[] buffer)
    {
        // The fields plus the 428-byte tail total exactly 512 bytes, so shorter buffers are
        // rejected here and any extra bytes are ignored.
        if (buffer == null || buffer.Length < 512) return null;

        try
        {
            // Pinning stops the array from moving while its address is used, and the finally block
            // releases the pin even if marshaling throws.
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                IntPtr ptr = handle.AddrOfPinnedObject();
                return Marshal.PtrToStructure<NtfsBootSector>(ptr);
            }
            finally
            {
                handle.Free();
            }
        }
        catch
        {
            return null;
        }
    }

    public string GetOemName()
    {
        if (OemName == null) return string.Empty;
        // Trailing NUL and space padding is removed, so "NTFS    " becomes "NTFS".
        return Encoding.ASCII.GetString(OemName).TrimEnd('\0', ' ');
    }
}

[StructLayout(LayoutKind.Explicit, Pack = 1, Size = 8)]
internal struct MftFileReference
{
    [FieldOffset(0)] public ulong Value;

    /// <summary>
    /// The low 48 bits are the record number and the top 16 bits are the sequence number, so
    /// 0x0005000000000010 gives record 16 and sequence 5.
    /// </summary>
    public ulong RecordNumber => Value & 0x0000FFFFFFFFFFFF;
    public ushort SequenceNumber => (ushort)((Value >> 48) & 0xFFFF);
}

internal struct DataRunHeader
{
    public byte Value;
    /// <summary>
    /// The low nibble counts the length bytes and the high nibble counts the offset bytes, so 0x31
    /// gives 1 and 3.
    /// </summary>
    public int LengthBytes => Value & 0x0F;
    public int OffsetBytes => (Value >> 4) & 0x0F;
}
