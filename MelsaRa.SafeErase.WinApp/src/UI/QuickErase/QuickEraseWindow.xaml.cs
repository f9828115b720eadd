using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Licensing;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.SafeErase.WinApp.UI.Controls;
using MelsaRa.SafeErase.WinApp.UI.Files;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;
using MelsaRa.Shared.Lib.Native;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Help;
using MelsaRa.Shared.Lib.UI.Support.Icons;
using MelsaRa.Shared.Lib.UI.Windows;

namespace MelsaRa.SafeErase.WinApp.UI.QuickErase;

/// <summary>
/// Quick erase of files, folders or the Recycle Bin with a directly chosen erase method.
///
/// The erase runs through <see cref="EraseOperationView" />; once it has started, this window
/// hosts it and closes when it is done or aborted. "More options" queues the tasks and hands
/// the job over to the full app.
/// </summary>
public partial class QuickEraseWindow : IEraseOperationHost
{
    /// <summary>Raised when "More options" hands the job over to the full app.</summary>
    public event EventHandler MoreOptionsRequested;

    private static int WindowsMessageShowHelp = -1;

    private readonly ContextMenuFunction _function;
    private readonly IReadOnlyList<string> _paths;
    private readonly FilesCollectionViewModel _model = new();
    private readonly TaskCompletionSource _servicesReadySource = new();
    private AppClientLicense _license;
    private EraseOperationView _operation;
    private bool _loadStarted;
    private bool _servicesReady;
    private bool _itemsReady;
    private bool _licenseChecked;
    private LicenseState _licenseState;
    private bool _isSsd;
    // The SSD check started once the items are read; a continued erase waits for it.
    private Task? _ssdDetection;
    private long _dataSize;
    private long _fileCount;
    /// <summary>
    /// -1 means the count is unknown. HasItems counts anything but 0 as having items, so a failed
    /// query still allows Delete.
    /// </summary>
    private long _recycleBinItems = -1;
    private bool _closeAfterOperation;
    private bool _handedOver;
    // Known before the window opens when the tool was restarted as administrator: this run carries
    // that choice on, so the whole job stays together.
    private ConfirmedErase _continueWith;
    /// <summary>
    /// Stays set after _continueWith is cleared, so the SSD check keeps the restart's method.
    /// </summary>
    private readonly bool _choiceFromRestart;
    // Does the job need administrator privileges; the hint says so up front.
    // null while the plan is not built yet.
    private bool? _needsElevation;

    public QuickEraseWindow(ContextMenuFunction function, IReadOnlyList<string> paths,
        ConfirmedErase continueWith = null)
    {
        _function = function;
        _paths = paths;
        _continueWith = continueWith;
        _choiceFromRestart = continueWith != null;

        Icon = ImageConvert.PathToBitmapFrame("pack://application:,,,/;component/Resources/appicon.ico");

        InitializeComponent();
        AppTheme.Apply(this);

        SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
        MessageChannel.QuestionEvent += QuestionEvent_Occurred;
        Title = WindowTitle(SharedGlobals.ApplicationName);
        TaskBarInfo.Description = SharedGlobals.ApplicationName;

        FilesGrid.ItemsSource = _model.Files;
        FilesGrid.Visibility = IsRecycleBin ? Visibility.Collapsed : Visibility.Visible;
        // The Recycle Bin shows no file list.
        if (IsRecycleBin) FitJobToContent();

        // A choice carried over from a restart overrides the saved settings.
        MethodPicker.SelectedMethod = continueWith?.Method ?? SharedConfig.UserSettings.StdMethod;
        SaveReportSwitch.IsChecked = continueWith?.SaveReport ?? SharedConfig.UserSettings.AutomaticSaveReports;
        ShutdownSwitch.IsChecked = continueWith?.ShutdownAfter ?? false;
        WhatTitle.Text = IsRecycleBin
            ? Strings.Privacy_RecycleBin
            : string.Format(Strings.Job_Items, _paths.Count.ToString("#,##0"));

        ShowOrigin(LaunchOrigin.Requester);

        UpdateHint();
        // Not ready yet, so the buttons start disabled and "Preparing" shows.
        UpdateState();
    }

