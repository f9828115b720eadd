/*
 * Drives a page with two cards: one shows the state of the boot-time erase environment, the other
 * starts a whole-PC erase that only runs inside it. UpdateCards reads FortressModeService,
 * SharedConfig and ErasePolicy on every call and rewrites the card properties from scratch.
 * RefreshAsync probes in the background and redraws both before and after the probe. The fortress
 * card's three buttons are fixed relay commands that call delegate fields, which SetActions swaps
 * for each state. A total erase runs through guards, a dialog, a log run and the task queue before
 * it is handed to the main window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Configuration.Settings;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.SafeErase.WinApp.UI.Fortress;

/// <summary>
/// Shows the state of the boot-time erase environment and the card that erases the entire PC from inside it.
/// </summary>
public partial class FortressView : UserControl, INavigationPage
{
    /// <summary>
    /// Bound as the ItemsSource, so the page shows the fortress card first and the total-erase card
    /// second.
    /// </summary>
    private readonly ObservableCollection<FortressCardViewModel> _cards = [];
    private readonly FortressCardViewModel _fortress;
    private readonly FortressCardViewModel _totalErase;
    /// <summary>
    /// Read only when a button is clicked; a null field makes that button do nothing.
    /// </summary>
    private Action? _primaryAction;
    private Action? _secondaryAction;
    private Action? _tertiaryAction;
    /// <summary>
    /// _checking is true while a probe runs and stops a second probe from overlapping it; _removing
    /// is true while a removal runs and disables the fortress action.
    /// </summary>
    private bool _checking;
    private bool _removing;

    public FortressView()
    {
        InitializeComponent();

        // The lambdas read the delegate fields at click time, so later SetActions calls change
        // what the buttons do without replacing the commands.
        _fortress = new FortressCardViewModel(
            "pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/fortress-mode-56.png",
            Strings.Fortress_Title,
            string.Format(Strings.Fortress_Text, Strings.ApplicationName),
            new RelayCommand(() => _primaryAction?.Invoke()),
            new RelayCommand(() => _secondaryAction?.Invoke()),
            new RelayCommand(() => _tertiaryAction?.Invoke()));

        // The third command is null, so this card has no tertiary action.
        _totalErase = new FortressCardViewModel(
            "pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/pc-56.png|pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/erase-overlay-56.png",
            Strings.TotalErase_Title,
            Strings.TotalEraseCard_Text,
            new RelayCommand(OpenTotalErase),
            new RelayCommand(SaveLogs),
            null);

        _cards.Add(_fortress);
        _cards.Add(_totalErase);
        Cards.ItemsSource = _cards;
        // This first draw uses whatever state the service already holds; no probe has run yet.
        UpdateCards();
    }

    public int HelpTopicId => 213;

    /// <summary>
    /// Redraws at once from the cached state, then starts a probe without awaiting it; RefreshAsync
    /// catches and logs probe errors itself.
    /// </summary>
    public void OnNavigatedTo(object parameter)
    {
        UpdateCards();
        _ = RefreshAsync();
    }

    public bool CanNavigateAway() => true;

    private void UpdateCards()
    {
        UpdateFortressCard();
        UpdateTotalEraseCard();
    }

    private void UpdateFortressCard()
    {
        var card = _fortress;
        var state = FortressModeService.GetState();
        var text = string.Format(Strings.Fortress_Text, Strings.ApplicationName);

        // Shared defaults are set first, so each branch only overrides what differs. Clearing the
        // actions here stops a handler left over from an earlier state from still being clickable.
        card.IsBusy = _checking || _removing;
        card.IsActionEnabled = !_removing;
        card.ActionKind = FortressActionKind.Primary;
        card.Text = text;
        card.Details = Array.Empty<FortressDetail>();
        SetActions(null, null, null);

        // Checked before trial and admin, so inside the environment the card always reads active
        // and its button stays disabled.
        if (FortressModeService.IsOffline)
        {
            card.PillText = Strings.Fortress_Pill_Active;
            card.PillTone = PillTone.Success;
            card.ActionText = Strings.Fortress_Action;
            card.IsActionEnabled = false;
            card.Hint = Strings.Fortress_Hint_Running;
            return;
        }

        if (SharedConfig.IsTrial)
        {
            card.PillText = Strings.Fortress_Pill_NotAvailable;
            card.PillTone = PillTone.Neutral;
            SetActions((Strings.Fortress_Action, FortressModeService.ShowDialog), null, null);
            card.Hint = Strings.Fortress_Hint_Trial;
            return;
        }

        // Without admin rights the probed status is never shown; the only action offered restarts
        // the app.
        if (!CommonUtilities.UserIsAdministrator)
        {
            card.PillText = Strings.Fortress_Pill_Unknown;
            card.PillTone = PillTone.Neutral;
            SetActions((Strings.Fortress_Action_RestartAsAdmin, () => ((App)Application.Current).RestartApp(true)), null, null);
            card.Hint = Strings.Fortress_Hint_Unknown;
            return;
        }

        switch (state.Status)
        {
            case FortressModeStatus.Ready:
                card.PillText = Strings.Fortress_Pill_Ready;
                card.PillTone = PillTone.Success;
                card.Text = string.Format(Strings.Fortress_Text_Ready, Strings.ApplicationName);
                card.Details = BuildDetails(state);
                SetActions(
                    (Strings.Fortress_Action, RestartIntoFortressMode),
                    (Strings.Fortress_Action_Rebuild, OpenDialog),
                    (Strings.Fortress_Action_Remove, RemoveFortressMode));
                card.Hint = Strings.Fortress_Hint;
                return;

            // Unlike Ready, this state offers no restart button, only rebuild and remove.
            case FortressModeStatus.UpdateRecommended:
                card.PillText = Strings.Fortress_Pill_UpdateRecommended;
                card.PillTone = PillTone.Warning;
                card.Text = string.Format(
                    state.UpdateReason == FortressModeUpdateReason.VersionUnknown ? Strings.Fortress_Text_VersionUnknown : Strings.Fortress_Text_Outdated,
                    Strings.ApplicationName);
                card.Details = BuildDetails(state);
                SetActions(
                    (Strings.Fortress_Action_Rebuild, OpenDialog),
                    (Strings.Fortress_Action_Remove, RemoveFortressMode),
                    null);
                card.Hint = Strings.Fortress_Hint_Build;
                return;

            case FortressModeStatus.NotConfigured:
                card.PillText = Strings.Fortress_Pill_NotConfigured;
                card.PillTone = PillTone.Neutral;
                SetActions((Strings.Fortress_Action_SetUp, OpenDialog), null, null);
                // The hint depends on whether Windows RE is enabled, which BuildDetails also
                // reports for the other states.
                card.Hint = state.WindowsReEnabled ? Strings.Fortress_Hint_Build : Strings.Fortress_Hint_ReDisabled;
                return;

            // Covers every other status. Only this branch also disables the button while a probe
            // is running, and it then shows the checking hint.
            default:
                card.PillText = Strings.Fortress_Pill_Unknown;
                card.PillTone = PillTone.Neutral;
                SetActions((Strings.Fortress_Action_SetUp, OpenDialog), null, null);
                card.IsActionEnabled = !_checking && !_removing;
                card.Hint = _checking ? Strings.Fortress_Hint_Checking : Strings.Fortress_Hint_Build;
                return;
        }
    }

    /// <summary>
    /// A null tuple leaves both the delegate and the label null. The primary label falls back to an
    /// empty string instead of null.
    /// </summary>
    private void SetActions((string Text, Action Action)? primary, (string Text, Action Action)? secondary, (string Text, Action Action)? tertiary)
    {
        _primaryAction = primary?.Action;
        _secondaryAction = secondary?.Action;
        _tertiaryAction = tertiary?.Action;

        _fortress.ActionText = primary?.Text ?? string.Empty;
        _fortress.SecondaryText = secondary?.Text;
        _fortress.TertiaryText = tertiary?.Text;
    }

    /// <summary>
    /// Builds four rows, and any missing value shows a placeholder. For example, a null
    /// LastUpdatedUtc shows "not available", while a set one is converted to local time in the
    /// short "g" date and time pattern.
    /// </summary>
    private static List<FortressDetail> BuildDetails(FortressModeState state) =>
    [
        new FortressDetail(Strings.Fortress_Detail_Version, state.Version ?? Strings.Fortress_Value_Unknown),
        new FortressDetail(Strings.Fortress_Detail_WindowsRe, state.WindowsReEnabled ? Strings.Fortress_Value_WindowsReEnabled : Strings.Fortress_Value_WindowsReDisabled),
        new FortressDetail(Strings.Fortress_Detail_Location, string.IsNullOrEmpty(state.InstallPath) ? Strings.Fortress_Value_NotAvailable : state.InstallPath),
        new FortressDetail(Strings.Fortress_Detail_LastUpdated, state.LastUpdatedUtc is { } updated ? updated.ToLocalTime().ToString("g") : Strings.Fortress_Value_NotAvailable),
    ];

    /// <summary>
    /// The button is enabled only when offline. The policy check runs afterwards and overrides
    /// this, so a prohibited disk erase stays disabled and drawn as non-destructive even offline.
    /// </summary>
    private void UpdateTotalEraseCard()
    {
        var offline = FortressModeService.IsOffline;

        _totalErase.PillText = offline ? Strings.TotalEraseCard_Pill_Ready : Strings.TotalEraseCard_Pill_OnlyFortress;
        _totalErase.PillTone = offline ? PillTone.Success : PillTone.Warning;
        _totalErase.ActionText = Strings.TotalEraseCard_Action;
        _totalErase.ActionKind = offline ? FortressActionKind.Destructive : FortressActionKind.Secondary;
        _totalErase.IsActionEnabled = offline;
        _totalErase.Hint = offline ? Strings.TotalEraseCard_Hint_Ready : Strings.TotalEraseCard_Hint;

        if (!ErasePolicy.IsAllowed(ErasePolicy.Kind.Disk, null))
        {
            _totalErase.IsActionEnabled = false;
            _totalErase.ActionKind = FortressActionKind.Secondary;
            _totalErase.Hint = Strings.ProhibitedByPolicy;
        }

        // Uses SharedConfig.IsFortressMode, a separate flag from IsOffline, to decide whether the
        // save-logs button appears.
        _totalErase.SecondaryText = SharedConfig.IsFortressMode ? Strings.FortressLogs_Save : null;
    }

    private async Task RefreshAsync()
    {
        // If a probe is already running or detection is unavailable, this only redraws from the
        // cached state.
        if (_checking || !FortressModeService.CanDetect)
        {
            UpdateCards();
            return;
        }

        _checking = true;
        // Redraws with _checking set so the card shows busy before the probe starts.
        UpdateCards();
        try
        {
            // The probe runs on the thread pool. Apply runs after the await, and a null result
            // leaves the cached state unchanged.
            var probe = await Task.Run(() => FortressModeService.Probe());
            if (probe is { } result)
            {
                FortressModeService.Apply(result);
            }
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
        }
        finally
        {
            _checking = false;
            // Runs even when the probe throws, so the busy state is always cleared.
            UpdateCards();
        }
    }

    /// <summary>
    /// Declared async void so it can be stored as an Action. It refreshes after the dialog to pick
    /// up any change the dialog made.
    /// </summary>
    private async void OpenDialog()
    {
        FortressModeService.ShowDialog();
        await RefreshAsync();
    }

    private async void RestartIntoFortressMode()
    {
        // Refreshes only when the restart call returns false.
        if (!FortressModeService.RestartIntoFortressMode())
        {
            await RefreshAsync();
        }
    }

    private async void RemoveFortressMode()
    {
        // Falls back to PayloadDirectory when the state has no install path, so the confirmation
        // always names a location.
        var path = FortressModeService.GetState().InstallPath ?? FortressModeService.PayloadDirectory;
        if (MessageBoxEx.Show(string.Format(Strings.Fortress_Remove_Confirm, path), Strings.Fortress_Title, MessageBoxButton.YesNo, MessageBoxImage.Question, false) != MessageBoxResult.Yes)
        {
            return;
        }

        LoggingService.WriteToLog("Remove Fortress Mode");
        _removing = true;
        UpdateCards();

        var removed = false;
        try
        {
            // If Remove throws, removed stays false and the failure message appears after the
            // refresh.
            removed = await Task.Run(() => FortressModeRemoval.Remove());
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
        }
        finally
        {
            // Runs whatever the outcome. _removing is cleared before RefreshAsync so that the
            // refresh's redraws show the actions enabled again.
            FortressModeService.Forget();
            _removing = false;
        }

        await RefreshAsync();
        if (!removed)
        {
            MessageBoxEx.Show(Strings.Fortress_Remove_Failed, Strings.Fortress_Title, MessageBoxButton.OK, MessageBoxImage.Warning, false);
        }
    }

    private void OpenTotalErase()
    {
        // Returns silently because the card keeps this button disabled outside the environment.
        if (!FortressModeService.IsOffline)
        {
            return;
        }

        // Checked again at click time because the card may have been drawn before the policy
        // changed.
        if (!ErasePolicy.IsAllowed(ErasePolicy.Kind.Disk, null))
        {
            MessageBoxEx.Show(Strings.ProhibitedByPolicy, Strings.TotalErase_Title, MessageBoxButton.OK, MessageBoxImage.Warning, false);
            return;
        }

        if (SharedConfig.IsTrial)
        {
            new NotAvailableInTrialDialog(SharedGlobals.OpenBuyNow, null, null, null).ShowDialog();
            return;
        }

        if (!EraseWarnings.MayStartErase())
        {
            return;
        }

        var dialog = new TotalEraseDialog { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var task = DiskEraseTask.Instance;
        if (task is null)
        {
            // The dialog's network session would have no user, so it is disposed here.
            dialog.NetworkSession?.Dispose();
            return;
        }

        LoggingService.WriteToLog("Erase entire PC");
        // A network share takes precedence over a local target.
        var logs = dialog.NetworkSession is { } share
            ? BeginShareLogRun(share)
            : BeginLogRun(dialog.LogTargetRoot, dialog.LogTargetVolume);
        // Null means the user declined the in-memory fallback, so the erase is cancelled. The
        // share was already disposed in BeginShareLogRun.
        if (logs is null)
        {
            return;
        }

        // Clears the queue and the earlier selection first. If UserSelectedEraseTargets is null,
        // no disks are added.
        TasksToExecute.Clear();
        task.ClearSelectedObjects();
        foreach (var disk in dialog.SelectedDisks)
        {
            task.UserSelectedEraseTargets?.Add(disk);
        }

        dialog.ApplyErasureDetails(task);
        // If the task can't be queued, the selection is cleared and the share is closed before
        // returning.
        if (!TasksToExecute.Add(task))
        {
            task.ClearSelectedObjects();
            FortressLogs.CloseShare();
            return;
        }

        MainWindow.Instance?.StartEraseOperation(new EraseOperationRequest(SharedConfig.UserSettings.StdMethod, dialog.AllSsd, false, false, true) { Logs = logs });
    }

    /// <summary>
    /// A null root means logs are kept in memory.
    /// </summary>
    private static FortressLogRun? BeginLogRun(string? targetRoot, string? volumeName)
    {
        if (targetRoot is null)
        {
            return FortressLogs.BeginRunInMemory();
        }

        try
        {
            // Compares the volume name case-insensitively with the one recorded when the target
            // was offered. A mismatch throws, so it takes the same prompt path as a write failure.
            if (volumeName is not null && !string.Equals(FileSystemLinks.GetVolumeName(targetRoot), volumeName, StringComparison.OrdinalIgnoreCase))
            {
                throw new System.IO.IOException(string.Format(Strings.FortressLogs_TargetChanged, targetRoot));
            }

            return FortressLogs.BeginRun(targetRoot);
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
            // Answering No returns null, which cancels the erase in OpenTotalErase; answering Yes
            // falls back to logs kept in memory.
            if (MessageBoxEx.Show(string.Format(Strings.FortressLogs_TargetFailed, targetRoot, ex.Message), Strings.TotalErase_Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, false) != MessageBoxResult.Yes)
            {
                return null;
            }

            return FortressLogs.BeginRunInMemory();
        }
    }

    private static FortressLogRun? BeginShareLogRun(NetworkLogSession share)
    {
        try
        {
            return FortressLogs.BeginRunOnShare(share);
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
            // The share is disposed before the prompt, so the in-memory fallback does not use it.
            share.Dispose();
            if (MessageBoxEx.Show(string.Format(Strings.FortressLogs_TargetFailed, share.Path, ex.Message), Strings.TotalErase_Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, false) != MessageBoxResult.Yes)
            {
                return null;
            }

            return FortressLogs.BeginRunInMemory();
        }
    }

    private void SaveLogs()
    {
        // Owned by this view's window, so the dialog stays on top of it.
        new SaveLogsDialog { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}
