using System.Globalization;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.DiskControls.Drives;
using MelsaRa.SafeErase.Function.Browser.Cookies;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Configuration.Settings;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The program's settings: global ones for every user of this machine and the user's own, each
/// kept as an XML settings file (<see cref="SettingsBase"/>) below the program's data folder, and
/// the run state decided at start (trial, Fortress mode, BlueCon).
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

    public static GlobalSettings GlobalSettings { get; private set; } = New<GlobalSettings>(GlobalSettingsFilename);
    public static UserSettingsData UserSettings { get; private set; } = New<UserSettingsData>(UserSettingsFilename);

    public static string GlobalSettingsFilename => Path.Combine(CommonApplicationData, SharedGlobals.AppConfigFilename);
    // A name of its own, so the two files can lie in one folder (Fortress mode copies them together).
    public static string UserSettingsFilename => Path.Combine(LocalApplicationData, "User" + SharedGlobals.AppConfigFilename);

    /// <summary>The installer's language (the product key's Language value), or null.</summary>
    public static string? InstallLanguage
    {
        get
        {
            string value = Legacy.SettingClass_Legacy.ReadFromRegistry($@"{Registry.LocalMachine}\SOFTWARE\{SharedGlobals.SafeEraseRegistryPath}", SharedGlobals.LanguageRegKeyname, false);
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    /// <summary>The language set for the medium the program was started from, if any; it comes before the installer's.</summary>
    public static string? MediumLanguage { get; set; }

    /// <summary>The installer writes the product key; a copy started from anywhere else runs portable.</summary>
    public static bool IsInstalled
    {
        get
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\{SharedGlobals.SafeEraseRegistryPath}");
            return key != null;
        }
    }

    public static string InstallPath => StartupPath;

    /// <summary>Windows PE / the recovery environment (the MiniNT key exists only there).</summary>
    public static bool IsRecoveryEnvironment
    {
        get
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT");
            return key != null;
        }
    }

    /// <summary>
    /// Reads both settings files; a missing or unreadable file gives the defaults. With reset, the
    /// defaults are taken and saved; false when they cannot be saved.
    /// </summary>
    public static bool Load(bool reset)
    {
        GlobalSettings = (reset ? null : SettingsBase.Load<GlobalSettings>(GlobalSettingsFilename)) ?? New<GlobalSettings>(GlobalSettingsFilename);
        UserSettings = (reset ? null : SettingsBase.Load<UserSettingsData>(UserSettingsFilename)) ?? New<UserSettingsData>(UserSettingsFilename);
        return !reset || (GlobalSettings.Save() & UserSettings.Save());
    }

    /// <summary>The settings files there are, for a copy of the program elsewhere (Fortress mode).</summary>
    public static IEnumerable<string> GetSettingsFiles()
        => new[] { GlobalSettingsFilename, UserSettingsFilename }.Where(File.Exists).ToList();

    /// <summary>
    /// A stored reports folder that no longer exists (a removed drive, another computer's path)
    /// falls back to the default one.
    /// </summary>
    public static void UpdatePaths()
    {
        string? root = string.IsNullOrEmpty(UserSettings.ReportsFolder) ? null : Path.GetPathRoot(UserSettings.ReportsFolder);
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            UserSettings.ReportsFolder = DefaultReportFolderPath;
    }

    private static T New<T>(string fileName) where T : SettingsBase, new()
    {
        T settings = new();
        settings.SetConfigFilename(fileName);
        return settings;
    }

    public class UpdateCheckData
    {
        public bool DoCheckOnline { get; set; } = true;
        public bool IgnoreAllUpdates { get; set; }
        /// <summary>What the last update check found.</summary>
        public bool IsUpdateAvailable { get; set; }
        public bool IsProductCurrent { get; set; } = true;
        public bool IgnoreThisUpdate { get; set; }
        public bool ShowUpdateToUser { get; set; } = true;
        public string NewVersionAvailable { get; set; } = string.Empty;
    }

    public class UserSettingsData : SettingsBase
    {
        public AppViewModeEnum AppViewMode { get; set; }
        public DrivesViewMode DrivesView { get; set; }
        public string ReportsFolder { get; set; } = DefaultReportFolderPath;
        /// <summary>"AlwaysAsk", "AlwaysUnlock" or "AlwaysIgnore".</summary>
        public string CbLockVolume { get; set; } = "AlwaysAsk";
        /// <summary>"AlwaysAsk", "AlwaysDelete" or "AlwaysKeep".</summary>
        public string ShadowCopies { get; set; } = "AlwaysAsk";
        public EraseMethod StdMethod { get; set; } = EraseMethod.Nsa3;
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
        /// <summary>Free-space wiping's advanced mode (FreeSpaceWipingTask.Parameter.AdvancedWiping).</summary>
        public bool AdvancedFreeSpaceWiping { get; set; }
        public List<CookieKeepEntry> CookiesToKeep { get; set; } = [];

        /// <summary>Who erases, as the reports name them (a policy value wins, see GlobalSettings).</summary>
        public string ReportOperatorName { get; set; } = string.Empty;
        public string ReportOperatorTitle { get; set; } = string.Empty;
        public string ReportOperatorOrganization { get; set; } = string.Empty;
        public string ReportOperatorLocation { get; set; } = string.Empty;
        public string ReportOperatorContact { get; set; } = string.Empty;

        /// <summary>The browsers (catalog keys) the user took out of the privacy clean-up; all others are in.</summary>
        public List<string> DeselectedBrowsers { get; set; } = [];

        public bool IsBrowserSelected(string browserKey) => !DeselectedBrowsers.Contains(browserKey, StringComparer.OrdinalIgnoreCase);

        public void SetBrowserSelected(string browserKey, bool selected)
        {
            DeselectedBrowsers.RemoveAll(key => string.Equals(key, browserKey, StringComparison.OrdinalIgnoreCase));
            if (!selected)
                DeselectedBrowsers.Add(browserKey);
        }
    }
}
