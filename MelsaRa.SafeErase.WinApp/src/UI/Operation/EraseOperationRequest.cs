/*
 * Carries the choices for one erase run. The report-saving flag falls back to the user setting
 * when it is not given.
 */
using System.Diagnostics.CodeAnalysis;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.WinApp.UI.Fortress;

namespace MelsaRa.SafeErase.WinApp.UI.Operation;

public sealed record EraseOperationRequest(
    EraseMethod Method,
    bool IsSsd,
    bool OnlyAnalyze = false,
    bool ShutdownAfter = false,
    bool? SaveReport = null)
{
    /// <summary>
    /// An explicit SaveReport wins. Null uses the automatic-save setting.
    /// </summary>
    public bool AutoSaveReport => SaveReport ?? SharedConfig.UserSettings.AutomaticSaveReports;

    public FortressLogRun? Logs { get; init; }
}
