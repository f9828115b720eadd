/*
 * Maps the 16-byte header at the start of every NTFS attribute record in an MFT record. Type names
 * the attribute, Length is the byte distance to the next header, and NonResident picks the layout
 * data that follows. A walk over the attributes ends at TYPE_END.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.UnErase.Engine.FileSystems
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct AttributeHeader
    {
        public const uint TYPE_STANDARD_INFORMATION = 0x10;
        public const uint TYPE_ATTRIBUTE_LIST = 0x20;
        public const uint TYPE_FILE_NAME = 0x30;
        public const uint TYPE_OBJECT_ID = 0x40;
        public const uint TYPE_SECURITY_DESCRIPTOR = 0x50;
        public const uint TYPE_VOLUME_NAME = 0x60;
        public const uint TYPE_VOLUME_INFORMATION = 0x70;
        public const uint TYPE_DATA = 0x80;
        public const uint TYPE_INDEX_ROOT = 0x90;
        public const uint TYPE_INDEX_ALLOCATION = 0xA0;
        public const uint TYPE_BITMAP = 0xB0;
        public const uint TYPE_REPARSE_POINT = 0xC0;
        public const uint TYPE_END = 0xFFFFFFFF;

        public const ushort FLAG_COMPRESSED = 0x0001;
        public const ushort FLAG_ENCRYPTED = 0x4000;
        public const ushort FLAG_SPARSE = 0x8000;

        public uint Type;
        public uint Length;
        public byte NonResident;
        public byte NameLength;
        /// <summary>
        /// This is the byte offset of the UTF-16 name from the start of this header. NameLength
        /// counts characters, so a 4-character name spans 8 bytes.
        /// </summary>
        public ushort OffsetName;
        public ushort Flags;
        public ushort AttributeId;
    }
}
