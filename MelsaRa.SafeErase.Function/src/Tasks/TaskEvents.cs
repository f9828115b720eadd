using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Function.Tasks
{
    // Custom EventArgs for progress updates
    public class ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Progress value for the current operation, with processed bytes reported alongside.
        /// </summary>
        public int Progress { get; set; }
        public string CurrentOperation { get; set; }
        public long BytesProcessed { get; set; }
    }
    // Custom EventArgs for status changes
    public class StatusEventArgs : EventArgs
    {
        /// <summary>
        /// Status the task has moved to.
        /// </summary>
        public TaskStatus Status { get; set; }
    }
    // Custom EventArgs for log messages
    public class LogEventArgs : EventArgs
    {
        public LogLevel Level { get; set; }
        /// <summary>
        /// Defaults to empty so handlers never see a null message.
        /// </summary>
        public string Message { get; set; } = string.Empty;
    }
}
