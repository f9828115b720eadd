/*
 * Serves as the start dashboard: each button click checks trial status, administrator rights or
 * settings, clears the shared TasksToExecute list and navigates the main frame to the matching
 * erase page. On each load, RefreshLicense sets the availability of the two pro buttons, the main
 * window toolbar is reset and the frame's back history is emptied, so Start becomes the root of
 * navigation. The browser and Windows program data buttons wait in the background until
 * App.CreatingInstances turns false before they navigate. The page publishes itself through
 * MainWindow.StartPageInstance for the rest of its lifetime.
 */
using Microsoft.Win32;
using MelsaRa.License.RegWizardLib;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Language;
using MelsaRa.SafeErase.Function.Licenser;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.Web;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Support;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.SafeErase.WinApp
{      
    public partial class StartPage : Page
    {
        /// <summary>
        /// Fixed help topic number for this page; it is static, so it can be read without creating
        /// a page.
        /// </summary>
        public static int HelpTopicId { get => 200; }

        public StartPage()
        {
            InitializeComponent();
            // The page registers itself so other code can reach it; the finalizer clears the
            // reference again if it still points to this page.
            MainWindow.StartPageInstance = this;
        }

        /// <summary>
        /// The reference is cleared only while it still points to this page, so collecting an older
        /// StartPage never clears a newer one that registered later.
        /// </summary>
        [SuppressMessage("Style", "IDE0022:Use expression body for methods", Justification = "Destructor")]
        ~StartPage()
        {
            if (ReferenceEquals(MainWindow.StartPageInstance, this))
                MainWindow.StartPageInstance = null;
        }

        /// <summary>
        /// Runs on every load, including returns from other pages; button availability is refreshed
        /// first, then the toolbar is set up, then the history is cleared.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshLicense();

            if (MainWindow.Instance != null)
            {
                if (MainWindow.Instance != null)
                {
                    MainWindow.Instance.ToolbarControl.SetBackButton(false);
                    MainWindow.Instance.ToolbarControl.Title = Strings.Start_Title;
                    MainWindow.Instance.ToolbarControl.Explanation = Strings.Start_Explanation;
                    // The tools entry in the toolbar is hidden while fortress mode is on.
                    MainWindow.Instance.ToolbarControl.ShowTools = !SharedConfig.IsFortressMode;
                    // Resetting this flag each time the start page loads lets the main window show
                    // its warning again on the next flow.
                    MainWindow.Instance.WarningAlreadyShown = false;
                }
            }

            clearHistory();

            // This runs after the buttons are set up, so in fortress or BlueCon mode these two
            // buttons stay disabled even though the click handlers would otherwise re-enable them.
            if(SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
            {
                DelBrowserDataButton.IsEnabled = false;
                DelWinProgDataButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Removes back entries until none are left; when there is no main window, the ?? false
        /// ends the loop at once instead of throwing.
        /// </summary>
        public static void clearHistory()
        {
            while (MainWindow.Instance?._mainFrame.NavigationService.CanGoBack ?? false)
                MainWindow.Instance?._mainFrame.NavigationService.RemoveBackEntry();
        }

        private void DelFilesButton_Click(object sender, RoutedEventArgs e)
        {
            LoggingService.WriteToLog("Go to DelFiles");
            
            // The task list is emptied before navigating, so the next page starts fresh and no
            // tasks carry over from an earlier flow.
            TasksToExecute.Clear();
            
            NavigationService.Navigate(new DelFilesPage());
        }

        private async void DelBrowserDataButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button stops repeated clicks from queuing several navigations; the
            // finally block re-enables it even if the wait or the navigation throws.
            DelBrowserDataButton.IsEnabled = false;
            try
            {
                // While App is still creating instances, the flag is polled every 100 ms on a
                // thread-pool thread, so the UI thread stays responsive under the wait cursor and
                // navigation starts only once the flag is false.
                if (App.CreatingInstances)
                {
                    using (new WaitCursor())
                    {
                        await Task.Run(() =>
                        {
                            while (App.CreatingInstances)
                                Thread.Sleep(100);
                        });
                    }
                }
                LoggingService.WriteToLog("Go to DelBrowserData");

                TasksToExecute.Clear();

                NavigationService.Navigate(new DelBrowserDataPage());
            }
            finally
            {
                DelBrowserDataButton.IsEnabled = true;
            }
        }

        private async void DelWinProgDataButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same guard-and-wait pattern as the browser data button, but leads to the
            // Windows program data page.
            DelWinProgDataButton.IsEnabled = false;
            try
            { 
                if (App.CreatingInstances)
                {
                    using (new WaitCursor())
                    {
                        await Task.Run(() =>
                        {
                            while (App.CreatingInstances)
                                Thread.Sleep(100);
                        });
                    }
                }
                LoggingService.WriteToLog("Go to DelWinProgData");

                TasksToExecute.Clear();

                NavigationService.Navigate(new DelWinProgDataPage());
            }
            finally
            {
                DelWinProgDataButton.IsEnabled = true;
            }
        }

        private void DelDrivesButton_Click(object sender, RoutedEventArgs e)
        {
            // The order of checks is trial first, then administrator rights, then navigation; a
            // trial user never sees the restart prompt.
            if (SharedConfig.IsTrial == true)
            {
                NotAvailableInTrialDialog dialog = new NotAvailableInTrialDialog(SharedGlobals.OpenBuyNow);
                dialog.ShowDialog();
            }
            else if (!CommonUtilities.UserIsAdministrator)
            {
                var button = MessageBoxEx.Show(Strings.Msg_RestartAsAdmin, Strings.Msg_RestartAsAdmin_Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Answering Yes calls RestartApp(true); answering No leaves the user on the start
                // page with nothing changed.
                if (button == MessageBoxResult.Yes)
                {
                    ((App)Application.Current).RestartApp(true);
                }
            }
            else
            {
                LoggingService.WriteToLog("Go to DelDrives");

                TasksToExecute.Clear();

                NavigationService.Navigate(new DelDrivesPage());
            }
        }

        private void DelFreeSpaceButton_Click(object sender, RoutedEventArgs e)
        {
            if (SharedConfig.IsTrial == true)
            {
                NotAvailableInTrialDialog dialog = new NotAvailableInTrialDialog(SharedGlobals.OpenBuyNow);
                dialog.ShowDialog();
            }
            else if (!CommonUtilities.UserIsAdministrator)
            {
                var button = MessageBoxEx.Show(Strings.Msg_RestartAsAdmin, Strings.Msg_RestartAsAdmin_Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (button == MessageBoxResult.Yes)
                {
                    ((App)Application.Current).RestartApp(true);
                }
            }
            else
            {
                //if nothing is selected for erasing (free space, cluster tips, MFT), then show a dialog
                if (((!SharedConfig.UserSettings.EraseFreeSpace || !CommonUtilities.UserIsAdministrator) && !SharedConfig.UserSettings.EraseClusterTips && !SharedConfig.UserSettings.EraseMFT))
                {
                    var message = new CustomMessageWindow(string.Format(Strings.NothingSelected, Strings.Pro), false);
                    message.Show();
                }
                else
                {
                    LoggingService.WriteToLog("Go to DelFreeSpace");

                    TasksToExecute.Clear();

                    NavigationService.Navigate(new DelFreeSpacePage());
                }
            }
        }

        public void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            this.Refresh();
        }
        private void ToolsButton_AddClick(object sender, RoutedEventArgs e)
        {
            LoggingService.WriteToLog("Go to Tools");

            NavigationService.Navigate(new ToolsPage());
        }

        /// <summary>
        /// Uses the same order of checks as the click handlers: trial marks both pro buttons
        /// Disabled, a non-administrator gets NeedAdmin, and otherwise both are Available.
        /// </summary>
        public void RefreshLicense()
        {
            try
            {
                if (SharedConfig.IsTrial == true)
                {
                    //Trial not available for pro features
                    DelDrivesButton.SetAvailability(Shared.Lib.UI.Controls.DashboardButton.AvailabilityEnum.Disabled);
                    DelFreeSpaceButton.SetAvailability(Shared.Lib.UI.Controls.DashboardButton.AvailabilityEnum.Disabled);
                }
                else if (!CommonUtilities.UserIsAdministrator)
                {
                    //Show NeedAdmin
                    DelDrivesButton.SetAvailability(Shared.Lib.UI.Controls.DashboardButton.AvailabilityEnum.NeedAdmin);
                    DelFreeSpaceButton.SetAvailability(Shared.Lib.UI.Controls.DashboardButton.AvailabilityEnum.NeedAdmin);
                }
                else
                {
                    DelDrivesButton.SetAvailability(Shared.Lib.UI.Controls.DashboardButton.AvailabilityEnum.Available);
                    DelFreeSpaceButton.SetAvailability(Shared.Lib.UI.Controls.DashboardButton.AvailabilityEnum.Available);
                }
            }
            catch
            {
                return;
            }
        }
    }
}
