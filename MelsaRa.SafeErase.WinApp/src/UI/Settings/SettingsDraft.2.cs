/*
 * Holds an editable copy of the user and global settings: FromCurrent fills it from SharedConfig,
 * the settings UI changes its properties, and ApplyToCurrent writes them back. Lists are copied in
 * both directions, so edits to the draft leave the live settings untouched until ApplyToCurrent
 * runs. Some values are adjusted on the way back: ScanFreeSpace requires a free-space option, the
 * free-space task flag requires administrator rights, operator fields are trimmed, and a blank
 * reports folder is ignored. The diagnostic-log members of ILogSettings are fixed stubs.
 */
using System.Collections.Generic;
using System.Linq;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.SafeErase.Function.Browser.Cookies;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Configuration.Settings;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.WinApp.UI.Settings;

/// <summary>
/// Working copy of the main settings that the user edits.
/// Nothing reaches the active settings before ApplyToCurrent.
/// </summary>
internal sealed class SettingsDraft
   : IGeneralSettings, ILogSettings
{
   // IGeneralSettings
   public string Language { get; set; } = string.Empty;
   public SettingsBase.AppViewModeEnum AppViewMode { get; set; }
   public bool MinimizedToTray { get; set; }
   public bool AutomaticClose { get; set; }
   public bool DoCheckOnline { get; set; }
   public bool IgnoreThisUpdate { get; set; }
   public bool IgnoreAllUpdates { get; set; }
   /// <summary>
   /// This default holds only until FromCurrent overwrites it.
   /// </summary>
   public string CbLockVolume { get; set; } = "AlwaysAsk";
   // ILogSettings
   public bool LogEnabled { get; set; }

   /// <summary>
   /// These explicit members always report no diagnostic log, and the setter discards what it is
   /// given.
   /// </summary>
   bool ILogSettings.HasDiagnosticLog => false;
   bool ILogSettings.DiagnosticLogEnabled { get => false; set { } }
   string ILogSettings.DiagnosticLogLocation => null;

   // EraseMethod
   public EraseMethod StdMethod { get; set; }
   public bool EraseFreeSpace { get; set; }
   public bool EraseClusterTips { get; set; }
   public bool EraseMFT { get; set; }
   public bool SolidErase { get; set; }
   public bool FollowLinksInFolders { get; set; }

   // CleanerSettings - indicators
   public bool ScanFreeSpace { get; set; }
   public bool AnalyseBrowserData { get; set; }
   public bool AnalyseTempWinData { get; set; }
   public int RecommendationIntervalDays { get; set; }
   /// <summary>
   /// Compares names ignoring case, so "Firefox" and "firefox" count as one entry.
   /// </summary>
   public HashSet<string> DeselectedBrowsers { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);

   // ERMSettings
   public bool AutomaticSaveReports { get; set; }
   public bool AnonymizeReports { get; set; }
   public bool WriteCompleteLog { get; set; }
   public bool Max10000Files { get; set; }
   public string ReportsFolder { get; set; } = string.Empty;

   // Report operator
   public string ReportOperatorName { get; set; } = string.Empty;
   public string ReportOperatorTitle { get; set; } = string.Empty;
   public string ReportOperatorOrganization { get; set; } = string.Empty;
   public string ReportOperatorLocation { get; set; } = string.Empty;
   public string ReportOperatorContact { get; set; } = string.Empty;

   // Cookies to keep
   public List<CookieKeepEntry> CookiesToKeep { get; set; } = [];

   /// <summary>
   /// True when at least one of the three free-space options is on.
   /// </summary>
   public bool AnyFreeSpaceOptionOn => EraseFreeSpace || EraseClusterTips || EraseMFT;

   /// <summary>
   /// False only when all three options are on; with only EraseMFT on, both this and
   /// AnyFreeSpaceOptionOn are true.
   /// </summary>
   public bool AnyFreeSpaceOptionOff => !EraseFreeSpace || !EraseClusterTips || !EraseMFT;

   /// <summary>
   /// Requires administrator rights as well as at least one free-space option.
   /// </summary>
   public bool CanScanFreeSpace => CommonUtilities.UserIsAdministrator && AnyFreeSpaceOptionOn;

   public static SettingsDraft FromCurrent()
   {
      UserSettings userSettings = SharedConfig.UserSettings;
      GlobalSettings globalSettings = SharedConfig.GlobalSettings;
      // DeselectedBrowsers and CookiesToKeep are copied (the cookie entries one by one with
      // Clone), so later edits to the draft do not reach the live collections.
      return new SettingsDraft
      {
         Language = userSettings.Language,
         AppViewMode = userSettings.AppViewMode,
         MinimizedToTray = userSettings.MinimizedToTray,
         AutomaticClose = userSettings.AutomaticClose,
         DoCheckOnline = globalSettings.UpdateCheck.DoCheckOnline,
         IgnoreThisUpdate = globalSettings.UpdateCheck.IgnoreThisUpdate,
         IgnoreAllUpdates = globalSettings.UpdateCheck.IgnoreAllUpdates,
         CbLockVolume = userSettings.CbLockVolume,
         LogEnabled = globalSettings.LogEnabled,
         StdMethod = userSettings.StdMethod,
         EraseFreeSpace = userSettings.EraseFreeSpace,
         EraseClusterTips = userSettings.EraseClusterTips,
         EraseMFT = userSettings.EraseMFT,
         SolidErase = userSettings.SolidErase,
         FollowLinksInFolders = userSettings.FollowLinksInFolders,
         ScanFreeSpace = userSettings.ScanFreeSpace,
         AnalyseBrowserData = userSettings.AnalyseBrowserData,
         AnalyseTempWinData = userSettings.AnalyseTempWinData,
         RecommendationIntervalDays = userSettings.RecommendationIntervalDays,
         DeselectedBrowsers = new HashSet<string>(userSettings.DeselectedBrowsers, System.StringComparer.OrdinalIgnoreCase),
         AutomaticSaveReports = userSettings.AutomaticSaveReports,
         AnonymizeReports = userSettings.AnonymizeReports,
         WriteCompleteLog = userSettings.WriteCompleteLog,
         Max10000Files = userSettings.Max10000Files,
         ReportsFolder = userSettings.ReportsFolder,
         ReportOperatorName = userSettings.ReportOperatorName,
         ReportOperatorTitle = userSettings.ReportOperatorTitle,
         ReportOperatorOrganization = userSettings.ReportOperatorOrganization,
         ReportOperatorLocation = userSettings.ReportOperatorLocation,
         ReportOperatorContact = userSettings.ReportOperatorContact,
         CookiesToKeep = [.. userSettings.CookiesToKeep.Select(entry => entry.Clone())]
      };
   }

   /// <summary>
   /// Takes the draft into the active settings.
   ///
   /// Note: the task parameters of FreeSpaceWiping are synchronized here as well.
   /// </summary>
   public void ApplyToCurrent()
   {
      // Writes to the same shared settings objects that FromCurrent reads from.
      UserSettings userSettings = SharedConfig.UserSettings;
      GlobalSettings globalSettings = SharedConfig.GlobalSettings;

      userSettings.Language = Language;
      userSettings.AppViewMode = AppViewMode;
      userSettings.MinimizedToTray = MinimizedToTray;
      userSettings.AutomaticClose = AutomaticClose;
      globalSettings.UpdateCheck.DoCheckOnline = DoCheckOnline;
      globalSettings.UpdateCheck.IgnoreThisUpdate = IgnoreThisUpdate;
      globalSettings.UpdateCheck.IgnoreAllUpdates = IgnoreAllUpdates;
      userSettings.CbLockVolume = CbLockVolume;
      globalSettings.LogEnabled = LogEnabled;

      userSettings.StdMethod = StdMethod;
      userSettings.EraseFreeSpace = EraseFreeSpace;
      userSettings.EraseClusterTips = EraseClusterTips;
      userSettings.EraseMFT = EraseMFT;
      userSettings.SolidErase = SolidErase;
      userSettings.FollowLinksInFolders = FollowLinksInFolders;

      // The static task parameters change at once, so the free-space task uses the new options
      // without needing the settings to be reloaded.
      FreeSpaceWipingTask.Parameter.EraseClusterTips = EraseClusterTips;
      FreeSpaceWipingTask.Parameter.EraseMFTRecords = EraseMFT;
      // Only the task flag is gated on administrator rights: a non-administrator with
      // EraseFreeSpace on keeps true in userSettings, but the task gets false.
      FreeSpaceWipingTask.Parameter.EraseFreeSpace = EraseFreeSpace && CommonUtilities.UserIsAdministrator;

      // ScanFreeSpace only turns on together with a free-space wiping option.
      userSettings.ScanFreeSpace = ScanFreeSpace && AnyFreeSpaceOptionOn;
      // With ScanFreeSpace on but all three free-space options off, the line above stores false.
      userSettings.AnalyseBrowserData = AnalyseBrowserData;
      userSettings.AnalyseTempWinData = AnalyseTempWinData;
      userSettings.RecommendationIntervalDays = RecommendationIntervalDays;
      // SetEquals uses the draft's case-insensitive comparer, so {"Edge"} against ["edge"] counts
      // as equal and the stored list is kept as it is.
      if (!DeselectedBrowsers.SetEquals(userSettings.DeselectedBrowsers))
      {
         userSettings.DeselectedBrowsers = DeselectedBrowsers.ToList();
      }

      userSettings.AutomaticSaveReports = AutomaticSaveReports;
      userSettings.AnonymizeReports = AnonymizeReports;
      userSettings.WriteCompleteLog = WriteCompleteLog;
      userSettings.Max10000Files = Max10000Files;
      // Cloned again so that the live list does not share entries with the draft.
      userSettings.CookiesToKeep = CookiesToKeep.Select(entry => entry.Clone()).ToList();
      // Surrounding whitespace is dropped: " Lab 2 " is stored as "Lab 2".
      userSettings.ReportOperatorName = ReportOperatorName.Trim();
      userSettings.ReportOperatorTitle = ReportOperatorTitle.Trim();
      userSettings.ReportOperatorOrganization = ReportOperatorOrganization.Trim();
      userSettings.ReportOperatorLocation = ReportOperatorLocation.Trim();
      userSettings.ReportOperatorContact = ReportOperatorContact.Trim();
      // An empty or whitespace-only folder keeps the current value; any other value is stored as
      // typed, without trimming.
      if (!string.IsNullOrWhiteSpace(ReportsFolder))
      {
         userSettings.ReportsFolder = ReportsFolder;
      }
   }
}
