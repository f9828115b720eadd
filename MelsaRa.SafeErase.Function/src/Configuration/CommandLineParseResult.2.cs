using System;

namespace MelsaRa.SafeErase.Function.Configuration
{
    /// <summary>
    /// Represents the result of command line argument parsing.
    /// </summary>
    public class CommandLineParseResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandLineParseResult"/> class.
        /// </summary>
        public CommandLineParseResult() => Success = true;

        /// <summary>
        /// Gets or sets whether parsing was successful.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets whether recycler emptying is requested.
        /// </summary>
        public bool WipeRecycler { get; set; }

        /// <summary>
        /// Gets or sets whether file shredding is requested.
        /// </summary>
        public bool FileShredder { get; set; }

        /// <summary>
        /// Gets or sets whether silent mode is requested.
        /// </summary>
        public bool IsSilentMode { get; set; }

        /// <summary>
        /// Gets or sets whether analysis should be performed on start.
        /// </summary>
        public bool DoAnalyseOnStart { get; set; }

        /// <summary>
        /// Gets or sets whether compatibility mode is requested.
        /// </summary>
        public bool CompatMode { get; set; }

        /// <summary>
        /// Gets or sets the file/folder paths to process.
        /// </summary>
        public string[] FilePaths { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Gets or sets the error message if parsing failed.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the original command line for reference.
        /// </summary>
        public string? OriginalCommandLine { get; set; }
    }
}
