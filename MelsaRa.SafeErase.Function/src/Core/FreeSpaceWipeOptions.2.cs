namespace MelsaRa.SafeErase.Function.Core
{
    /// <summary>
    /// Options for free space wiping operation.
    /// </summary>
    public class FreeSpaceWipeOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether to wipe free space clusters.
        /// </summary>
        public bool WipeFreeSpace { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether to wipe cluster tips on NTFS volumes.
        /// </summary>
        public bool WipeClusterTips { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating whether to wipe file system records.
        /// </summary>
        public bool WipeFileSystemRecords { get; set; } = false;
    }
}
