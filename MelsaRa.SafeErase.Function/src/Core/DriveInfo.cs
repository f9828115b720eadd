namespace MelsaRa.SafeErase.Function.Core
{
    /// <summary>
    /// A physical drive as the Core drive layer (DiskManagement) reports it.
    /// </summary>
    public class DriveInfo
    {
        public uint DiskNumber { get; set; }

        /// <summary>
        /// \\.\PhysicalDriveN
        /// </summary>
        public string DevicePath { get; set; } = string.Empty;

        public long Size { get; set; }

        /// <summary>
        /// The raw STORAGE_BUS_TYPE number.
        /// </summary>
        public int BusType { get; set; }

        public string SerialNumber { get; set; } = string.Empty;

        public string Vendor { get; set; } = string.Empty;

        public string Revision { get; set; } = string.Empty;

        public bool IsSSD { get; set; }
    }
}
