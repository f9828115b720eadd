using System.Collections.ObjectModel;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.SafeErase.WinApp.UI.Dialogs;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.Shared.Lib.UI.Controls;
using static MelsaRa.SafeErase.Function.ServiceInterface;

namespace MelsaRa.SafeErase.WinApp.UI.Fortress;

public partial class TotalEraseDialog
{
    private readonly List<TotalEraseDiskRow> _rows = [];

    // The drives that can hold the logs, captured when the disks are loaded.
    private List<LogTargetOption> _targets = [];

    // What the log target box holds: the drives that stay after the erasure,
    // then the network share and the "no target" entry.
    private readonly ObservableCollection<LogTargetOption> _targetOptions = [];

    private bool _confirmStep;
    private bool _loading;
    private ErasureDetailsPanel? _details;

    public TotalEraseDialog()
    {
        InitializeComponent();
        var defaults = NetworkLogDefaults.ForThisComputer();
        SharePathBox.Text = defaults.Share ?? string.Empty;
        ShareUserBox.Text = defaults.User ?? string.Empty;
        ShareHint.Text = string.Format(Strings.TotalErase_Share_Hint,
            SharedGlobals.LogsFolderName);

        // A connection the dialog made is dropped unless the dialog was confirmed.
        Closed += (_, _) =>
        {
            // Only a confirmed dialog hands NetworkSession to the caller. Any other close,
            // including Cancel, disconnects the session here.
            if (DialogResult != true) DisconnectShare();
        };

        Steps.Steps = [Strings.TotalErase_Step_Select, Strings.TotalErase_Step_Confirm, Strings.TotalErase_Step_Erase];
        Steps.CurrentIndex = 0;
        CancelButton.Content = Strings.Status_Action_Cancel;
        BackButton.Content = Strings.TotalErase_Back;
        NextButton.Content = Strings.TotalErase_Next;
        EraseButton.Content = Strings.TotalErase_Action;
        RefreshButton.Content = Strings.TotalErase_Refresh;
        InfoPanel.Text = SharedConfig.UserSettings.SolidErase
            ? Strings.TotalErase_Info_Solid
            : Strings.TotalErase_Info;
        DiskList.ItemsSource = _rows;
        LogTargetBox.ItemsSource = _targetOptions;
        Loaded += async (_, _) => await LoadAsync();
    }

    // The checked disks.
    public IReadOnlyList<DiskTarget> SelectedDisks =>
        [.. _rows.Where(row => row.IsChecked).Select(row => row.Disk)];

    // The chosen drive's root, or null when no drive is chosen.
    public string? LogTargetRoot => (LogTargetBox.SelectedItem as LogTargetOption)?.Root;

    // The chosen drive's volume name.
    public string? LogTargetVolume => (LogTargetBox.SelectedItem as LogTargetOption)?.VolumeName;

    // The connected share the caller keeps; null unless the share is the target
    // and could be connected.
    public NetworkLogSession? NetworkSession { get; private set; }

    private bool IsShareChosen =>
        LogTargetBox.SelectedItem is LogTargetOption { IsNetwork: true };

    /// <summary>
    /// This is also true when no disk is checked, because All over an empty set yields true.
    /// </summary>
    public bool AllSsd => _rows.Where(row => row.IsChecked).All(row => row.IsSsd);

