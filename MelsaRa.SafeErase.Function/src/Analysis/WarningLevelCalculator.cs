using System;
using System.IO;
using System.Xml.Serialization;
using MelsaRa.SafeErase.Function.Reporting.Xml;

namespace MelsaRa.SafeErase.Function.Analysis
{
    /// <summary>
    /// Provides methods to calculate the warning level based on analysis results.
    /// </summary>
    public class WarningLevelCalculator
    {
        #region fields

        private readonly AnalyserStatusLimits _statusLimits;

        #endregion fields

        /// <summary>
        /// Initializes a new instance of the <see cref="WarningLevelCalculator"/> class.
        /// </summary>
        /// <param name="statusLimits">The status limits to use for calculation.</param>
        public WarningLevelCalculator(AnalyserStatusLimits statusLimits = null)
        {
            // A null argument is replaced by the defaults, but LoadDefaultStatusLimits can itself
            // yield null (a fallback file that fails to parse), in which case every
            // CalculateWarningLevel call returns null.
            _statusLimits = statusLimits ?? LoadDefaultStatusLimits();
        }

        /// <summary>
        /// Loads the default status limits from the embedded XML.
        /// </summary>
        /// <returns>The default <see cref="AnalyserStatusLimits"/>.</returns>
        public static AnalyserStatusLimits LoadDefaultStatusLimits()
        {
            // Any failure while reading or deserializing the embedded resource falls back to the
            // hardcoded limits.
            try
            {
                var assembly = typeof(WarningLevelCalculator).Assembly;
                var resourceName = "MelsaRa.SafeErase.Function.Reporting.Xml.AnalyserStatusLimits.xml";

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    // GetManifestResourceStream returns null when the name does not match an
                    // embedded resource exactly, including the namespace prefix.
                    if (stream == null)
                    {
                        // Try loading from file system as fallback
                        var fallbackPath = Path.Combine(
                            AppDomain.CurrentDomain.BaseDirectory,
                            "Reporting", "Xml", "AnalyserStatusLimits.xml");

                        if (File.Exists(fallbackPath))
                        {
                            // A file that exists but cannot be parsed gives null here rather than
                            // the hardcoded defaults.
                            return LoadFromFile(fallbackPath);
                        }

                        // Return default hardcoded values if XML not found
                        return CreateDefaultStatusLimits();
                    }

                    var serializer = new XmlSerializer(typeof(AnalyserStatusLimits));
                    // The "as" cast gives null if the XML root deserializes to another type.
                    return serializer.Deserialize(stream) as AnalyserStatusLimits;
                }
            }
            catch (Exception)
            {
                // Return default values on any error
                return CreateDefaultStatusLimits();
            }
        }

