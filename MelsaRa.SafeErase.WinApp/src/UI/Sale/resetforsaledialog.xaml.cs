/*
 * A three-step WPF dialog that drives a reset for sale through ServiceInterface. Loading fills the
 * log-target list and then runs a check, which asks the service about the preconditions using a
 * request built from the current selection. Next checks again before moving on to the confirm
 * step, and the action then prepares the reset and stores the returned job id. A one-second timer
 * then counts down; when it runs out the job is started, and a failed start, a Cancel click or
 * closing the window while it counts takes the preparation back. The flags _busy, _started,
 * _closing and the _checkVersion counter stop overlapping async calls from acting on stale state.
 */
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.ResetForSale;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.SafeErase.WinApp.UI.Dialogs;
using MelsaRa.SafeErase.WinApp.UI.Fortress;
using MelsaRa.Shared.Lib.UI.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelsaRa.SafeErase.WinApp.UI.Sale
{
  /// <summary>
  /// Leads the operator through Reset for sale: pick where the log is written, check the
  /// conditions under which the reset may be done at all, be warned, enter the security code,
  /// and count down sixty seconds in which the reset can still be taken back.
  /// </summary>
  public partial class ResetForSaleDialog : Window
  {
    /// <summary>
    /// Sixty seconds to take the reset back before it is started.
    /// </summary>
    private const int CountdownSeconds = 60;

    /// <summary>
    /// The last check result shown, which UpdateButtons reads to enable Next; null means the
    /// service gave no answer, so Next stays disabled.
    /// </summary>
    private ResetForSaleCheck? _check;

    /// <summary>
    /// The prepared reset, until the start is confirmed.
    /// </summary>
    private string? _jobId;

    private readonly ObservableCollection<LogTargetOption> _targetOptions = new ObservableCollection<LogTargetOption>();

    private readonly ObservableCollection<RequirementRow> _requirements = new ObservableCollection<RequirementRow>();

    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so Countdown_Tick can touch controls
    /// directly; each tick takes one second off _secondsLeft.
    /// </summary>
    private readonly DispatcherTimer _countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// The Closing handler takes the preparation back only while this is above zero; at zero the
    /// start request is already under way.
    /// </summary>
    private int _secondsLeft;
    private bool _busy;
    private bool _started;
    /// <summary>
    /// Set by Closing so that a preparation answer arriving after closing began is taken back at
    /// once instead of starting a countdown.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Each CheckAsync increments this, and a result whose number no longer matches is dropped; for
    /// example, checks 1 and 2 overlap, 1 returns last, 1 != 2, so it is ignored.
    /// </summary>
    private int _checkVersion;

    public ResetForSaleDialog()
    {
      InitializeComponent();

      Steps.Steps = new[]
      {
        Strings.ResetForSale_Step_Prepare,
        Strings.ResetForSale_Step_Confirm,
        Strings.ResetForSale_Step_Reset,
      };
      Steps.CurrentIndex = 0;

      CancelButton.Content = Strings.Status_Action_Cancel;
      BackButton.Content = Strings.TotalErase_Back;
      NextButton.Content = Strings.TotalErase_Next;
      ActionButton.Content = Strings.ResetForSale_Action;
      RefreshButton.Content = Strings.TotalErase_Refresh;
      CodePanel.Warning = Strings.ResetForSale_LastWarning;
      TargetLabel.Text = Strings.TotalErase_LogTarget;
      SharePathLabel.Text = Strings.TotalErase_Share_Path;
      ShareUserLabel.Text = Strings.TotalErase_Share_User;
      SharePasswordLabel.Text = Strings.TotalErase_Share_Password;
      RequirementsLabel.Text = Strings.ResetForSale_Requirements;
      BackupBox.Content = Strings.ResetForSale_BackupConfirm;

      // Null defaults become empty text, so UpdateButtons treats a missing share path as not
      // given.
      var defaults = Function.Configuration.NetworkLogDefaults.ForThisComputer();
      SharePathBox.Text = defaults.Share ?? string.Empty;
      ShareUserBox.Text = defaults.User ?? string.Empty;

      TargetBox.ItemsSource = _targetOptions;
      RequirementList.ItemsSource = _requirements;

      _countdown.Tick += Countdown_Tick;

      // The load ends with its own check; if the selection change during the load also starts one,
      // the later check supersedes it through _checkVersion.
      Loaded += async (_, _) => await LoadTargetsAsync();

      Closing += (_, e) =>
      {
        // A reset that was prepared but not yet started is taken back when the window closes. Once
        // the start request went out, closing leaves it alone.
        _closing = true;
        if (_jobId != null && !_started && _secondsLeft > 0)
        {
          CancelPreparation();
        }
      };
    }

    private bool IsShareChosen => TargetBox.SelectedItem is LogTargetOption option && option.IsNetwork;

    // インターフェース //

    /// <summary>
    /// Fills the list of log targets with the external drives and the network share, and
    /// checks the conditions again.
    /// </summary>
    private async Task LoadTargetsAsync()
    {
      SetBusy(true);

      var targets = new List<LogTargetOption>();
      try
      {
        // Drive enumeration runs off the UI thread; if it throws, targets stays empty and only the
        // network entry is offered.
        targets = await Task.Run(() =>
        {
          ServiceInterface.RefreshDrives();

          var partitions = PartitionHelper.GetPartitionCollection(false, false, false);
          return LogTargetOption.FindExternal(partitions.OfType<Function.Browser.Configuration.EraseTargets.PartitionTarget>());
        });
      }
      catch (Exception ex)
      {
        CommonUtilities.LogException(ex);
      }
      finally
      {
        SetBusy(false);
      }

      var previous = TargetBox.SelectedItem;

      _targetOptions.Clear();
      foreach (var target in targets)
      {
        _targetOptions.Add(target);
      }
      _targetOptions.Add(LogTargetOption.Network);

      // The network choice survives a refresh; otherwise the first external drive is selected, or
      // the network entry when no drive was found.
      TargetBox.SelectedItem = previous is LogTargetOption option && option.IsNetwork
        ? LogTargetOption.Network
        : targets.FirstOrDefault() ?? LogTargetOption.Network;

      TargetPanel.Text = Strings.ResetForSale_NoTarget;
      TargetPanel.Visibility = targets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

      await CheckAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
      await LoadTargetsAsync();
    }

    private async void Target_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      SharePanel.Visibility = IsShareChosen ? Visibility.Visible : Visibility.Collapsed;

      // No check while busy, so a selection change that happens while a check or load is still
      // running does not start another one.
      if (IsLoaded && !_busy)
      {
        await CheckAsync();
      }
    }

    /// <summary>
    /// Share text edits only re-evaluate the buttons and do not start a new check, because only the
    /// share path's emptiness gates Next.
    /// </summary>
    private void Share_Changed(object sender, RoutedEventArgs e)
    {
      if (IsLoaded)
      {
        UpdateButtons();
      }
    }

    // ロジック詳細 //

    /// <summary>
    /// What the two service requests are to be asked about — the same request both times,
    /// so what is shown is what is done.
    /// </summary>
    private ResetForSaleRequest BuildRequest()
    {
      // Path and user are trimmed, but the password is passed exactly as typed.
      if (IsShareChosen)
      {
        return new ResetForSaleRequest
        {
          SharePath = SharePathBox.Text.Trim(),
          ShareUser = ShareUserBox.Text.Trim(),
          SharePassword = SharePasswordBox.Password,
        };
      }

      // The volume name is preferred over the root; with nothing selected, VolumePath is null.
      var option = TargetBox.SelectedItem as LogTargetOption;
      return new ResetForSaleRequest
      {
        VolumePath = option?.VolumeName ?? option?.Root,
      };
    }

    /// <summary>
    /// Asks the Agent whether the conditions for the reset are met for the target chosen.
    /// </summary>
    /// <returns>True when all are met.</returns>
    private async Task<bool> CheckAsync()
    {
      int version = ++_checkVersion;

      ErrorPanel.Visibility = Visibility.Collapsed;
      CheckingHint.Visibility = Visibility.Visible;
      // Rows are cleared up front so results from a previous target are not shown while the new
      // check runs.
      _requirements.Clear();

      SetBusy(true);
      var request = BuildRequest();
      ResetForSaleCheck? check = null;
      try
      {
        check = await Task.Run(() => ServiceInterface.CheckResetForSale(request));
      }
      catch (Exception ex)
      {
        CommonUtilities.LogException(ex);
      }
      finally
      {
        SetBusy(false);
      }

      // A superseded check returns false, so Next does not advance on it; the newer check updates
      // the display instead.
      if (version != _checkVersion)
      {
        return false;
      }

      CheckingHint.Visibility = Visibility.Collapsed;
      ShowCheck(check);

      // As Next allows: a share may go without a password.
      return check?.CanPrepare == true;
    }

    private void ShowCheck(ResetForSaleCheck? check)
    {
      _check = check;
      _requirements.Clear();

      // With no answer, _check becomes null, so UpdateButtons disables Next and the detail panels
      // are hidden.
      if (check == null)
      {
        ShowError(Strings.ResetForSale_NoAgent);
        DurationPanel.Visibility = SsdPanel.Visibility = BitLockerPanel.Visibility = ManufacturerPanel.Visibility = Visibility.Collapsed;
        UpdateButtons();
        return;
      }

      // Theme brushes are used when the resources define them, otherwise the named fallback
      // colours.
      var met = BrushOr("IconSuccessBrush", Brushes.SeaGreen);
      var unmet = BrushOr("PillErrorForegroundBrush", Brushes.Firebrick);

      foreach (var precondition in check.Preconditions)
      {
        _requirements.Add(RequirementRow.For(precondition, met, unmet));
      }

      // A null IsSsd counts as not an SSD, both for the duration estimate and for the SSD hint.
      var isSsd = check.IsSsd == true;
      DurationPanel.Text = string.Format(Strings.ResetForSale_Duration, ResetForSaleDuration.EstimateHours(check.WindowsVolumeSizeBytes, isSsd));
      DurationPanel.Visibility = Visibility.Visible;

      SsdPanel.Text = Strings.ResetForSale_Ssd;
      SsdPanel.Visibility = isSsd ? Visibility.Visible : Visibility.Collapsed;

      BitLockerPanel.Text = Strings.ResetForSale_BitLocker;
      BitLockerPanel.Visibility = check.BitLockerOn == true ? Visibility.Visible : Visibility.Collapsed;

      ManufacturerPanel.Text = Strings.ResetForSale_Manufacturer;
      ManufacturerPanel.Visibility = check.ManufacturerScript ? Visibility.Visible : Visibility.Collapsed;

      UpdateButtons();
    }

    private Brush BrushOr(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    // ハンドルイベント //

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
      // The conditions are checked again right before advancing, so the confirm step rests on a
      // fresh result.
      if (await CheckAsync())
      {
        ShowStep(1);
      }
    }

    private void Confirm_Changed(object? sender, EventArgs e) => UpdateButtons();

    private void Back_Click(object sender, RoutedEventArgs e) => ShowStep(0);

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
      // This guard repeats the enabling rule from UpdateButtons, so nothing is prepared without a
      // valid code and a ticked backup box.
      if (!CodePanel.IsCodeValid || BackupBox.IsChecked != true)
      {
        return;
      }

      ErrorPanel.Visibility = Visibility.Collapsed;
      BusyText.Text = Strings.ResetForSale_Preparing;
      SetBusy(true);

      var request = BuildRequest();
      ResetForSaleCheck? prepared = null;
      try
      {
        prepared = await Task.Run(() => ServiceInterface.PrepareResetForSale(request));
      }
      catch (Exception ex)
      {
        CommonUtilities.LogException(ex);
      }
      finally
      {
        SetBusy(false);
        BusyText.Text = string.Empty;
      }

      // A missing job id means the preparation was refused or got no answer; the unmet list is
      // logged for the refusal.
      var jobId = prepared?.JobId;
      if (jobId == null)
      {
        LoggingService.WriteToLog("Reset for sale not prepared: " + (prepared == null ? "no answer" : string.Join(", ", prepared.Unmet)));

        // The condition may have changed between reading it and asking — say so, rather
        // than offering a reset that cannot be done.
        ShowStep(0);
        // With a null answer, ShowCheck shows its no-service error, which the next line then
        // replaces with the preparation error.
        ShowCheck(prepared);
        ShowError(Strings.ResetForSale_PrepareFailed);
        return;
      }

      LoggingService.WriteToLog("Reset for sale prepared: " + jobId);

      _jobId = jobId;
      // The window began closing while the preparation was awaited, so it is taken back instead of
      // starting the countdown.
      if (_closing)
      {
        CancelPreparation();
        return;
      }
      ShowStep(2);
      _secondsLeft = CountdownSeconds;
      UpdateCountdown();
      _countdown.Start();
    }

    private async void Countdown_Tick(object? sender, EventArgs e)
    {
      // For example, on the first tick 60 becomes 59 and the bar moves to 1.
      _secondsLeft--;
      UpdateCountdown();

      if (_secondsLeft > 0)
      {
        return;
      }

      _countdown.Stop();

      // At zero, Cancel is disabled so the start request cannot be interrupted.
      CancelButton.IsEnabled = false;
      CountdownText.Text = Strings.ResetForSale_Starting;

      // This is non-null because the timer only starts after _jobId is set, and CancelPreparation
      // stops the timer whenever it clears the id.
      var jobId = _jobId!;
      string? failure;
      try
      {
        // A null result means the job started; any other string is the failure text, and an
        // exception's message is used the same way.
        failure = await Task.Run(() => ServiceInterface.StartResetForSale(jobId));
      }
      catch (Exception ex)
      {
        CommonUtilities.LogException(ex);
        failure = ex.Message;
      }

      if (failure == null)
      {
        _started = true;
        LoggingService.WriteToLog("Reset for sale started: " + jobId);
        return;
      }

      LoggingService.WriteToLog("Reset for sale not started: " + failure);
      // After a failed start the preparation is taken back and Cancel is re-enabled, so the
      // operator can close the dialog.
      CancelPreparation();
      CountdownText.Text = string.Empty;
      ShowError(string.Format(Strings.ResetForSale_StartFailed, failure));
      CancelButton.Content = Strings.Status_Action_Cancel;
      CancelButton.IsEnabled = true;
    }

    private void UpdateCountdown()
    {
      CountdownText.Text = string.Format(Strings.ResetForSale_Countdown, _secondsLeft);
      // The bar counts up while the seconds fall, for example 45 left gives 15.
      CountdownBar.Value = CountdownSeconds - _secondsLeft;
    }

    /// <summary>
    /// Taking back is allowed until the countdown is spent; after that the button is
    /// disabled while the reset is being started.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
      _countdown.Stop();
      CancelPreparation();
      // Setting DialogResult closes the window, which raises Closing; by then _jobId is null, so
      // the cancellation there does nothing.
      DialogResult = false;
    }

    /// <summary>
    /// Takes the prepared reset back with the Agent and logs when the Agent does not
    /// confirm it.
    /// </summary>
    private void CancelPreparation()
    {
      if (_jobId == null)
      {
        return;
      }

      // The id is cleared before the service call, so a second call, such as Cancel followed by
      // Closing, asks the service only once.
      _countdown.Stop();
      _jobId = null;

      // The cancel request carries no job id, and a false result is only logged.
      if (!ServiceInterface.CancelResetForSale())
      {
        LoggingService.WriteToLog("Reset for sale: the Agent did not confirm taking the preparation back");
      }
    }

    private void ShowStep(int step)
    {
      Steps.CurrentIndex = step;

      PrepareStep.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
      ConfirmStep.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
      ResetStep.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;

      BackButton.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
      NextButton.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
      ActionButton.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
      CancelButton.Content = step == 2 ? Strings.ResetForSale_CancelReset : Strings.Status_Action_Cancel;

      ErrorPanel.Visibility = Visibility.Collapsed;

      // Each entry into the confirm step clears the backup box and issues a new code, so going
      // Back and returning requires fresh confirmation.
      if (step == 1)
      {
        BackupBox.IsChecked = false;
        CodePanel.NewCode();
        CodePanel.FocusInput();
      }

      UpdateButtons();
    }

    private void ShowError(string text)
    {
      ErrorPanel.Text = text;
      ErrorPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Target, refresh and share inputs are locked while a service call runs, so the request cannot
    /// change under it.
    /// </summary>
    private void SetBusy(bool busy)
    {
      _busy = busy;
      RefreshButton.IsEnabled = !busy;
      TargetBox.IsEnabled = !busy;
      SharePanel.IsEnabled = !busy;
      UpdateButtons();
    }

    private void UpdateButtons()
    {
      var shareOk = !IsShareChosen || !string.IsNullOrWhiteSpace(SharePathBox.Text);
      // With a share chosen, the password precondition is left out, so Next can be pressed without
      // a password; for a drive, every condition must be met.
      var conditionsOk = _check != null && (IsShareChosen
        ? _check.Preconditions.Where(p => p.Id != ResetPreconditionId.SharePasswordProvided).All(p => p.Met)
        : _check.AllMet);

      NextButton.IsEnabled = !_busy && shareOk && conditionsOk;
      ActionButton.IsEnabled = !_busy && CodePanel.IsCodeValid && BackupBox.IsChecked == true;
    }
  }
}