    private async Task LoadAsync()
    {
        // A refresh while one is running is ignored. Without this guard, two loads would clear and
        // refill _rows at the same time.
        if (_loading)
        {
            return;
        }
        _loading = true;
        LoadingHint.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        NextButton.IsEnabled = false;

        // External disks are remembered by identity rather than by DiskId, so a disk that is
        // unplugged and plugged back in stays checked after a refresh even if its number changed.
        // Disks with no serial, unique id or layout id are dropped here and come back unchecked.
        var checkedExternal = new HashSet<EraseTargetIdentity>(
            _rows.Where(row => row.IsExternal && row.IsChecked)
                .Select(row => KeepCheckedAs(row.Disk))
                .OfType<EraseTargetIdentity>());
        // Internal disks the user may deselect are remembered by DiskId, so a refresh does not
        // quietly put a deselected disk back into the erasure.
        var deselectedHotplug = new HashSet<int>(
            _rows.Where(row => !row.IsExternal && row.IsDeselectable && !row.IsChecked)
                .Select(row => row.Disk.DiskId));

        try
        {
            // Disk discovery runs off the UI thread. Only the results are applied to _rows and
            // _targets back on it.
            var (disks, targets) = await Task.Run(() =>
            {
                RefreshDrives(); // fresh disks, partitions and volumes
                var targets = PartitionHelper.GetPartitionCollection(
                        excludeRawPartitions: false,
                        excludeUnpartitionedAreas: false)
                    .ToList();
                return (targets.OfType<DiskTarget>().ToList(),
                    LogTargetOption.FindExternal(targets.OfType<PartitionTarget>()));
            });

            _rows.Clear();
            _rows.AddRange(disks.Select(disk => new TotalEraseDiskRow(disk))
                    .OrderBy(row => row.IsExternal).ThenBy(row => row.Disk.DiskId));
            foreach (var row in _rows.Where(row =>
                         row.IsExternal && KeepCheckedAs(row.Disk) is { } identity
                         && checkedExternal.Contains(identity)))
            {
                row.IsChecked = true;
            }
            foreach (var row in _rows.Where(row =>
                         !row.IsExternal && row.IsDeselectable
                         && deselectedHotplug.Contains(row.Disk.DiskId)))
            {
                row.IsChecked = false;
            }
            _targets = targets;
        }
        catch (Exception ex)
        {
            // A failed load keeps the previous rows and targets, and the finally block still
            // re-enables Refresh.
            CommonUtilities.LogException(ex);
        }
        finally
        {
            LoadingHint.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
            _loading = false;
        }

        // _rows is a plain List that raises no change notifications. Resetting ItemsSource to null
        // and back is what makes the ItemsControl rebuild its checkboxes from the refreshed rows.
        DiskList.ItemsSource = null;
        DiskList.ItemsSource = _rows;
        UpdateState();
    }

    // Identity of a row's disk worth re-selecting, or null when the disk has
    // nothing to be recognised by.
    private static EraseTargetIdentity? KeepCheckedAs(DiskTarget disk)
    {
        var identity = EraseTargetIdentity.From(disk);
        // A disk is recognisable only when at least one of the three ids is non-blank. Returning
        // null keeps blank ids from making unrelated disks look like the same disk.
        return identity is null
               || (string.IsNullOrWhiteSpace(identity.DiskSerialNumber)
                   && string.IsNullOrWhiteSpace(identity.DiskUniqueId)
                   && string.IsNullOrWhiteSpace(identity.DiskLayoutId))
            ? null
            : identity;
    }

    private void Disk_Click(object sender, RoutedEventArgs e) => UpdateState();

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    // Set while the box is rebuilt, so the selection made then is not taken
    // as the user's.
    private bool _updatingTargets;

    // Set when the user picked the "no target" entry.
    private bool _noTargetChosen;
    private bool _connecting;