        /// <summary>
        /// Loads status limits from a file.
        /// </summary>
        /// <param name="filePath">The path to the XML file.</param>
        /// <returns>The loaded <see cref="AnalyserStatusLimits"/>.</returns>
        public static AnalyserStatusLimits LoadFromFile(string filePath)
        {
            try
            {
                // Returns null, not defaults, for a missing or unreadable file; the caller decides
                // on the fallback.
                if (!File.Exists(filePath))
                    return null;

                using (var stream = File.OpenRead(filePath))
                {
                    var serializer = new XmlSerializer(typeof(AnalyserStatusLimits));
                    return serializer.Deserialize(stream) as AnalyserStatusLimits;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates default status limits with standard thresholds.
        /// </summary>
        private static AnalyserStatusLimits CreateDefaultStatusLimits()
        {
            return new AnalyserStatusLimits
            {
                WarningLevelZero = new AnalyserStatusLimit
                {
                    FoundInternetFilesThreshold = 0,
                    FoundWindowsFilesThreshold = 0,
                    FoundNotProperlyDeletedFilesThreshold = 0,
                    TimeThreshold = 1
                },
                WarningLevelOne = new AnalyserStatusLimit
                {
                    FoundInternetFilesThreshold = 25,
                    FoundWindowsFilesThreshold = 25,
                    FoundNotProperlyDeletedFilesThreshold = 500,
                    TimeThreshold = 4
                },
                WarningLevelTwo = new AnalyserStatusLimit
                {
                    FoundInternetFilesThreshold = 50,
                    FoundWindowsFilesThreshold = 50,
                    FoundNotProperlyDeletedFilesThreshold = 1000,
                    TimeThreshold = 7
                },
                WarningLevelThree = new AnalyserStatusLimit
                {
                    FoundInternetFilesThreshold = 100,
                    FoundWindowsFilesThreshold = 100,
                    FoundNotProperlyDeletedFilesThreshold = 10000,
                    TimeThreshold = 14
                },
                WarningLevelFour = new AnalyserStatusLimit
                {
                    FoundInternetFilesThreshold = -1,
                    FoundWindowsFilesThreshold = -1,
                    FoundNotProperlyDeletedFilesThreshold = -1,
                    TimeThreshold = -1
                }
            };
        }

        #region methods

        /// <summary>
        /// Calculates the warning level based on the analysis result.
        /// </summary>
        /// <param name="result">The <see cref="AnalyzerResult"/> containing analysis data.</param>
        /// <returns>The calculated <see cref="AnalyzerState"/> representing the warning level.</returns>
        public AnalyzerState? CalculateWarningLevel(AnalyzerResult result)
        {
            // Null means no rating could be made; callers must handle it separately from
            // WarningLevelZero.
            if (_statusLimits == null || result == null)
                return null;

            // Get the counts from result
            long internetFiles = result.FoundInternetFiles.Count;
            // Only the internet and Windows file lists are counted by size; the not properly
            // deleted figure is read as a precomputed count.
            long windowsFiles = result.FoundWindowsFiles.Count;
            long notProperlyDeleted = (long)result.FoundNotProperlyDeletedFilesCount;

            // Check warning level 4 first (highest severity)
            if (CheckThreshold(_statusLimits.WarningLevelFour, internetFiles, windowsFiles, notProperlyDeleted))
                return AnalyzerState.WarningLevelFour;

            // Check warning level 3
            if (CheckThreshold(_statusLimits.WarningLevelThree, internetFiles, windowsFiles, notProperlyDeleted))
                return AnalyzerState.WarningLevelThree;

            // Check warning level 2
            if (CheckThreshold(_statusLimits.WarningLevelTwo, internetFiles, windowsFiles, notProperlyDeleted))
                return AnalyzerState.WarningLevelTwo;

            // Check warning level 1
            if (CheckThreshold(_statusLimits.WarningLevelOne, internetFiles, windowsFiles, notProperlyDeleted))
                return AnalyzerState.WarningLevelOne;

            // Default to zero if no thresholds exceeded
            return AnalyzerState.WarningLevelZero;
        }

        /// <summary>
        /// Checks if any of the file counts reaches the corresponding threshold.
        /// </summary>
        /// <param name="limit">The status limit to check against.</param>
        /// <param name="internetFiles">Count of internet files found.</param>
        /// <param name="windowsFiles">Count of Windows files found.</param>
        /// <param name="notProperlyDeleted">Count of improperly deleted files.</param>
        /// <returns>True if any threshold is reached, false otherwise.</returns>
        private static bool CheckThreshold(AnalyserStatusLimit limit, long internetFiles, long windowsFiles, long notProperlyDeleted)
        {
            // A missing level in the XML is treated as never reached, so the search falls through
            // to the next lower level.
            if (limit == null)
                return false;

            // -1 turns that count's check off: it never reaches the level.
            bool internetExceeded = limit.FoundInternetFilesThreshold != -1 &&
                                   internetFiles >= limit.FoundInternetFilesThreshold;

            bool windowsExceeded = limit.FoundWindowsFilesThreshold != -1 &&
                                  windowsFiles >= limit.FoundWindowsFilesThreshold;

            bool notDeletedExceeded = limit.FoundNotProperlyDeletedFilesThreshold != -1 &&
                                     notProperlyDeleted >= limit.FoundNotProperlyDeletedFilesThreshold;

            // A level is reached when any one of the three counts reaches its threshold, not all
            // of them. Example with the defaults: 30 internet files, 0 Windows files and 0 not
            // properly deleted files reaches level one (30 >= 25) but not level two (30 < 50).
            return internetExceeded || windowsExceeded || notDeletedExceeded;
        }

        /// <summary>
        /// Gets a human-readable description of the warning level.
        /// </summary>
        /// <param name="state">The warning level state.</param>
        /// <returns>A descriptive string for the warning level.</returns>
        public static string GetWarningLevelDescription(AnalyzerState state)
        {
            // Only the warning levels come from CalculateWarningLevel; the other states are set
            // elsewhere and only described here.
            return state switch
            {
                AnalyzerState.WarningLevelZero => "System is clean - no issues found",
                AnalyzerState.WarningLevelOne => "Low severity - minor cleanup recommended",
                AnalyzerState.WarningLevelTwo => "Medium severity - cleanup recommended",
                AnalyzerState.WarningLevelThree => "High severity - cleanup strongly recommended",
                AnalyzerState.WarningLevelFour => "Critical - immediate cleanup required",
                AnalyzerState.NoAnalysisTakenPlace => "No analysis has been performed",
                AnalyzerState.AnalysisWasAborted => "Analysis was cancelled",
                AnalyzerState.AnalysisOptionsChanged => "Settings changed - re-analysis recommended",
                AnalyzerState.SafeEraseSinceLastAnalysis => "Cleanup performed - analysis results outdated",
                _ => "Unknown state"
            };
        }

        #endregion methods
    }
}
