using System;

namespace MelsaRa.SafeErase.Function.Agent.Models
{
    /// <summary>
    /// Progress update message sent from Agent Service to GUI during long-running operations.
    /// </summary>
    public class ProgressUpdate
    {
        /// <summary>
        /// Correlates this update with the original request.
        /// </summary>
        public string RequestId { get; set; } = string.Empty;

        /// <summary>
        /// Type of operation (Analysis, Erase).
        /// </summary>
        public string OperationType { get; set; } = string.Empty;

        /// <summary>
        /// Percentage of work completed (0-100).
        /// </summary>
        public double PercentComplete { get; set; }

        /// <summary>
        /// Current pass number (1-indexed).
        /// </summary>
        public int PassCurrent { get; set; }

        /// <summary>
        /// Total passes to perform.
        /// </summary>
        public int PassTotal { get; set; }

        /// <summary>
        /// Number of bytes processed so far.
        /// </summary>
        public long BytesProcessed { get; set; }

        /// <summary>
        /// Current file being processed.
        /// </summary>
        public string? CurrentFile { get; set; }

        /// <summary>
        /// Current item number. 0 for overall progress.
        /// </summary>
        public int CurrentItem { get; set; }

        /// <summary>
        /// Total items to process.
        /// </summary>
        public int TotalItems { get; set; }

        /// <summary>
        /// Is Error error
        /// </summary>
        public bool IsError { get; set; } = false;

        /// <summary>
        /// Win32 error indicator
        /// </summary>
        public int Win32Error { get; set; } = 0;

        /// <summary>
        /// Disk Id
        /// </summary>
        public int DiskId { get; set; } = 0;
        /// <summary>
        /// Unique Region Id 
        /// </summary>
        public int RegionId { get; set; } = 0;

        /// <summary>
        /// Process step 
        /// </summary>
        public int ProcessStep { get; set; } = 0;
        /// <summary>
        /// Free cluster amount 
        /// </summary>
        public long FreeClusterTotalBytesErase { get; set; } = 0;

        /// <summary>
        /// Free file system free space amount 
        /// </summary>
        public long FreeFSTotalBytesErase { get; set; } = 0;

    }
}