    private void LogTarget_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingTargets)
        {
            return;
        }
        _noTargetChosen = LogTargetBox.SelectedItem == LogTargetOption.None;
        ShareStatus.Visibility = Visibility.Collapsed;
        UpdateState();
    }

    // Any change to the share's boxes voids the status — what it said was
    // about the share it was typed for.
    private void Share_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return; // the constructor's defaults fire this before the window is loaded
        }
        if (!_connecting)
        {
            ShareStatus.Visibility = Visibility.Collapsed;
        }
        UpdateState();
    }

    private void UpdateState()
    {
        var selected = _rows.Where(row => row.IsChecked).ToList();
        // For example, two checked disks of 500 GB and 1 TB give a summary of 2 disks and 1.5 TB.
        var size = selected.Sum(row => row.Disk.Size);
        SummaryText.Text = selected.Count == 0
            ? string.Empty
            : string.Format(selected.Count == 1 ? Strings.TotalErase_Summary_One : Strings.TotalErase_Summary,
                selected.Count, EraseJobInfo.FormatSize(size));

        UpdateTargets(selected);

        // With the share chosen, Next waits for its path.
        var shareReady = !IsShareChosen || !string.IsNullOrWhiteSpace(SharePathBox.Text);
        // Next also stays disabled while loading or connecting, so the step cannot change under a
        // running operation.
        NextButton.IsEnabled = selected.Count > 0 && !_loading && !_connecting && shareReady;
        EraseButton.IsEnabled = _confirmStep && CodePanel.IsCodeValid;
    }

    // Rebuilds the log target box from the drives that are not erased, plus
    // the network share and the "no target" entry, and keeps the chosen entry
    // while it is still offered.
    private void UpdateTargets(List<TotalEraseDiskRow> selected)
    {
        var erased = new HashSet<int>(selected.Select(row => row.Disk.DiskId));

        var offered = _targets.Where(target => !erased.Contains(target.DiskId)).ToList();
        var currentRoot = LogTargetRoot;
        // The share stays chosen while it is selected. Otherwise the current drive stays chosen
        // while it is still offered. If it is not, an explicit "no target" choice is kept, and
        // failing that the first offered drive is used, or "no target" when no drive is left.
        var chosen = IsShareChosen
            ? LogTargetOption.Network
            : offered.FirstOrDefault(target => target.Root == currentRoot)
              ?? (_noTargetChosen ? LogTargetOption.None : offered.FirstOrDefault()
                  ?? LogTargetOption.None);
        // Clearing and refilling the box raises SelectionChanged. The flag keeps those events from
        // overwriting _noTargetChosen with a selection the user never made.
        _updatingTargets = true;
        try
        {
            _targetOptions.Clear();
            foreach (var target in offered)
            {
                _targetOptions.Add(target);
            }
            _targetOptions.Add(LogTargetOption.Network);
            _targetOptions.Add(LogTargetOption.None);
            LogTargetBox.SelectedItem = chosen;
        }
        finally
        {
            _updatingTargets = false;
        }

        // The report panel warns only when the logs go nowhere, meaning no drive root and no
        // share. Its text says why: drives exist but none was picked, every drive that could hold
        // logs is being erased, or no such drive exists.
        var noReport = chosen.Root == null && !chosen.IsNetwork;
        var anyExternal = _rows.Any(row => row.CanHoldLogs);
        var message = offered.Count > 0
            ? Strings.TotalErase_NoReport_NotChosen
            : anyExternal
                ? Strings.TotalErase_NoReport_AllExternal
                : Strings.TotalErase_NoReport_NoExternal;
        ReportPanel.Visibility = noReport ? Visibility.Visible : Visibility.Collapsed;
        ReportPanel.Text = message + " " + Strings.TotalErase_NoReport_SaveLater;
        SharePanel.Visibility = chosen.IsNetwork ? Visibility.Visible : Visibility.Collapsed;
    }

    // Switches between the selection step and the confirmation step.
    private void ShowStep(bool confirm)
    {
        _confirmStep = confirm;
        Steps.CurrentIndex = confirm ? 1 : 0;
        SelectStep.Visibility = confirm ? Visibility.Collapsed : Visibility.Visible;
        CodePanel.Visibility = confirm ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Visibility = confirm ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = confirm ? Visibility.Collapsed : Visibility.Visible;
        NextButton.Visibility = confirm ? Visibility.Collapsed : Visibility.Visible;
        EraseButton.Visibility = confirm ? Visibility.Visible : Visibility.Collapsed;

        // Apply(null) stops the old details panel before it is replaced, so late details are not
        // sent to a panel that is no longer shown.
        _details?.Apply(null);
        _details = confirm ? new ErasureDetailsPanel(SelectedDisks,
            disk => _rows.First(row => row.Disk == disk).Name) : null;
        DetailsHost.Content = _details;
        DetailsHost.Visibility = confirm ? Visibility.Visible : Visibility.Collapsed;

        if (confirm)
        {
            var names = string.Join(", ", _rows.Where(row => row.IsChecked).Select(row => row.Name));
            CodePanel.Warning = string.Format(Strings.TotalErase_LastWarning, names);
            // Each entry to the confirmation step issues a fresh code, so a code from an earlier
            // visit cannot be reused.
            CodePanel.NewCode();
            CodePanel.FocusInput();
        }
        UpdateState();
    }

    // The caller hands each disk's erasure details here as they are fetched,
    // or null to stop.
    public void ApplyErasureDetails(DiskEraseTask? task) => _details?.Apply(task);

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        if (IsShareChosen && !await ConnectShareAsync())
        {
            return; // the share could not be connected; the status says why
        }
        ShowStep(true);
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Going back discards the session, and Next connects again with whatever is typed then.
        DisconnectShare();
        ShowStep(false);
    }

    // Connects the typed share; on failure the status says why and the dialog
    // stays on the selection step.
    private async Task<bool> ConnectShareAsync()
    {
        // Dropping any earlier session first means a retry never leaves two sessions connected.
        DisconnectShare(); // a retry must not leave the earlier session connected
        var input = SharePathBox.Text;
        var user = ShareUserBox.Text;
        var password = SharePasswordBox.SecurePassword;
        var shown = input.Trim();
        // While _connecting is set, Share_Changed keeps the status visible and UpdateState keeps
        // Next disabled. The share panel and target box are also locked so the typed values cannot
        // change mid-attempt.
        _connecting = true;
        ShareStatus.Status = InfoPanelStatus.Info;
        ShareStatus.Text = string.Format(Strings.TotalErase_Share_Connecting, shown);
        ShareStatus.Visibility = Visibility.Visible;
        SharePanel.IsEnabled = false;
        LogTargetBox.IsEnabled = false;
        UpdateState();
        NetworkLogConnectResult result;
        try
        {
            result = await Task.Run(() =>
                NetworkLogSession.Connect(input, user, password, NetworkShareConnector.Instance));
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
            // An exception becomes an Unexpected failure with its HResult and message, so the user
            // sees the same kind of status as for any other failure.
            result = new NetworkLogConnectResult(null, NetworkSharePathError.None,
                NetworkShareFailure.Unexpected, ex.HResult, ex.Message);
        }
        finally
        {
            // The SecurePassword copy is disposed after every attempt, whether it succeeded or
            // failed.
            password.Dispose();
            _connecting = false;
            SharePanel.IsEnabled = true;
            LogTargetBox.IsEnabled = true;
        }

        if (result.Session != null)
        {
            LoggingService.WriteToLog("Network share connected as log target: " + result.Session.Path);
            NetworkSession = result.Session;
            ShareStatus.Visibility = Visibility.Collapsed;
            UpdateState();
            return true;
        }
        LoggingService.WriteToLog(
            $"Network share not usable as log target: {shown}, {result.PathError}, {result.Failure}, error {result.Win32Error}, {result.Detail}");
        // A malformed path is shown as an error. A connection failure is only a warning, and its
        // text adds the fallback note.
        ShareStatus.Status = result.PathError != NetworkSharePathError.None ? InfoPanelStatus.Error : InfoPanelStatus.Warning;
        ShareStatus.Text = result.PathError != NetworkSharePathError.None ? Strings.TotalErase_Share_InvalidPath : FailureText(result, shown) + " " + Strings.TotalErase_Share_Fallback;
        ShareStatus.Visibility = Visibility.Visible;
        UpdateState();
        return false;
    }

    /// <summary>
    /// Any failure without its own text falls back to the generic message, using the detail or,
    /// when there is none, the Win32 error number.
    /// </summary>
    private static string FailureText(NetworkLogConnectResult result, string share) =>
        result.Failure switch
        {
            NetworkShareFailure.NoNetwork => Strings.TotalErase_Share_NoNetwork,
            NetworkShareFailure.NotFound => string.Format(Strings.TotalErase_Share_NotFound, share),
            NetworkShareFailure.LogonFailed => string.Format(Strings.TotalErase_Share_LogonFailed, share),
            NetworkShareFailure.AccessDenied => string.Format(Strings.TotalErase_Share_AccessDenied, share),
            NetworkShareFailure.CredentialConflict =>
                string.Format(Strings.TotalErase_Share_CredentialConflict, share),
            NetworkShareFailure.NotWritable => string.Format(Strings.TotalErase_Share_NotWritable, share, result.Detail),
            _ => string.Format(Strings.TotalErase_Share_Failed, share, result.Detail ?? result.Win32Error.ToString()),
        };

    // Drops a connection the dialog no longer uses — a repeated attempt, Back
    // out of the confirmation step, or the dialog closing without confirmation.
    private void DisconnectShare()
    {
        // The property is cleared before Dispose, so nothing reading NetworkSession afterwards
        // gets a disposed session.
        var session = NetworkSession;
        NetworkSession = null;
        session?.Dispose();
    }

    private void CodePanel_ValidityChanged(object sender, EventArgs e) => UpdateState();

    private void Erase_Click(object sender, RoutedEventArgs e)
    {
        // The same conditions are checked again here, so a click that arrives after the code or
        // the selection changed cannot confirm the dialog.
        if (!_confirmStep || !CodePanel.IsCodeValid || SelectedDisks.Count == 0)
        {
            return;
        }
        // A chosen share that is no longer connected blocks the erasure.
        if (IsShareChosen && NetworkSession?.IsConnected != true)
        {
            return;
        }
        // DialogResult is set only here. It closes the dialog and keeps the session for the
        // caller.
        Steps.CurrentIndex = 2;
        DialogResult = true;
    }
}
