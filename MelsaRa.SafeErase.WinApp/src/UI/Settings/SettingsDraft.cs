/*
 * Holds a detached, editable copy of the settings for the settings dialog. FromCurrent fills a new
 * draft from SharedConfig.UserSettings and SharedConfig.GlobalSettings, and nothing reaches those
 * live objects until ApplyToCurrent writes the draft back. The cookie entries are cloned in both
 * directions and DeselectedBrowsers is copied into a new set, so draft edits and live settings
 * never share these collections. The class implements IGeneralSettings and ILogSettings, so a
 * draft can be passed to code expecting those interfaces; its log side always reports no
 * diagnostic log. On write-back, ApplyToCurrent also pushes the free space options into the static
 * FreeSpaceWipingTask.Parameter. It adjusts several values as it goes: the free space erase
 * depends on administrator rights, the scan flag depends on the free space options, operator
 * fields are trimmed, a blank reports folder is not written, and the browser set is written only
 * when it changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.SafeErase.Function.Browser.Cookies;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.WinApp.UI.Settings
{
    /// <summary>
    /// The editable copy of the settings behind the settings dialog, taken from
    /// <see cref="SharedConfig.UserSettings" /> and <see cref="SharedConfig.GlobalSettings" /> and written back to them.
    /// </summary>
    internal sealed class SettingsDraft : IGeneralSettings, ILogSettings
    {
        // The user interface language.
        public string Language { get; set; } = string.Empty;

        // The general settings.
        public SettingsBase.AppViewModeEnum AppViewMode { get; set; }

        public bool MinimizedToTray { get; set; }

        public bool AutomaticClose { get; set; }

        // The update check.
        public bool DoCheckOnline { get; set; }

        public bool IgnoreThisUpdate { get; set; }

        public bool IgnoreAllUpdates { get; set; }

        /// <summary>
        /// "AlwaysAsk" only matters for a draft made with new directly; FromCurrent overwrites it,
        /// and ShadowCopies below works the same way.
        /// </summary>
        public string CbLockVolume { get; set; } = "AlwaysAsk";

        public string ShadowCopies { get; set; } = "AlwaysAsk";

        public bool LogEnabled { get; set; }

        public EraseMethod StdMethod { get; set; }

        public bool EraseFreeSpace { get; set; }

        public bool EraseClusterTips { get; set; }

        public bool EraseMFT { get; set; }

        public bool AdvancedFreeSpaceWiping { get; set; }

        public bool SolidErase { get; set; }

        public bool FollowLinksInFolders { get; set; }

        public bool ScanFreeSpace { get; set; }

        public bool AnalyseBrowserData { get; set; }

        public bool AnalyseTempWinData { get; set; }

        /// <summary>
        /// Copied through unchanged both ways; no range is enforced here.
        /// </summary>
        public int RecommendationIntervalDays { get; set; }

        /// <summary>
        /// Compares ignoring case, so "Firefox" and "firefox" count as one browser, both here and
        /// in the SetEquals check in ApplyToCurrent.
        /// </summary>
        public HashSet<string> DeselectedBrowsers { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        // The reports.
        public bool AutomaticSaveReports { get; set; }

        public bool AnonymizeReports { get; set; }

        public bool WriteCompleteLog { get; set; }

        public bool Max10000Files { get; set; }

        /// <summary>
        /// A blank or whitespace value is never written back; the stored folder then stays as it
        /// was.
        /// </summary>
        public string ReportsFolder { get; set; } = string.Empty;

        /// <summary>
        /// This and the other operator fields keep their spaces in the draft and are trimmed only
        /// when written back.
        /// </summary>
        public string ReportOperatorName { get; set; } = string.Empty;

        public string ReportOperatorTitle { get; set; } = string.Empty;

        public string ReportOperatorOrganization { get; set; } = string.Empty;

        public string ReportOperatorLocation { get; set; } = string.Empty;

        public string ReportOperatorContact { get; set; } = string.Empty;

        // The domains and subdomains kept when browser cookies are deleted.
        public List<CookieKeepEntry> CookiesToKeep { get; set; } = [];

        // There is no diagnostic log.
        bool ILogSettings.HasDiagnosticLog => false;

        /// <summary>
        /// The getter is always false, and the setter discards what it is given.
        /// </summary>
        bool ILogSettings.DiagnosticLogEnabled { get => false; set { } }

        string? ILogSettings.DiagnosticLogLocation => null;

        /// <summary>
        /// Example: with only EraseFreeSpace on, AnyFreeSpaceOptionOn and AnyFreeSpaceOptionOff are
        /// both true. The Off property is false only when all three options are on.
        /// </summary>
        public bool AnyFreeSpaceOptionOn => EraseFreeSpace || EraseClusterTips || EraseMFT;

        public bool AnyFreeSpaceOptionOff => !EraseFreeSpace || !EraseClusterTips || !EraseMFT;

        // Free space is scanned only with the administrator right and with any free space option on.
        public bool CanScanFreeSpace => CommonUtilities.UserIsAdministrator && AnyFreeSpaceOptionOn;

        // The copy of the current values, taken when the dialog opens.
        public static SettingsDraft FromCurrent()
        {
            // Reads the live objects once; every value below is taken from these two references.
            var userSettings = SharedConfig.UserSettings;
            var globalSettings = SharedConfig.GlobalSettings;

            // Plain values are copied. DeselectedBrowsers gets a new case-insensitive set and each
            // cookie entry is cloned, so later edits to the draft don't reach the live settings.
            return new()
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
                AdvancedFreeSpaceWiping = userSettings.AdvancedFreeSpaceWiping,
                ShadowCopies = userSettings.ShadowCopies,
                SolidErase = userSettings.SolidErase,
                FollowLinksInFolders = userSettings.FollowLinksInFolders,
                ScanFreeSpace = userSettings.ScanFreeSpace,
                AnalyseBrowserData = userSettings.AnalyseBrowserData,
                AnalyseTempWinData = userSettings.AnalyseTempWinData,
                RecommendationIntervalDays = userSettings.RecommendationIntervalDays,
                DeselectedBrowsers = new HashSet<string>(userSettings.DeselectedBrowsers, StringComparer.OrdinalIgnoreCase),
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
                CookiesToKeep = [.. userSettings.CookiesToKeep.Select(entry => entry.Clone())],
            };
        }

        // Writes the values back to SharedConfig.
        public void ApplyToCurrent()
        {
            // The same two live objects FromCurrent read from. The update check values and
            // LogEnabled go to the global settings, and everything else goes to the user settings.
            var userSettings = SharedConfig.UserSettings;
            var globalSettings = SharedConfig.GlobalSettings;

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
            userSettings.AdvancedFreeSpaceWiping = AdvancedFreeSpaceWiping;
            userSettings.ShadowCopies = ShadowCopies;
            userSettings.SolidErase = SolidErase;
            userSettings.FollowLinksInFolders = FollowLinksInFolders;

            // The free space wipe takes its options over; the free space itself is wiped only with the
            // administrator right, and the free space scan is stored switched off while no free space option is on.
            Function.Tasks.FreeSpaceWipingTask.Parameter.EraseClusterTips = EraseClusterTips;
            Function.Tasks.FreeSpaceWipingTask.Parameter.EraseMFTRecords = EraseMFT;
            Function.Tasks.FreeSpaceWipingTask.Parameter.AdvancedWiping = AdvancedFreeSpaceWiping;
            // Example: for a user without administrator rights who has EraseFreeSpace on, the
            // task's EraseFreeSpace becomes false while userSettings.EraseFreeSpace stays true.
            Function.Tasks.FreeSpaceWipingTask.Parameter.EraseFreeSpace = EraseFreeSpace && CommonUtilities.UserIsAdministrator;

            // A scan flag that is on while all three free space options are off is stored as
            // false. Unlike CanScanFreeSpace, this check ignores administrator rights.
            userSettings.ScanFreeSpace = ScanFreeSpace && AnyFreeSpaceOptionOn;
            userSettings.AnalyseBrowserData = AnalyseBrowserData;
            userSettings.AnalyseTempWinData = AnalyseTempWinData;
            userSettings.RecommendationIntervalDays = RecommendationIntervalDays;

            // Only written when the browser selection changed.
            if (!DeselectedBrowsers.SetEquals(userSettings.DeselectedBrowsers))
                userSettings.DeselectedBrowsers = [.. DeselectedBrowsers];

            userSettings.AutomaticSaveReports = AutomaticSaveReports;
            userSettings.AnonymizeReports = AnonymizeReports;
            userSettings.WriteCompleteLog = WriteCompleteLog;
            userSettings.Max10000Files = Max10000Files;
            // Cloned again so that later edits to the draft's entries don't leak into the stored
            // list.
            userSettings.CookiesToKeep = [.. CookiesToKeep.Select(entry => entry.Clone())];

            // Example: " Lab 3 " is stored as "Lab 3".
            userSettings.ReportOperatorName = ReportOperatorName.Trim();
            userSettings.ReportOperatorTitle = ReportOperatorTitle.Trim();
            userSettings.ReportOperatorOrganization = ReportOperatorOrganization.Trim();
            userSettings.ReportOperatorLocation = ReportOperatorLocation.Trim();
            userSettings.ReportOperatorContact = ReportOperatorContact.Trim();

            // Whitespace only counts as blank here; a non-blank folder is stored exactly as typed,
            // without trimming.
            if (!string.IsNullOrWhiteSpace(ReportsFolder))
                userSettings.ReportsFolder = ReportsFolder;
        }
    }
}
