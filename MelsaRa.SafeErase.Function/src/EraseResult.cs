namespace MelsaRa.SafeErase.Function
{
    /// <summary>
    /// Represents a generic erase operation result for both agent and direct execution modes.
    /// </summary>
    public class EraseResult
    {
        /// <summary>
        /// Whether the operation completed successfully.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Error message if the operation failed.
        /// </summary>
        public string? ErrorMessage { get; set; }
    }
}
