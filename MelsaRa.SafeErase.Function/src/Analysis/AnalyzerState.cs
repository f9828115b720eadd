namespace MelsaRa.SafeErase.Function.Analysis
{
    /// <summary>
    /// State of the analyse result (004's Analyser.AnalyserState): the warning level an analysis
    /// came to, or why there is none.
    /// </summary>
    public enum AnalyzerState
    {
        SafeEraseSinceLastAnalysis = -4,
        /// <summary>
        /// One or more settings for the analysis has been changed.
        /// </summary>
        AnalysisOptionsChanged = -3,
        AnalysisWasAborted = -2,
        /// <summary>
        /// No analysis has taken place.
        /// </summary>
        NoAnalysisTakenPlace = -1,
        WarningLevelZero = 0,
        WarningLevelOne = 1,
        WarningLevelTwo = 2,
        WarningLevelThree = 3,
        WarningLevelFour = 4
    }
}
