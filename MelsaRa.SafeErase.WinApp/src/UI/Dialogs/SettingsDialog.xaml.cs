/*
 * Shows the application's settings in a dialog, copying values from SharedConfig.UserSettings and
 * GlobalSettings into checkboxes and combo boxes when the window loads and writing them back when
 * OK is clicked. While loading, the UpdatingSettings flag keeps the change handlers from
 * re-running the option logic on every assignment; after loading, each change re-applies the rules
 * between the free-space options and refreshes the method description. In BlueCon mode most
 * sections are hidden and their stored values are left as they are. If OK changes the logging
 * switch (outside BlueCon and Fortress mode), the user is asked to confirm and the service is
 * restarted on a BackgroundWorker; the dialog closes only if the restart succeeds. After the
 * dialog closes, callers can read LanguageChanged and AppViewModeChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
 using System.Linq;
 using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
 using MelsaRa.SafeErase.Function.Browser;
 using MelsaRa.SafeErase.Function.Configuration;
 using MelsaRa.SafeErase.Function.Core;
 using MelsaRa.SafeErase.Function.Tasks;
 using MelsaRa.SafeErase.Function.Utilities.Common;
 using static MelsaRa.SafeErase.Function.Utilities.Constants;
 using MelsaRa.SafeErase.Resources.Properties;
 using MelsaRa.Shared.Lib.Base.Help;
 using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
 using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.SafeErase.WinApp.UI.Dialogs
{
    public partial class SettingsDialog : BaseHelpWindow
    {
        /// <summary>
        /// Set by SaveSettings when the selected language differs from the stored one; once true,
        /// it stays true for the life of the dialog.
        /// </summary>
        public bool LanguageChanged { get; private set; } = false;
        /// <summary>
        /// Assigned on every save from UpdateAppViewMode, so it reflects only the most recent OK.
        /// </summary>
        public bool AppViewModeChanged { get; private set; } = false;

        /// <summary>
        /// True only while LoadSettings runs, so SettingsChanged returns early for events raised by
        /// the code's own IsChecked assignments.
        /// </summary>
        bool UpdatingSettings = false;

        /// <summary>
        /// Runs App.RestartService off the UI thread so the dialog can show its progress panel
        /// during the restart.
        /// </summary>
        private BackgroundWorker BackgroundWorkerRestartService = new BackgroundWorker();

        /// <summary>
        /// Written by DoWork on the worker thread and read in the completion handler once the
        /// worker has finished.
        /// </summary>
        bool RestartServiceSuccess = false;

        public SettingsDialog()
        {
            InitializeComponent();

            // The logging switch is hidden in BlueCon and Fortress mode, and OKButton_Click skips
            // the service restart in the same two modes.
            if (SharedConfig.IsBlueCon || SharedConfig.IsFortressMode)
            {
                Logging.Visibility = Visibility.Collapsed;
            }

            WindowEx.CenterWindow(this);

            BackgroundWorkerRestartService.WorkerSupportsCancellation = true;
            BackgroundWorkerRestartService.DoWork += BackgroundWorkerRestartService_DoWork;
            BackgroundWorkerRestartService.RunWorkerCompleted += BackgroundWorkerRestartService_RunWorkerCompleted;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSettings();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            e.Handled = true;

            // Must be computed before SaveSettings, which overwrites LogEnabled with the checkbox
            // value; afterwards the two would always match. A null checkbox state counts as
            // unchecked.
            bool RestartService = (Logging.IsChecked ?? false) != SharedConfig.GlobalSettings.LogEnabled;

            SaveSettings();

            if (RestartService && !SharedConfig.IsBlueCon && !SharedConfig.IsFortressMode)
            {
                HandleLoggingChange();
            }
            else
            {
                FinishDialog();
            }
        }

        private void FinishDialog()
        {
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
 
        private void SaveSettings()
        {
            //General settings
            // In BlueCon mode these boxes are never loaded, so the stored values are kept.
            if (!SharedConfig.IsBlueCon)
            {
                SharedConfig.GlobalSettings.UpdateCheck.DoCheckOnline = LiveUpdate.IsChecked ?? false;
                SharedConfig.GlobalSettings.UpdateCheck.IgnoreThisUpdate = IgnoreCurrentUpdate.IsChecked ?? false;
                SharedConfig.GlobalSettings.UpdateCheck.IgnoreAllUpdates = IgnoreAllUpdates.IsChecked ?? false;
                SharedConfig.UserSettings.MinimizedToTray = TrayMinimize.IsChecked ?? false;
                SharedConfig.UserSettings.AutomaticClose = AutoClose.IsChecked ?? false;
                SharedConfig.UserSettings.AutomaticSaveReports = AutoSave.IsChecked ?? false;
                SharedConfig.UserSettings.AnonymizeReports = Anonymize.IsChecked ?? false;
                SharedConfig.UserSettings.WriteCompleteLog = WriteCompleteLog.IsChecked ?? false;
                SharedConfig.UserSettings.Max10000Files = MaxFiles.IsChecked ?? false;
                SharedConfig.UserSettings.AnalyseBrowserData = DelBrowserdata.IsChecked ?? false;
                SharedConfig.UserSettings.AnalyseTempWinData = DelTempWinData.IsChecked ?? false;
                SharedConfig.GlobalSettings.LogEnabled = Logging.IsChecked ?? false;
            }

            //Default settings
            if (SetStandardMethod != null && SetStandardMethod.SelectedItem != null)
            {
                TMethod method = (TMethod)SetStandardMethod.SelectedItem;

                SharedConfig.UserSettings.StdMethod = method.Method;
            }

            // Stores the item's Name (AlwaysAsk, AlwaysIgnore or AlwaysUnlock), which LoadSettings
            // matches to reselect the entry.
            if (SetUnlockDrive != null && SetUnlockDrive.SelectedItem != null)
                SharedConfig.UserSettings.CbLockVolume = ((ComboBoxItem)SetUnlockDrive.SelectedItem).Name;

            //Analysis settings
            SharedConfig.UserSettings.EraseClusterTips = DelClusterTips.IsChecked ?? false;
            // The free-space wiping task parameters are updated straight away, alongside the
            // stored user setting.
            FreeSpaceWipingTask.Parameter.EraseClusterTips = SharedConfig.UserSettings.EraseClusterTips;

            SharedConfig.UserSettings.EraseMFT = DelMFT.IsChecked ?? false;
            FreeSpaceWipingTask.Parameter.EraseMFTRecords = SharedConfig.UserSettings.EraseMFT;

            SharedConfig.UserSettings.ScanFreeSpace = ScanFreeSpace.IsChecked ?? false;

            // The browser boxes are never loaded in BlueCon mode either.
            if (!SharedConfig.IsBlueCon)
            {
                SharedConfig.UserSettings.DelEdge = DelEdge.IsChecked ?? false;
                SharedConfig.UserSettings.DelChrome = DelChrome.IsChecked ?? false;
                SharedConfig.UserSettings.DelFirefox = DelFirefox.IsChecked ?? false;
            }

            SharedConfig.UserSettings.EraseFreeSpace = DelFreeSpace.IsChecked ?? false;
            // The stored setting keeps the user's choice, but the task only wipes free space for
            // an administrator. For example, a non-admin who ticks the box stores true while the
            // task parameter stays false.
            FreeSpaceWipingTask.Parameter.EraseFreeSpace = SharedConfig.UserSettings.EraseFreeSpace && CommonUtilities.UserIsAdministrator;
            SharedConfig.UserSettings.SolidErase = UseSolid.IsChecked ?? false;
            AppViewModeChanged = UpdateAppViewMode();
            // LanguageCode is an empty string when the default entry is selected, so choosing the
            // default also counts as a change if a language was stored before.
            if (LanguageCode != SharedConfig.UserSettings.Language)
            {
                SharedConfig.UserSettings.Language = LanguageCode;
                LanguageChanged = true;
            }
        }

        private void LoadSettings()
        {
            UpdatingSettings = true;

            using (new WaitCursor())
            {
                LanguageCode = SharedConfig.UserSettings.Language;

                InitLanguages();

                // The enum value is used directly as the combo box index, so the order of the
                // items must match the order of AppViewModeEnum.
                Settings_AppViewMode.SelectedIndex = (int)SharedConfig.UserSettings.AppViewMode;

                ScanFreeSpace.IsChecked = SharedConfig.UserSettings.ScanFreeSpace;

                if (!SharedConfig.IsBlueCon)
                {

                    LiveUpdate.IsChecked = SharedConfig.GlobalSettings.UpdateCheck.DoCheckOnline;
                    IgnoreCurrentUpdate.IsChecked = SharedConfig.GlobalSettings.UpdateCheck.IgnoreThisUpdate;
                    IgnoreAllUpdates.IsChecked = SharedConfig.GlobalSettings.UpdateCheck.IgnoreAllUpdates;
                    TrayMinimize.IsChecked = SharedConfig.UserSettings.MinimizedToTray;
                    AutoClose.IsChecked = SharedConfig.UserSettings.AutomaticClose;
                    AutoSave.IsChecked = SharedConfig.UserSettings.AutomaticSaveReports;
                    Anonymize.IsChecked = SharedConfig.UserSettings.AnonymizeReports;
                    WriteCompleteLog.IsChecked = SharedConfig.UserSettings.WriteCompleteLog;
                    MaxFiles.IsChecked = SharedConfig.UserSettings.Max10000Files;
                    DelBrowserdata.IsChecked = SharedConfig.UserSettings.AnalyseBrowserData;
                    DelTempWinData.IsChecked = SharedConfig.UserSettings.AnalyseTempWinData;
                    Logging.IsChecked = SharedConfig.GlobalSettings.LogEnabled;

                    PrepareBrowserToDelete();

                    // Non-admin users cannot enable the free-space scan; the warning explains why.
                    // OptionsChangeLogic later sets the enabled state again based on the erase
                    // options.
                    if (!CommonUtilities.UserIsAdministrator)
                    {
                        ScanFreeSpace.IsEnabled = false;
                        AnalysisFreeSpaceWarning.Text = Strings.NoFreeSpaceScanWarningAdmin;
                        AnalysisFreeSpaceWarning.Visibility = Visibility.Visible;
                    }

                    InitMethodList();
                    // If no method matches the stored one, nothing is selected.
                    // UpdateMethodDescription then fails inside its try block, logs the error and
                    // leaves the text empty.
                    foreach (TMethod method in SetStandardMethod.Items)
                    {
                        if (method.Method == SharedConfig.UserSettings.StdMethod)
                            SetStandardMethod.SelectedItem = method;
                    }
                    UpdateMethodDescription();

                    // The Name values are the keys stored in CbLockVolume, not display text.
                    SetUnlockDrive.ItemsSource = new List<ComboBoxItem>
                    {
                        new ComboBoxItem {Content = Strings.Ask, Name = "AlwaysAsk"},
                        new ComboBoxItem {Content = Strings.Ignore, Name = "AlwaysIgnore"},
                        new ComboBoxItem {Content = Strings.Unlock, Name = "AlwaysUnlock"}
                    };
                    foreach (ComboBoxItem item in SetUnlockDrive.Items)
                    {
                        if (item.Name == SharedConfig.UserSettings.CbLockVolume)
                            SetUnlockDrive.SelectedItem = item;
                    }
                }
                else
                {
                    // In BlueCon mode these sections stay collapsed and their controls are never
                    // filled.
                    SettingsLanguagePanel.Visibility = Visibility.Collapsed;
                    LiveUpdateSettings.Visibility = Visibility.Collapsed;
                    AdvancedSettings.Visibility = Visibility.Collapsed;
                    ReportSettings.Visibility = Visibility.Collapsed;
                    AnalysisSettings.Visibility = Visibility.Collapsed;
                    DefaultSettings.Visibility = Visibility.Collapsed;
                    BrowserSettings.Visibility = Visibility.Collapsed;
                    SetUnlockDrivePanel.Visibility = Visibility.Collapsed;
                }

                // These four options are loaded in every mode; OptionsChangeLogic then applies the
                // rules between them to the scan checkbox.
                DelFreeSpace.IsChecked = SharedConfig.UserSettings.EraseFreeSpace;
                DelClusterTips.IsChecked = SharedConfig.UserSettings.EraseClusterTips;
                DelMFT.IsChecked = SharedConfig.UserSettings.EraseMFT;
                UseSolid.IsChecked = SharedConfig.UserSettings.SolidErase;

                OptionsChangeLogic();
            }
            UpdatingSettings = false;
        }
        
        /// <summary>
        /// The first entry is the default language, with an empty Tag. Each localization follows
        /// it, so a culture's combo index is its position in SharedGlobals.Localizations plus one,
        /// which is what the LanguageCode setter relies on.
        /// </summary>
        private void InitLanguages()
        {
            var item = new ComboBoxItem
            {
                Content = MelsaRa.Shared.Lib.UI.Properties.Resources.LanguageUsed_Default,
                Tag = string.Empty
            };

            Settings_Language.Items.Add(item);

            foreach (string culture in SharedGlobals.Localizations)
            {
                var languagename = SettingsBase.GetCultureName(culture);
                item = new ComboBoxItem
                {
                    Content = CapitalizeFirstLetter(languagename),
                    Tag =  culture
                };

                Settings_Language.Items.Add(item);
            }
        }

        /// <summary>
        /// Upper-cases only the first character, so "deutsch" becomes "Deutsch". Null or empty
        /// input is returned as it is.
        /// </summary>
        static string CapitalizeFirstLetter(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            return char.ToUpper(input[0]) + input.Substring(1);
        }

        /// <summary>
        /// The getter returns the Tag of the selected item, or an empty string if nothing is
        /// selected. The setter maps a culture to its index plus one. An unknown code gives IndexOf
        /// -1, so the index becomes 0 and the default entry is selected.
        /// </summary>
        string LanguageCode
        {
            get
            {
                return (Settings_Language.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;
            }
            set
            {
                Settings_Language.SelectedIndex = SharedGlobals.Localizations.IndexOf(value) + 1;
            }
        }

        /// <summary>
        /// Returns true only when the selected view mode differs from the stored one, and stores
        /// the new mode in that case.
        /// </summary>
        private bool UpdateAppViewMode()
        {
            SettingsBase.AppViewModeEnum newAppViewMode = (SettingsBase.AppViewModeEnum)Settings_AppViewMode.SelectedIndex;
            if (SharedConfig.UserSettings.AppViewMode != newAppViewMode)
            {
                SharedConfig.UserSettings.AppViewMode = newAppViewMode;
                return true;
            }
            return false;
        }

        private void InitMethodList()
        {
            // The methods the engine offers, in the order the current screens show them.
            foreach (TMethod method in MelsaRa.SafeErase.WinApp.UI.Operation.EraseJobInfo.AllMethods)
                SetStandardMethod.Items.Add(method);
        }

        /// <summary>
        /// Loads the three browser checkboxes, then scans the internet-file task's child tasks for
        /// installed browsers by name. Any browser that is not found gets its label wrapped in the
        /// NotInstalled format and is disabled. The Edge box counts as installed if either Internet
        /// Explorer or Edge is found. If the task instance is null, all three boxes are disabled. A
        /// disabled box keeps its loaded check state, and SaveSettings writes that state back.
        /// </summary>
        private void PrepareBrowserToDelete()
        {
            bool chromeIsInstalled = false;
            bool ffIsInstalled = false;
            bool ieIsInstalled = false;

            DelEdge.IsChecked = SharedConfig.UserSettings.DelEdge;
            DelChrome.IsChecked = SharedConfig.UserSettings.DelChrome;
            DelFirefox.IsChecked = SharedConfig.UserSettings.DelFirefox;

            if (DeleteInternetFilesTask.Instance != null)
            {
                foreach (var task in DeleteInternetFilesTask.Instance.ChildTasks)
                {
                    if (task.ProgramName == null)
                    {
                        continue;
                    }

                    if ((task.ProgramIsInstalled) && task.ProgramName.ToString().Contains(GlobalsBrowser.BrowserGoogleChromeName))
                        chromeIsInstalled = true;

                    if ((task.ProgramIsInstalled) && task.ProgramName.ToString().Contains(GlobalsBrowser.BrowserMozillaFirefoxName))
                        ffIsInstalled = true;

                    if ((task.ProgramIsInstalled) && (task.ProgramName.ToString().Contains(GlobalsBrowser.BrowserInternetExplorerName) || task.ProgramName.ToString().Contains(GlobalsBrowser.BrowserMicrosoftEdgeName)))                  
                        ieIsInstalled = true;

                }
            }

            if (!chromeIsInstalled)
            {
                DelChrome.Content = string.Format(Strings.NotInstalled, DelChrome.Content);
                DelChrome.IsEnabled = false;
            }
                
            if (!ffIsInstalled)
            {
                DelFirefox.Content = string.Format(Strings.NotInstalled, DelFirefox.Content);
                DelFirefox.IsEnabled = false;
            }
                
            if (!ieIsInstalled)
            {
                DelEdge.Content = string.Format(Strings.NotInstalled, DelEdge.Content);
                DelEdge.IsEnabled = false;
            }
        }
        
        /// <summary>
        /// IsChecked can be null, so the three branches differ. If all three erase options are
        /// false, the scan is forced off and disabled. If any of them is true, the scan is enabled
        /// for BlueCon or an administrator. The last branch covers a mix of null and false values
        /// and behaves like the second.
        /// </summary>
        private void OptionsChangeLogic()
        {
            // disable free space scanning if all options are disabled
            if (DelMFT.IsChecked == false &&
                DelClusterTips.IsChecked == false &&
                DelFreeSpace.IsChecked == false)
            {
                ScanFreeSpace.IsChecked = false;
                ScanFreeSpace.IsEnabled = false;
                AnalysisFreeSpaceWarning.Visibility = Visibility.Visible;
            }
            else if (DelMFT.IsChecked == true ||
                DelClusterTips.IsChecked == true ||
                DelFreeSpace.IsChecked == true)
            {
                // Replaces an indeterminate state with unchecked and keeps any explicit state.
                ScanFreeSpace.IsChecked = ScanFreeSpace.IsChecked ?? false;
                ScanFreeSpace.IsEnabled = SharedConfig.IsBlueCon || CommonUtilities.UserIsAdministrator;
                // The warning is shown exactly when the scan checkbox ends up disabled.
                AnalysisFreeSpaceWarning.Visibility = ScanFreeSpace.IsEnabled ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                ScanFreeSpace.IsChecked = ScanFreeSpace.IsChecked ?? false;
                ScanFreeSpace.IsEnabled = SharedConfig.IsBlueCon || CommonUtilities.UserIsAdministrator;
                AnalysisFreeSpaceWarning.Visibility = ScanFreeSpace.IsEnabled ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void SetStandardMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateMethodDescription();
        }

        /// <summary>
        /// Shared change handler for the option controls; during LoadSettings it does nothing.
        /// </summary>
        private void SettingsChanged(object sender, RoutedEventArgs e)
        {
            if (UpdatingSettings)
                return;

            OptionsChangeLogic();
            UpdateMethodDescription();
        }

        /// <summary>
        /// Looks up a short description for the selected method. If the method has no entry, the
        /// current text is left as it is. A missing selection throws inside the try block, and the
        /// exception is logged instead of being raised.
        /// </summary>
        private void UpdateMethodDescription()
        {
            try
            {
                TMethod selectedMethod = (TMethod)SetStandardMethod.SelectedItem;
                if (MelsaRa.SafeErase.Function.Utilities.Constants.MethodBriefDescriptions.TryGetValue(selectedMethod.Method, out string value))
                    MethodDescription.Text = value;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex,"Error in SettingsDialog",Array.Empty<object>());
            }
        }

        /// <summary>
        /// Asks the user to confirm. ShowDialog returns bool?, and the pattern match treats a null
        /// result like a refusal. The restart starts only on confirmation and only if the worker is
        /// idle; otherwise false is returned and nothing else happens.
        /// </summary>
        private bool HandleLoggingChange()
        {
            string message = Strings.ActivateLogging_Message;
            var customMessageWindow = new CustomMessageWindow(message, false, true);
            if (customMessageWindow.ShowDialog() is bool messageBoxResult)
            {
                if (messageBoxResult)
                {
                    if (!BackgroundWorkerRestartService.IsBusy)
                    {
                        ShowProgress(true);
                        BackgroundWorkerRestartService.RunWorkerAsync();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on the worker thread. Only the Restarted result counts as success; any other result
        /// leaves RestartServiceSuccess false.
        /// </summary>
        private void BackgroundWorkerRestartService_DoWork(object sender, DoWorkEventArgs e)
        {
            using (new WaitCursor())
            {
                RestartServiceSuccess = App.RestartService() == App.ServiceRestartResult.Restarted;
            }
        }

        private void BackgroundWorkerRestartService_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The work is queued on the window's dispatcher at Render priority, so the UI is
            // updated on the UI thread. On failure the dialog stays open with its controls enabled
            // again and shows an error.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                ShowProgress(false);

                if (RestartServiceSuccess)
                {
                    FinishDialog();
                }
                else
                {
                    MessageBoxEx.Show(Strings.RestartServiceFailed, SharedGlobals.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }
        
        /// <summary>
        /// While the restart runs, the main grid is disabled and dimmed to 40% opacity so that no
        /// settings can be changed.
        /// </summary>
        private void ShowProgress(bool value)
        {
            ProgressPanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            MainGrid.IsEnabled = !value;
            MainGrid.Opacity = value ? 0.4 : 1.0;
        }
    }
}
