namespace MelsaRa.UnErase.Engine
{
    /// <summary>
    /// Describes one partition as UnEraseEngine.QueryPartitions finds it. DeviceName is what
    /// PartitionBase opens; Offset is the byte position of the file system on that device.
    /// </summary>
    public class PartitionData
    {
        public ulong TotalClusters { get; set; }
        public ulong TotalSectors { get; set; }
        public uint SectorsPerCluster { get; set; }
        public uint BytesPerSector { get; set; }
        public string DeviceName { get; set; } = string.Empty;
        public string VolumeName { get; set; } = string.Empty;
        public string FileSystemString { get; set; } = string.Empty;
        public char? DriveLetter { get; set; }
        public bool IsRemovable { get; set; }
        public bool IsDisk { get; set; }
        public uint DiskSignature { get; set; }
        public uint DiskNumber { get; set; }
        public ulong Offset { get; set; }
        public bool IsBitLockerEncrypted { get; set; }
        public bool IsBitLockerUnlocked { get; set; }
    }
}
