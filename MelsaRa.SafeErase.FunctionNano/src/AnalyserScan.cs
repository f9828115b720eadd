/*
 * Starts an analysis from the shared user settings, and Stop cancels it. In a BlueCon session
 * browser and Windows/app data are never analysed, whatever the settings say. The report folder is
 * always empty, and cleaning after analysis is always off.
 */
using MelsaRa.SafeErase.FunctionNano.Configuration;

namespace MelsaRa.SafeErase.FunctionNano
{
    public class AnalyserScan : NavigationBase
    {
        public static void Start()
        {
            Analyser.StartAnalysis(new Analyser.AnalyserParameter
            {
                AnalyseForUndeletedInternetFiles = !SharedConfig.IsBlueCon && SharedConfig.UserSettings.AnalyseBrowserData,
                AnalyseForUndeletedWindowsAndAppFiles = !SharedConfig.IsBlueCon && SharedConfig.UserSettings.AnalyseTempWinData,
                AnalyseSettingForUnsafeDeletedFiles = SharedConfig.UserSettings.GetAnalyseSettingForUnsafeDeletedFiles(),
                AutomaticSaveReport = SharedConfig.UserSettings.AutomaticSaveReports,
                SaveReportFolder = string.Empty,
                DoCleanAfterAnalyse = false
            });
        }

        public static void Stop()
        {
            Analyser.CancelAnalyzeProcess();
        }
    }
}
