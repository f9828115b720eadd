using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Analysis
{
    /// <summary>
    /// Contains details about analysis results.
    /// </summary>
    public class AnalyzerResult
    {
        /// <summary>
        /// Gets or sets the state of this analyzer result.
        /// </summary>
        public AnalyzerState State { get; set; } = AnalyzerState.NoAnalysisTakenPlace;

        /// <summary>
        /// Gets or sets a list of found Internet files.
        /// </summary>
        public List<AnalyzerFileResult> FoundInternetFiles { get; set; } = [];

        /// <summary>
        /// Gets or sets a list of found Windows and other application files.
        /// </summary>
        public List<AnalyzerFileResult> FoundWindowsFiles { get; set; } = [];

        /// <summary>
        /// Gets or sets a list of found recoverable files (only filled when free space is analyzed).
        /// </summary>
        public List<AnalyzerFileResult> FoundRecoverableFiles { get; set; } = [];

        /// <summary>
        /// Gets or sets all the regions which contain recoverable files, do not check whether all files could
        /// be deleted, whether the regions contain credentials or programs, etc. just whether it contains at
        /// least one file.
        /// </summary>
        public List<EraseTarget> RegionsWithRecoverableFiles { get; set; } = [];

        /// <summary>
        /// Gets or sets all the SSD regions without TRIM support that still contain recoverable files (only available
        /// when free space is analyzed).
        /// </summary>
        public List<EraseTarget> SsdRegionsWithoutTrimSupport { get; set; } = [];

        /// <summary>
        /// Gets or sets the identifiers of the tasks for which files were found.
        /// </summary>
        public List<Guid> TasksWithFoundFiles { get; set; } = [];

        /// <summary>
        /// Contains a count of files (probably JPEG), which don't have some of the mandatory end info and would need
        /// to get deleted with their whole content. (only available when free space is analyzed)
        /// </summary>
        public ulong FoundNotProperlyDeletedFilesCount { get; set; } = 0;

        /// <summary>
        /// Gets or sets the start time of this analysis.
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Gets or sets the end time of this analysis.
        /// </summary>
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// Gets or sets the additional information for an error (optional).
        /// </summary>
        public string? AdditionalErrorMessage { get; set; }

        /// <summary>
        /// Gets whether something was found during the analysis.
        /// </summary>
        public bool AtLeastOneItemFound => FoundInternetFiles.Count > 0 || FoundWindowsFiles.Count > 0 || FoundRecoverableFiles.Count > 0
            || FoundNotProperlyDeletedFilesCount != 0;

        /// <summary>
        /// Gets the string which should be displayed for this result.
        /// </summary>
        public string ResultDisplayString
        {
            get
            {
                // The aborted state is checked first, so an aborted run reports as aborted even if
                // items were already collected.
                if (State == AnalyzerState.AnalysisWasAborted)
                {
                    return Strings.AnalysisAborted;
                }
                else if (AtLeastOneItemFound)
                {
                    // Each count is widened to UInt64 before adding, so the sum of three int
                    // counts cannot overflow. For example, 2,000,000,000 internet files plus
                    // 2,000,000,000 Windows files give 4,000,000,000 instead of wrapping negative.
                    // FoundNotProperlyDeletedFilesCount is not added here.
                    var count = (UInt64)FoundInternetFiles.Count + (UInt64)FoundWindowsFiles.Count + (UInt64)FoundRecoverableFiles.Count;
                    string countFormat = Strings.AnalysisFoundProblems;
                    // The "#,##0" format uses the current culture's group separator, so 1234567
                    // becomes "1,234,567" under an English culture.
                    return string.Format(countFormat, count.ToString("#,##0"));
                }
                else if (State == AnalyzerState.NoAnalysisTakenPlace)
                {
                    // This branch is reached only when nothing was found, so a result that still
                    // holds items shows the found count even in this state.
                    return Strings.NoAnalysisHasTakenPlace;
                }
                else
                {
                    return Strings.AnalysisFoundNoProblems;
                }
            }
        }

        /// <summary>
        /// Adds the specified region to the list of regions which contain recoverable files, if not already added.
        /// </summary>
        /// <param name="region">The region to add.</param>
        public void AddRegionWithRecoverableFiles(EraseTarget region)
        {
            // A null region is ignored quietly instead of being added to or failing the list.
            if (region == null)
            {
                return;
            }

            // Duplicates are detected through the targets' own Equals, so two partition targets
            // with the same disk and start cluster are stored only once. The check is a linear
            // scan, so each add costs time in proportion to the list length.
            if (!RegionsWithRecoverableFiles.Any(r => r.Equals(region)))
            {
                RegionsWithRecoverableFiles.Add(region);
            }
        }

        /// <summary>
        /// Adds a recoverable file result to the list.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <param name="foundOnRegion">The region where the file was found.</param>
        /// <param name="fileSize">The file size (optional).</param>
        /// <param name="lastModified">When the file was last modified (optional).</param>
        public void AddRecoverableFile(string fileName, EraseTarget? foundOnRegion = null, long fileSize = 0, DateTime? lastModified = null)
        {
            // Null or empty names are dropped without an entry, so every stored recoverable file
            // has a non-empty name.
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            // Unlike AddRegionWithRecoverableFiles, this does not check for duplicates, and it
            // does not register foundOnRegion in RegionsWithRecoverableFiles. Callers must add the
            // region themselves.
            FoundRecoverableFiles.Add(new AnalyzerFileResult(fileName, foundOnRegion)
            {
                FileSize = fileSize,
                LastModified = lastModified
            });
        }
    }
}
