/*
 * Shows the tool entries (analysis scan, fortress mode, total erase and reports) and gates each
 * one by trial license, administrator rights and whether fortress or BlueCon mode is active. On
 * load it sets up the shared main-window toolbar, sets button availability through RefreshLicense,
 * and shows either the fortress-mode button or the total-erase button. The analysis and
 * total-erase handlers clear the shared task list before navigating to their page. Fortress mode
 * builds a parameter object whose callback writes the exclusive-mode identifier and version back
 * into the global settings and saves them.
 */
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.FortressMode.Logic;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;


namespace MelsaRa.SafeErase.WinApp
{
    /// <summary>
    /// Interaction logic for ToolsPage.xaml
    /// </summary>
    public partial class ToolsPage : Page
    {
        public ToolsPage()
        {
            InitializeComponent();
            // The page registers itself in a static field so MainWindow can reach the current
            // instance, and the finalizer clears it again if it still refers to this page.
            MainWindow.ToolsPageInstance = this;
        }
        /// <summary>
        /// The reference check stops a collected older page from clearing the field after a newer
        /// page has already replaced it.
        /// </summary>
        ~ToolsPage()
        {
            if (ReferenceEquals(MainWindow.ToolsPageInstance, this))
                MainWindow.ToolsPageInstance = null;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Availability is recomputed each time the page loads, so button states follow the
            // current license and rights.
            RefreshLicense();

            if (MainWindow.Instance != null)
            {
                if (MainWindow.Instance != null)
                {
                    MainWindow.Instance.ToolbarControl.SetBackButton(true);
                    MainWindow.Instance.ToolbarControl.Title = Strings.ToolsListControl_Title;
                    MainWindow.Instance.ToolbarControl.Explanation = Strings.ToolsListControl_Explanation;
                    MainWindow.Instance.ToolbarControl.ShowTools = false;
                }
            }

            // Adjust buttons to FortressMode or BlueCon mode
            AnalysisButton.IsEnabled = !SharedConfig.IsFortressMode;
            // In fortress or BlueCon mode, total erase takes the place of fortress mode. For
            // example, with IsBlueCon true and IsFortressMode false, the fortress button is
            // collapsed, total erase is visible, and analysis stays enabled because only fortress
            // mode disables it.
            FortressModeButton.Visibility = (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon) ? Visibility.Collapsed : Visibility.Visible;
            TotalEraseButton.Visibility = (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon) ? Visibility.Visible : Visibility.Collapsed;
        }

        public static int HelpTopicId => 210;

        private async void AnalysisButton_Click(object sender, RoutedEventArgs e)
        {
            // When all three analysis options are off, a scan would have nothing to do, so a
            // message naming the analysis settings is shown and the handler returns without
            // navigating.
            if (!SharedConfig.UserSettings.AnalyseBrowserData
                && !SharedConfig.UserSettings.AnalyseTempWinData
                && !SharedConfig.UserSettings.ScanFreeSpace)
            {
                CustomMessageWindow warningNothingSelected = new CustomMessageWindow(string.Format(Strings.NothingSelected, Strings.AnalysisSettings), false, false);
                warningNothingSelected.Show();
                return;
            }

            // The button stays disabled while waiting and is re-enabled in finally, even if
            // navigation throws.
            AnalysisButton.IsEnabled = false;
            try
            {
                // Wait until instance creation has finished
                if (App.CreatingInstances)
                {
                    using (new WaitCursor())
                    {
                        // The polling runs on a pool thread in 100 ms steps so the UI thread stays
                        // responsive under the wait cursor. It completes once
                        // App.CreatingInstances becomes false.
                        await Task.Run(() =>
                        {
                            while (App.CreatingInstances)
                                System.Threading.Thread.Sleep(100);
                        });
                    }
                }

                Services.Migration.LoggingService.WriteToLog("Go to Analyze");
                // Tasks left over from an earlier run are cleared so the scan page starts with an
                // empty task list.
                Function.Tasks.TasksToExecute.Clear();
                NavigationService.Navigate(new ScanPage());
            }
            finally
            {
                AnalysisButton.IsEnabled = true;
            }
        }

        private void FortressModeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The trial check comes before the admin check, so a trial user without admin
                // rights sees the trial dialog; RefreshLicense uses the same order.
                if (SharedConfig.IsTrial)
                {
                    // Show dialog "not available in trial mode"
                    var ch = new MelsaRa.Shared.Lib.UI.Dialogs.NotAvailableInTrialDialog(
                        SharedGlobals.OpenBuyNow, null, null, null);
                    ch.ShowDialog();

                    return;
                }
                else if (!CommonUtilities.UserIsAdministrator)
                {
                    // Either answer returns without opening fortress mode; only Yes calls
                    // RestartApp(true).
                    if (MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.Show(Strings.Msg_RestartAsAdmin, Strings.Msg_RestartAsAdmin_Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, false) == MessageBoxResult.Yes)
                    {
                        ((App)Application.Current).RestartApp(true);
                    }
                    return;
                }