    private bool IsRecycleBin => _function == ContextMenuFunction.RecycleBin;

    /// <summary>Window title: the task, then <paramref name="applicationTitle"/>.</summary>
    private string WindowTitle(string applicationTitle)
    {
        var task = IsRecycleBin ? Strings.Tools_RecycleBin_MenuText : Strings.Nav_SecureDelete;
        return task + " – " + applicationTitle;
    }

    /// <summary>
    /// Shows who requested the window, if that is known; the path column then wraps.
    /// </summary>
    private void ShowOrigin(string requester)
    {
        // null: no notice is shown.
        if (requester is null) return;
        // Empty string: the requester is unknown.
        OriginNotice.Text = requester.Length == 0
            ? Strings.Quick_RequestedByUnknown
            : string.Format(Strings.Quick_RequestedBy, requester);
        OriginNotice.Visibility = Visibility.Visible;
        // Replaces the trimming path cell with the wrapping one.
        PathColumn.CellTemplate = (DataTemplate)FindResource("PathCellWrapped");
    }

    /// <summary>Help topic of the <see cref="EraseOperationView"/>, else the default topic.</summary>
    private int HelpTopicId => _operation?.HelpTopicId ?? 205;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        this.InitMaximizeWindow();
        this.InitSnapLayout();

        // Registered once per process. The static field is shared by all windows, as the hook is
        // static.
        if (WindowsMessageShowHelp == -1)
            WindowsMessageShowHelp = NativeMethods.RegisterWindowMessage("WM_SHOWHELP");

        // Process-wide callback. Help opened this way uses this window's topic.
        HelpProviderBase.ShowOnlineHelpCallback = ShowOnlineHelp;
        (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(ShowHelp_WindowProc);
    }

