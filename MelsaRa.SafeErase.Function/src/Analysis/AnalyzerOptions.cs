using System.Diagnostics.CodeAnalysis;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

namespace MelsaRa.SafeErase.Function.Analysis
{
    /// <summary>
    /// Options which specify what we should analyze.
    /// </summary>
    public class AnalyzerOptions
    {
        /// <summary>
        /// Gets whether the analyzer should analyze Internet files, and return any found files as an
        /// <see cref="AnalyzerResult.FoundInternetFiles"/>.
        /// </summary>
        public bool AnalyzeInternetFiles { get; set; }

        /// <summary>
        /// Gets whether the analyzer should analyze Windows and app files, and return any found files as an
        /// <see cref="AnalyzerResult.FoundWindowsFiles"/>.
        /// </summary>
        public bool AnalyzeWindowsAndAppFiles { get; set; }

        /// <summary>
        /// Gets whether the analyzer should analyze free space for recoverable files, and return any found files as an
        /// <see cref="AnalyzerResult.FoundRecoverableFiles"/>.
        /// </summary>
        public bool AnalyzeFreeSpaceForRecoverableFiles { get; set; }

        /// <summary>
        /// Gets or sets whether the analysis report should be automatically saved after analysis completes.
        /// </summary>
        public bool AutoSaveReport { get; set; } = true;

        /// <summary>
        /// Gets or sets whether to include Chrome browser data in analysis.
        /// </summary>
        public bool IncludeChrome { get; set; } = true;

        /// <summary>
        /// Gets or sets whether to include Firefox browser data in analysis.
        /// </summary>
        public bool IncludeFirefox { get; set; } = true;

        /// <summary>
        /// Gets or sets whether to include Edge browser data in analysis.
        /// </summary>
        public bool IncludeEdge { get; set; } = true;

        /// <summary>
        /// Gets or sets the folder path to save the report.
        /// </summary>
        public string? SaveReportFolder { get; set; }

        /// <summary>
        /// Gets whether the given options are valid.
        /// </summary>
        /// <returns><c>true</c> if the options are valid; otherwise <c>false</c>.</returns>
        public bool IsValid()
        {
            // At least one analysis kind must be selected. The report and browser switches do not
            // count toward validity, so options with only IncludeChrome set are still invalid.
            if (!AnalyzeInternetFiles && !AnalyzeWindowsAndAppFiles)
            {
                // With neither file analysis chosen, validity depends only on the free-space scan,
                // so all three flags false returns false.
                return AnalyzeFreeSpaceForRecoverableFiles;
            }
            // Any one of the internet or Windows/app analyses is enough, whatever the free-space
            // flag says.
            return true;
        }
    }
}
