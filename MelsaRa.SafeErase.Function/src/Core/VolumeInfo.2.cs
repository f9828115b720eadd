namespace MelsaRa.SafeErase.Function.Core
{
    /// <summary>
    /// Information about a volume (logical disk).
    /// </summary>
    public class VolumeInfo
    {
        /// <summary>
        /// Gets or sets the volume path.
        /// </summary>
        public string VolumePath { get; set; }

        /// <summary>
        /// Gets or sets the volume serial number.
        /// </summary>
        public string VolumeSerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the total size in bytes.
        /// </summary>
        public long TotalBytes { get; set; }

        /// <summary>
        /// Gets or sets the free bytes.
        /// </summary>
        public long FreeBytes { get; set; }

        /// <summary>
        /// Gets or sets the file system type.
        /// </summary>
        public string FileSystemType { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the bytes per sector.
        /// </summary>
        public uint BytesPerSector { get; set; }

        /// <summary>
        /// Gets or sets the sectors per cluster.
        /// </summary>
        public uint SectorsPerCluster { get; set; }

        /// <summary>
        /// Gets or sets the total number of clusters.
        /// </summary>
        public uint TotalClusters { get; set; }

        /// <summary>
        /// Gets or sets the number of free clusters.
        /// </summary>
        public uint FreeClusters { get; set; }

        /// <summary>
        /// Gets or sets the volume label.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Gets or sets the starting offset of the volume in bytes.
        /// </summary>
        public long StartingOffset { get; set; }

        /// <summary>
        /// Returns a string representation of this instance.
        /// </summary>
        public override string ToString()
        {
            // N0 groups digits by the current culture, such as 1,024 in English.
            return $"{VolumePath} ({FileSystemType}) - {FreeBytes:N0} bytes free of {TotalBytes:N0}";
        }
    }
}
