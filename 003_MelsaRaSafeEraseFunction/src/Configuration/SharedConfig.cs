using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelsaRa.SafeErase.Function.Browser.Cookies;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Configuration.Settings;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The program's settings: global ones for every user of this machine and the user's own, each
/// kept as a JSON file below the program's data folder, and the run state decided at start
/// (trial, Fortress mode, BlueCon).
/// </summary>
public static class SharedConfig
{
    public static bool IsTrial { get; set; }
    public static bool IsTrialExpired { get; set; }
    public static bool IsFortressMode { get; set; }
    public static bool IsBlueCon { get; set; }

    public static CultureInfo CurrentCulture { get; set; } = CultureInfo.CurrentUICulture;

    public static string LocalApplicationData =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SharedGlobals.ProductGlobalDataDirectory);

    public static string CommonApplicationData =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), SharedGlobals.ProductGlobalDataDirectory);

    public static string LoggingPath => Path.Combine(LocalApplicationData, SharedGlobals.LogsFolderName);

    public static string LoggingFilenamePath => Path.Combine(LoggingPath, SharedGlobals.LogFilename);

    public static string StartupPath => AppContext.BaseDirectory;

    public static string DefaultReportFolderPath => Path.Combine(Constants.PathToSafeErasesMyDocumentsFolder, SharedGlobals.ReportsFolder);

    public static GlobalSettings GlobalSettings { get; private set; } = new();
    public static UserSettingsData UserSettings { get; private set; } = new();

    /// <summary>
    /// Reads both settings files; a missing file gives the defaults. False when a file cannot be
    /// read. With reset, the defaults are taken and saved.
    /// </summary>
    public static bool Load(bool reset)
    {
        try
        {
            GlobalSettings = reset ? new() : Read<GlobalSettings>(GlobalSettings.GetConfigFilename());
            UserSettings = reset ? new() : Read<UserSettingsData>(UserSettingsData.GetConfigFilename());
            if (reset)
            {
                GlobalSettings.Save();
                UserSettings.Save();
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex, "Settings could not be loaded");
            return false;
        }
    }

    internal static T Read<T>(string fileName) where T : new()
        => File.Exists(fileName) ? JsonSerializer.Deserialize<T>(File.ReadAllText(fileName)) ?? new T() : new T();

    internal static void Write<T>(string fileName, T settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(fileName)!);
        File.WriteAllText(fileName, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    public class UpdateCheckData
    {
        public bool IgnoreThisUpdate { get; set; }
        public bool ShowUpdateToUser { get; set; } = true;
        public string NewVersionAvailable { get; set; } = string.Empty;
    }

    public class UserSettingsData
    {
        public string ReportsFolder { get; set; } = DefaultReportFolderPath;
        /// <summary>"AlwaysAsk", "AlwaysUnlock" or "AlwaysIgnore".</summary>
        public string CbLockVolume { get; set; } = "AlwaysAsk";
        /// <summary>"AlwaysAsk", "AlwaysDelete" or "AlwaysKeep".</summary>
        public string ShadowCopies { get; set; } = "AlwaysAsk";
        public EraseMethod StdMethod { get; set; } = EraseMethod.Random;
        public bool SolidErase { get; set; } = true;
        public bool EraseFreeSpace { get; set; } = true;
        public bool EraseClusterTips { get; set; } = true;
        public bool EraseMFT { get; set; } = true;
        public bool ShowLocationAndSignatureOnReports { get; set; } = true;
        public bool AnonymizeReports { get; set; }
        public bool WriteCompleteLog { get; set; }
        public bool FollowLinksInFolders { get; set; }
        public bool AutomaticSaveReports { get; set; }
        public bool AutomaticClose { get; set; }
        public bool MinimizedToTray { get; set; }
        public bool ShowUnpartitionedAreas { get; set; } = true;
        public bool ScanFreeSpace { get; set; } = true;
        public bool AnalyseBrowserData { get; set; } = true;
        public bool AnalyseTempWinData { get; set; } = true;
        public bool DelChrome { get; set; } = true;
        public bool DelFirefox { get; set; } = true;
        public bool DelEdge { get; set; } = true;
        public bool Max10000Files { get; set; } = true;
        public bool TotalErase { get; set; }
        public bool NavigationPaneCollapsed { get; set; }
        public int LinesToLoadInAdvance { get; set; } = 100;
        public int LastRiskInfoIndex { get; set; }
        public int RecommendationIntervalDays { get; set; } = 30;
        public string WindowPosition { get; set; } = string.Empty;
        public string Language { get; set; } = string.Empty;
        public string MethodForPE { get; set; } = string.Empty;
        public string? PrivacyCategories { get; set; }
        public string? ReportGroupsCollapsed { get; set; }
        public List<CookieKeepEntry> CookiesToKeep { get; set; } = [];

        public static string GetConfigFilename() => Path.Combine(LocalApplicationData, SharedGlobals.AppConfigFilename);

        public void Save() => Write(GetConfigFilename(), this);
    }
}