    /// <summary>
    /// Runs the load and the licence test once the window is on screen.
    /// </summary>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // Later ContentRendered events do not start the load again.
        if (_loadStarted) return;
        _loadStarted = true;
        _ = LoadItemsAsync();
        _ = CheckLicenseAsync();
    }

    private void ShowOnlineHelp(int helpId)
    {
        GoID.OpenHelpID(helpId < 0 ? HelpTopicId : helpId); // negative = no topic given: this window's topic
    }

    /// <summary>
    /// Opens the online help on the registered help message or on F1.
    /// </summary>
    private static nint ShowHelp_WindowProc(nint hwnd, int msg, nint wparam, nint lparam, ref bool handled)
    {
        // 0x0100 = WM_KEYDOWN, 0x70 = VK_F1
        if (msg == WindowsMessageShowHelp || (msg == 0x0100 && wparam.ToInt32() == 0x70))
        {
            HelpProviderBase.ShowOnlineHelpWnd(hwnd);
            // Marks the message handled so no other handler acts on it.
            handled = true;
        }
        return nint.Zero;
    }

    private void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        AppTheme.Apply(this);
    }

    /// <summary>
    /// The window offers no context menu of its own.
    /// </summary>
    private void Window_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        e.Handled = true;
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // While the erase runs the window is only its dialog: closing it aborts the work; the
        // window stays around until the abort is over, so the deletion never gets detached.
        if (_operation is { IsRunning: true } operation)
        {
            e.Cancel = true;
            // The close is deferred only when Stop accepts the abort. Otherwise the window stays
            // open with no close pending.
            if (operation.Stop()) _closeAfterOperation = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Static events would otherwise keep this window alive.
        SystemParameters.StaticPropertyChanged -= SystemParameters_StaticPropertyChanged;
        MessageChannel.QuestionEvent -= QuestionEvent_Occurred;

        // The hand-over list of the context menu is no longer needed.
        ContextMenuFileList.DeleteUsedList(Environment.GetCommandLineArgs());

        base.OnClosed(e);

        // Without a hand-over to the full app, this run ends here.
        if (!_handedOver) ((App)Application.Current).SafeShutdown();
    }

    private void QuestionEvent_Occurred(object sender, MessageChannel.QuestionEventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Invoke waits until the modal dialog is closed, so the raising thread resumes only
            // after the answer.
            Dispatcher.Invoke(() => QuestionEvent_Occurred(sender, e));
            return;
        }
        new ThreeButtonMessageBox(e.QuestionParameters).ShowDialog();
    }

    #region Licence

    /// <summary>
    /// Called once the program services are ready.
    /// </summary>
    public void OnServicesReady()
    {
        _servicesReady = true;
        // TrySetResult lets repeated calls pass without an exception.
        _servicesReadySource.TrySetResult();
        UpdateState();
    }

    #endregion

    #region Job and list

    /// <summary>
    /// The Recycle Bin is only asked for its item count and size (one shell query); the
    /// files and folders are added to the list model.
    /// </summary>
    private async Task LoadItemsAsync()
    {
        try
        {
            if (IsRecycleBin)
            {
                // One shell query: count and data size.
                (long count, long size)? info = await Task.Run(RecycleBinInfo.Query);
                // A failed query leaves the count unknown (-1) and the size at 0.
                _recycleBinItems = info?.count ?? -1;
                _dataSize = info?.size ?? 0;
                WhatDetail.Text = info is null
                    ? Strings.Privacy_RecycleBin_Desc
                    : info.Value.count == 0
                        ? Strings.Quick_RecycleBin_Empty
                        : string.Format(Strings.Quick_RecycleBin_Content,
                            info.Value.count.ToString("#,##0"), EraseJobInfo.FormatSize(info.Value.size));
            }
            else
            {
                for (var i = 0; i < _paths.Count; i++)
                {
                    var path = _paths[i];
                    WhatDetail.Text = string.Format(Strings.Files_Adding, i + 1, _paths.Count);
                    // Each path is read on a worker thread. The progress text is set back on the
                    // UI thread between paths and counts from 1, as in "3 of 10".
                    await Task.Run(() =>
                    {
                        if (Directory.Exists(path))
                            _model.AddFolderToList(path);
                        else
                            _model.AddFileToList(path);
                    });
                }

                UpdateFilesSummary();
            }

            // Not reached after a failed load.
            MethodPicker.DataSize = _dataSize;
        }
        catch (Exception exception)
        {
            LoggingService.WriteToLog("QuickEraseWindow: reading the items failed: " + exception.Message);
        }
        finally
        {
            // Runs on failure as well, so the window never stays in "Preparing" after an error.
            _itemsReady = true;
            UpdateHint();
            UpdateState();
        }

        // Runs after a failed load too. Only a continued erase awaits it.
        _ssdDetection = DetectSsdAsync();
    }

    /// <summary>
    /// When the data lies on an SSD and the SSD setting is on, the method preselection switches to
    /// plain deleting – unless an erase is already running or the choice came with a restart.
    /// </summary>
    private async Task DetectSsdAsync()
    {
        // The Recycle Bin has no list rows, so the drives of the local application data folder and
        // the temp folder are checked.
        var paths = IsRecycleBin
            ? new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.GetTempPath() }
            : _model.Files.Select(row => row.FileSystemObjectPath ?? string.Empty).ToList();
        // With nothing to check, _isSsd stays false.
        if (paths.Count == 0) return;

        // Waits for the program services first.
        await _servicesReadySource.Task;
        _isSsd = await Task.Run(() => EraseJobInfo.ArePathsOnSsd(paths));
        // A running erase or a choice carried over from a restart keeps its method.
        if (_isSsd && SharedConfig.UserSettings.SolidErase && _operation is null && !_choiceFromRestart)
        {
            MethodPicker.SelectedMethod = EraseMethod.Solid;
        }
    }

    private void FitJobToContent()
    {
        // Without MinHeight the window can shrink to the content.
        MinHeight = 0;
        if (WindowState == WindowState.Normal) SizeToContent = SizeToContent.Height; // fit to the new content
    }

    private void UpdateFilesSummary()
    {
        var items = _model.Files.Count;
        // Negative file counts add nothing. Example: rows of 5, -1 and 3 files give 8.
        _fileCount = _model.Files.Sum(row => Math.Max(row.FileCount, 0));
        _dataSize = _model.Files.Sum(row => row.FileSystemObjectSize);

        if (items == 0)
        {
            WhatTitle.Text = Strings.Quick_NothingToDelete;
            // Shows at most three names. Example: five paths give the first three and ", …".
            WhatDetail.Text = string.Join(", ", _paths.Take(3).Select(Path.GetFileName))
                              + (_paths.Count > 3 ? ", …" : string.Empty);
            FilesGrid.Visibility = Visibility.Collapsed;
            FitJobToContent(); // the hidden list leaves a gap otherwise
        }
        else
        {
            WhatTitle.Text = string.Format(Strings.Job_Items, items.ToString("#,##0"));
            WhatDetail.Text = string.Format(Strings.Job_FilesAndSize,
                _fileCount.ToString("#,##0"), EraseJobInfo.FormatSize(_dataSize));
        }
    }

    #endregion

    private async Task CheckLicenseAsync()
    {
        // The licence object is created on the first check and reused by the registration dialog.
        _licenseState = await Task.Run(() =>
            AppLicensing.ValidateSilently(_license ??= new AppClientLicense()));
        _licenseChecked = true;

        TrialNotice.LaunchRegWizardCallback = ShowRegWizard;
        // Order matters: a missing licence is reported before an expired trial. A trial at 0 days
        // left counts as expired.
        switch (_licenseState)
        {
            // No licence state: no notice.
            case null:
                TrialNotice.HideNotice();
                break;
            case { HasLicense: false }:
                TrialNotice.ShowNotActivated();
                break;
            case { IsTrial: true, TrialDaysLeft: <= 0 }:
                TrialNotice.ShowExpired();
                break;
            default:
                TrialNotice.HideNotice();
                break;
        }
        // A trial version says so in the title.
        if (_licenseState?.IsTrial == true)
            Title = WindowTitle(string.Format(MelsaRa.License.RegWizardLib.Properties.Resources.App_Title_UnregisteredTrial,
                SharedGlobals.ApplicationName));

        UpdateState();
    }

    /// <summary>
    /// The licence dialog is kept open until it is closed; only then is the licence test re-run, so a
    /// registration started here shows up on this window as well.
    /// </summary>
    private async void ShowRegWizard()
    {
        // Nothing to show before the first check has created the licence.
        if (_license is null) return;
        new AppRegWizard(null, _license).ShowDialog(false);
        await CheckLicenseAsync();
    }

    /// <summary>
    /// A missing state counts as not locked.
    /// </summary>
    private bool IsLicenseLocked => _licenseState?.IsLocked == true;

    private bool HasItems => IsRecycleBin ? _recycleBinItems != 0 : _model.Files.Count > 0;

    private void UpdateState()
    {
        // All three must be done. The loading ring depends only on the item list.
        var ready = _servicesReady && _itemsReady && _licenseChecked;
        LoadingRing.Visibility = _itemsReady ? Visibility.Collapsed : Visibility.Visible;
        PreparingPanel.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        HintText.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;

        DeleteButton.IsEnabled = ready && HasItems && !IsLicenseLocked;
        MoreOptionsButton.IsEnabled = ready && !IsLicenseLocked;

        // When the load settles while a restarted elevated erase awaits the confirmed choice, the
        // erase continues by itself.
        if (!ready) return;

        // Once the plan is known, a job that will need an administrator says so up front.
        if (_needsElevation is null)
        {
            // Worked out once, the first time everything is ready.
            _needsElevation = EraseWarnings.ErasingNeedsElevationFor(PlannedTasks);
            UpdateHint();
        }

        // Runs on every ready update. The choice is cleared on first use.
        ContinueConfirmedErase();
    }

    /// <summary>
    /// Continues the erase after a restart as administrator, but only if the Delete button is
    /// enabled and no elevation is needed – otherwise the confirmed choice waits for the Delete
    /// click as usual.
    /// </summary>
    private void ContinueConfirmedErase()
    {
        // The choice is cleared before the checks, so it is tried at most once. A choice that is
        // not continued waits for a Delete click, which reads the controls that the constructor
        // preset from it.
        var confirmed = _continueWith;
        if (confirmed is null) return;
        _continueWith = null;
        if (!DeleteButton.IsEnabled || _needsElevation == true)
        {
            LoggingService.WriteToLog($"QuickEraseWindow: confirmed erase not continued (can erase: {DeleteButton.IsEnabled}, needs elevation: {_needsElevation}), waiting for a click");
            return;
        }
        LoggingService.WriteToLog("QuickEraseWindow: restarted as administrator, continuing the confirmed erase");
        // ApplicationIdle lets pending layout and rendering finish first. Passing false means this
        // continued run offers no further restart.
        // The SSD check is awaited first, so the run's solid-erase override sees the drive type.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(async () =>
        {
            try
            {
                if (_ssdDetection != null) await _ssdDetection;
            }
            catch (Exception exception)
            {
                LoggingService.WriteToLog("QuickEraseWindow: the SSD check failed: " + exception.Message);
            }
            StartErase(confirmed, false);
        }));
    }

    private void MethodPicker_MethodChanged(object sender, EventArgs e)
    {
        UpdateHint();
    }

    private void UpdateHint()
    {
        // The picker fires while the window is still being constructed.
        if (HintText is null) return;

        var passes = EraseJobInfo.PassesText(MethodPicker.SelectedMethod);
        var hint = IsRecycleBin
            ? string.Format(Strings.Quick_RecycleBin_Hint, passes, MethodPicker.SelectedMethodName)
            : string.Format(Strings.Job_Hint, _fileCount.ToString("#,##0"), passes, MethodPicker.SelectedMethodName);
        // A job that needs an administrator says so here.
        if (_needsElevation == true) hint += Environment.NewLine + Environment.NewLine
            + string.Format(Strings.Quick_ElevationHint, Strings.Job_DeleteNow);
        HintText.Text = hint;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    #region Erasing

    /// <summary>The queued work of this window: the Recycle Bin task, if there is one; files and folders are no tasks.</summary>
    private IReadOnlyCollection<BaseTask> PlannedTasks =>
        IsRecycleBin && DeleteRecyclerTask.Instance is { } recyclerTask
            ? new BaseTask[] { recyclerTask }
            : Array.Empty<BaseTask>();

    /// <summary>
    /// Queues the Recycle Bin task; files and folders themselves are not tasks, they are applied
    /// directly.
    /// </summary>
    private bool QueueTask()
    {
        // Clears anything queued earlier before queueing again.
        TasksToExecute.Clear();
        if (IsRecycleBin) return TasksToExecute.Add(DeleteRecyclerTask.Instance);
        using (new WaitCursor()) return FilesEraseJob.ApplyToTask(FilesEraseJob.PathsOf(_model.Files));
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (!DeleteButton.IsEnabled) return;
        StartErase(new ConfirmedErase(MethodPicker.SelectedMethod,
            SaveReportSwitch.IsChecked == true, ShutdownSwitch.IsChecked == true), true);
    }

    /// <summary>
    /// Starts the erase with a confirmed choice: the safety prompt first, then the confirmed settings
    /// (method, report, switch-off) – after a needed elevation restart the single prompt confirms the
    /// whole job.
    /// </summary>
    private void StartErase(ConfirmedErase choice, bool restartIfNeeded)
    {
        // One erase per window. A second call, or a call made while Delete is disabled, does
        // nothing.
        if (!DeleteButton.IsEnabled || _operation != null) return;

        // The tasks first: they decide whether the administrator question (and the restart) applies.
        if (!EraseWarnings.MayStartErase(restartIfNeeded ? choice : null, PlannedTasks)) return;
        // A failed queue or declined warnings leave no tasks queued.
        if (!QueueTask() || !EraseWarnings.Show()) { TasksToExecute.Clear(); return; }
        LoggingService.WriteToLog("QuickEraseWindow: start " + _function);

        // _isSsd is false while detection has not finished.
        StartOperation(new EraseOperationRequest(choice.Method, _isSsd, false, choice.ShutdownAfter,
            choice.SaveReport));
    }

    private void StartOperation(EraseOperationRequest request)
    {
        var operation = new EraseOperationView(request, this);
        // Progress may arrive from another thread. The percent becomes the 0–1 taskbar value, 45
        // to 0.45.
        operation.ProgressChanged += (_, _) => Dispatcher.BeginInvoke(() =>
            TaskBarInfo.ProgressValue = operation.ProgressPercent / 100d);
        operation.Finished += (_, _) => OnOperationFinished();
        // The operation can ask to close this window.
        operation.CloseRequested += (_, _) => Close();
        // Set before the view is shown, so Window_Closing sees the running erase.
        _operation = operation;

        JobStep.Visibility = Visibility.Collapsed;
        OperationHost.Content = operation;
        OperationHost.Visibility = Visibility.Visible;
        TaskBarInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;

        // No MinHeight – otherwise the fit below cannot get small; the height check runs on every
        // size change, so the counters and the summary grow freely.
        MinHeight = 0;
        // Added once, since a window runs only one erase.
        SizeChanged += (_, _) => KeepOnWorkArea();
        if (WindowState == WindowState.Normal) SizeToContent = SizeToContent.Height;
    }

    /// <summary>
    /// Keeps the window on the monitor's working area: its height is capped to the working area and
    /// its top is moved back onto it. Runs on size changes.
    /// </summary>
    private void KeepOnWorkArea()
    {
        if (WindowState != WindowState.Normal) return;
        var windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var monitor = new NativeMethods.MONITORINFO();
        // 2 = MONITOR_DEFAULTTONEAREST
        if (windowHandle == nint.Zero
            || !NativeMethods.GetMonitorInfo(NativeMethods.MonitorFromWindow(windowHandle, 2), monitor))
            return;

        var scale = VisualTreeHelper.GetDpi(this);
        // Monitor coordinates are in physical pixels and WPF positions in device-independent
        // units. Example: a work area 1400 pixels high at a scale of 1.75 gives 800.
        var workAreaTop = monitor.rcWork.Top / scale.DpiScaleY;
        var workAreaHeight = (monitor.rcWork.Bottom - monitor.rcWork.Top) / scale.DpiScaleY;
        if (ActualHeight > workAreaHeight)
        {
            // The window now keeps this fixed height.
            SizeToContent = SizeToContent.Manual; // no more content sizing: Height stays fixed now
            Height = workAreaHeight;
        }
        // Clamps Top to the range from the work area's top to its bottom minus the window height.
        // Example: work area top 0 and height 800, window 600 high, Top 300: the bottom limit is
        // 200, so Top becomes 200.
        var top = Math.Max(workAreaTop, Math.Min(Top, workAreaTop + workAreaHeight - Math.Min(ActualHeight, workAreaHeight)));
        // Rounding differences under half a unit leave Top alone.
        if (Math.Abs(top - Top) > 0.5) Top = top;
    }

    private void OnOperationFinished()
    {
        TaskBarInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
        // A close was asked for during the erase.
        if (_closeAfterOperation)
        {
            Close();
            return;
        }

        // Brings the window back to show the result.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    #endregion

    private void MoreOptionsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!QueueTask() && !IsRecycleBin) TasksToExecute.Clear(); // nothing queued: the full app handles the job from scratch

        LoggingService.WriteToLog("QuickEraseWindow: more options");
        // Must be set before Close, or OnClosed shuts the application down.
        _handedOver = true;
        // Handlers run while this window is still open.
        MoreOptionsRequested?.Invoke(this, EventArgs.Empty);
        Close();
    }

    #region IEraseOperationHost

    public void RunInBackground()
    {
        WindowState = WindowState.Minimized;
    }

    public bool CloseWhenFinished => true;

    public string LeaveResultText => Strings.Close;

    public bool IsCompact => true;

    public void CloseApplication()
    {
        Close();
    }

    #endregion
}
