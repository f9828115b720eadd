using System;

namespace MelsaRa.SafeErase.Function.Analysis
{
    /// <summary>
    /// Represents the progress state for an analyzer run.
    /// </summary>
    public class AnalyzerProgress(int percentComplete, string currentTaskText, string currentCaption)
    {
        /// <summary>
        /// Gets or sets the completion percentage.
        /// </summary>
        public int PercentComplete { get; set; } = Math.Clamp(percentComplete, 0, 100);

        /// <summary>
        /// Gets or sets the current step or task text.
        /// </summary>
        public string CurrentTaskText { get; set; } = currentTaskText ?? string.Empty;

        /// <summary>
        /// Gets or sets an optional caption or subtitle for the current operation.
        /// </summary>
        public string CurrentCaption { get; set; } = currentCaption ?? string.Empty;
        /// <summary>
        /// Gets or sets the name of the current object being processed.
        /// </summary>
        public string? CurrentObjectName { get; set; }

        /// <summary>
        /// Gets or sets the GUID of the current object being processed.
        /// </summary>
        public Guid? CurrentObjectGuid { get; set; }
    }
}
