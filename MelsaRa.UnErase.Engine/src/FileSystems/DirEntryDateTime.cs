namespace MelsaRa.UnErase.Engine.FileSystems
{
    /// <summary>
    /// FAT directory date: bits 15-9 years since 1980, bits 8-5 month, bits 4-0 day.
    /// </summary>
    internal readonly struct DirEntryDate(ushort value)
    {
        public int Year => 1980 + (value >> 9);
        public int Month => (value >> 5) & 0x0F;
        public int Day => value & 0x1F;
    }

    /// <summary>
    /// FAT directory time: bits 15-11 hours, bits 10-5 minutes, bits 4-0 seconds / 2.
    /// </summary>
    internal readonly struct DirEntryTime(ushort value)
    {
        public int Hours => value >> 11;
        public int Minutes => (value >> 5) & 0x3F;
        public int TwoSeconds => value & 0x1F;
    }
}
