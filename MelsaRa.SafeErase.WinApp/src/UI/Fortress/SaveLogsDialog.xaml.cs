/*
 * a window that lists drives the logs can be copied to and saves them to the one picked. LoadAsync
 * reads the drive options off the UI thread when the window loads and on refresh. Save_Click
 * copies the logs to the picked drive's root on a background thread and reports the outcome in the
 * result panel. Both go through SetBusy, whose _busy flag blocks Refresh and Save while either
 * runs; UpdateState recomputes Save after every change of busy state or selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Fortress;

// lets the user copy the logs to a drive of his choice.
public partial class SaveLogsDialog : Window
{
    public SaveLogsDialog()
    {
        InitializeComponent();

        RefreshButton.Content = Strings.TotalErase_Refresh;
        CloseButton.Content = Strings.FortressLogs_Close;
        SaveButton.Content = Strings.FortressLogs_SaveButton;

        // drives are read only once the window has loaded, not in the constructor.
        Loaded += async (_, _) => await LoadAsync();
    }

    private bool _busy;

    // put the drives into the list (the first drive is picked). Shows the loading hint
    // while the drives are being read.
    private async Task LoadAsync()
    {
        SetBusy(true);
        DriveList.ItemsSource = null;
        NoDrivesText.Visibility = Visibility.Collapsed;
        // starts empty so a failed read still fills the list with nothing and shows the no-drives
        // text.
        var drives = new List<LogTargetOption>();
        try
        {
            drives = await Task.Run(LogTargetOption.FindAll);
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
        }
        finally
        {
            SetBusy(false);
        }
        DriveList.ItemsSource = drives;
        DriveList.SelectedItem = drives.FirstOrDefault();
        NoDrivesText.Visibility = drives.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // run again here because the first drive was selected after SetBusy(false) last updated
        // Save.
        UpdateState();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        LoadingHint.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        RefreshButton.IsEnabled = !busy;
        UpdateState();
    }

    // keep Save only when a drive is picked and nothing is working
    private void UpdateState()
    {
        SaveButton.IsEnabled = !_busy && DriveList.SelectedItem is LogTargetOption;
    }

    private void DriveList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateState();

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void DriveList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // a double-click saves only when Save could be clicked, so it cannot start a second copy
        // while one runs.
        if (SaveButton.IsEnabled)
        {
            Save_Click(sender, e);
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // does nothing when no drive is picked or the picked option has no Root.
        if (DriveList.SelectedItem is not LogTargetOption option || option.Root is not { } root)
        {
            return;
        }

        SetBusy(true);
        ResultPanel.Visibility = Visibility.Collapsed;
        try
        {
            var result = await Task.Run(() => FortressLogs.SaveTo(root));
            ResultPanel.Status = result.Success ? InfoPanelStatus.Ok : InfoPanelStatus.Warning;
            // e.g. Copied 3 with one failed file gives the partly-saved text, listing each failure
            // on its own line; 0 copied and 0 failed gives the nothing-to-save text.
            ResultPanel.Text = result.Success ? string.Format(Strings.FortressLogs_Saved, result.Copied, result.Folder)
                : result.Copied == 0 && result.Failed.Count == 0 ? Strings.FortressLogs_NothingToSave
                : string.Format(Strings.FortressLogs_PartlySaved, result.Copied, result.Folder, string.Join(Environment.NewLine, result.Failed));
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
            ResultPanel.Status = InfoPanelStatus.Error;
            ResultPanel.Text = string.Format(Strings.FortressLogs_SaveFailed, root, ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
        // hidden at the start of the save so an old result is not shown during the copy.
        ResultPanel.Visibility = Visibility.Visible;
    }
}
