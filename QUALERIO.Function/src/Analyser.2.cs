using System;

namespace QUALERIO.Function
{
    /// <summary>
    /// Delegate AnalyserFinishedWorking
    /// </summary>
    public delegate void AnalyserFinishedWorking(object sender, Analyser.AnalyserFinishedEventArgs e);

    /// <summary>
    /// Delegate AnalyserReportingProgress
    /// </summary>
    public delegate void AnalyserReportingProgress(object sender, Analyser.AnalyserProgressEventArgs e);
}