                // The current exclusive-mode identifier and version are passed in, and
                // SaveSettingsCallback receives the parameter object back so the values it then
                // holds can be stored. The settings files go along as additional program files.
                var fortressModeParameters = new FortressModeParameters()
                {
                    SaveSettingsCallback = SaveSettingsCallback,
                    ExclusiveModeIdentifier = SharedConfig.GlobalSettings.ExclusiveModeIdentifier,
                    ExclusiveModeVersion = SharedConfig.GlobalSettings.ExclusiveModeVersion,
                    CopyDotNet = true,
                    ProductName = Strings.ApplicationName,
                    FortressMode = Strings.FortressMode,
                    ProductShort = SharedGlobals.ProductShort,
                    REProductStartPath = SharedGlobals.REProductStartPath,
                    ProductGlobalDataDirectory = SharedGlobals.ProductGlobalDataDirectory,
                    HelpID = 213,
                    AdditionalProgramFiles = SharedConfig.GetSettingsFiles()
                };

                FortressModeControl.ShowDialog(fortressModeParameters);
            }
            catch
            { }
        }

        /// <summary>
        /// Copies both exclusive-mode values from the parameters into the global settings and
        /// persists them with Save(false).
        /// </summary>
        private void SaveSettingsCallback(FortressModeParameters fortressModeParameters)
        {
            SharedConfig.GlobalSettings.ExclusiveModeIdentifier = fortressModeParameters.ExclusiveModeIdentifier;
            SharedConfig.GlobalSettings.ExclusiveModeVersion = fortressModeParameters.ExclusiveModeVersion;
            SharedConfig.GlobalSettings.Save(false);
        }

        private void ReportsButton_AddClick(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no main window instance exists.
            MainWindow.Instance?.OpenReports();
        }

        private void TotalEraseButton_AddClick(object sender, RoutedEventArgs e)
        {
            // Uses the same trial-then-admin gate as fortress mode before navigating to the total
            // erase page.
            if (SharedConfig.IsTrial)
            {
                var ch = new MelsaRa.Shared.Lib.UI.Dialogs.NotAvailableInTrialDialog(
                    SharedGlobals.OpenBuyNow, null, null, null);
                ch.ShowDialog();
                return;
            }
            else if (!CommonUtilities.UserIsAdministrator)
            {
                if (MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.Show(Strings.Msg_RestartAsAdmin, Strings.Msg_RestartAsAdmin_Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, false) == MessageBoxResult.Yes)
                {
                    ((App)Application.Current).RestartApp(true);
                }
                return;
            }

            Services.Migration.LoggingService.WriteToLog("Go to TotalErase");
            // As with analysis, the shared task list is emptied before the total erase page is
            // created.
            Function.Tasks.TasksToExecute.Clear();
            NavigationService.Navigate(new TotalErasePage());
        }

        public void RefreshLicense()
        {
            // The branches are checked in order (trial, admin rights, fortress mode) and the first
            // match wins. In fortress mode only the fortress button is set, to AlreadyEntered, and
            // total erase keeps whatever state it had. Any exception is swallowed, leaving the
            // buttons as they were.
            try
            {
                if (SharedConfig.IsTrial)
                {
                    // Disabled for the trial
                    FortressModeButton.SetAvailability(DashboardButton.AvailabilityEnum.NotAvailableInTrial);
                    TotalEraseButton.SetAvailability(DashboardButton.AvailabilityEnum.NotAvailableInTrial);
                }
                else if (!CommonUtilities.UserIsAdministrator)
                {
                    // Disabled for lack of admin privilege
                    FortressModeButton.SetAvailability(DashboardButton.AvailabilityEnum.NotAvailableForLackOfAdminPrivilege);
                    TotalEraseButton.SetAvailability(DashboardButton.AvailabilityEnum.NotAvailableForLackOfAdminPrivilege);
                }
                else if (SharedConfig.IsFortressMode)
                {
                    FortressModeButton.SetAvailability(DashboardButton.AvailabilityEnum.AlreadyEntered);
                }
                else
                {
                    FortressModeButton.SetAvailability(DashboardButton.AvailabilityEnum.Available);
                    TotalEraseButton.SetAvailability(DashboardButton.AvailabilityEnum.Available);
                }
            }
            catch
            { }
        }
    }
}
