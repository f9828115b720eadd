namespace MelsaRa.SafeErase.WinApp.UI.QuickErase;

/// <summary>
/// Compact window to erase a few explicitly passed items or to empty the recycle bin.
/// </summary>
public partial class QuickEraseWindow : Window, IEraseOperationHost
{
    private const int WM_KEYDOWN = 0x0100;
    private const int VK_F1 = 0x70;

    private static int WindowsMessageShowHelp = -1;

    private readonly ContextMenuFunction _function;
    private readonly IReadOnlyList<string> _paths;
    private readonly FilesCollectionViewModel _model = new();
    private readonly TaskCompletionSource _servicesReadySource = new();

    private AppClientLicense? _license;
    private bool _loadStarted;
    private bool _servicesReady;
    private bool _itemsReady;
    private bool _licenseChecked;
    private LicenseState? _licenseState;

    // Items to erase: item count plus the data volume. The data volume is kept even when the
    // details are hidden from the user (recycle bin).
    private bool _isSsd;
    private long _dataSize;
    private long _fileCount;
    private long _recycleBinItems = -1;

    private EraseOperationView? _operation;
    private bool _closeAfterOperation;
    private bool _handedOver;

    public event EventHandler? MoreOptionsRequested;

    public QuickEraseWindow(ContextMenuFunction function, IReadOnlyList<string> paths)
    {
        _function = function;
        _paths = paths;
        Icon = ImageConvert.PathToBitmapFrame("pack://application:,,,/;component/Resources/appicon.ico");

        InitializeComponent();
        AppTheme.Apply(this);
        SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
        MessageChannel.QuestionEvent += QuestionEvent_Occurred;

        Title = WindowTitle(SharedGlobals.ApplicationName);
        TaskBarInfo.Description = SharedGlobals.ApplicationName;

        // The recycle bin is emptied as a whole; the individual items are shown for files only.
        FilesGrid.ItemsSource = _model.Files;
        FilesGrid.Visibility = IsRecycleBin ? Visibility.Collapsed : Visibility.Visible;
        if (IsRecycleBin)
            FitJobToContent();

        MethodPicker.SelectedMethod = SharedConfig.UserSettings.StdMethod;
        SaveReportSwitch.IsChecked = SharedConfig.UserSettings.AutomaticSaveReports;
        WhatTitle.Text = IsRecycleBin
            ? Strings.Privacy_RecycleBin
            : string.Format(Strings.Job_Items, _paths.Count.ToString("#,##0"));
        ShowOrigin(LaunchOrigin.Requester);
        UpdateHint();
        UpdateState();
    }

    /// <summary>
    /// <c>true</c> when the window empties the recycle bin instead of erasing the passed items.
    /// </summary>
    private bool IsRecycleBin => _function == ContextMenuFunction.EraseRecycler;

    /// <summary>
    /// Title of the window, combining what the window does with the application name.
    /// </summary>
    private string WindowTitle(string applicationTitle)
    {
        string action = IsRecycleBin ? Strings.Tools_RecycleBin_MenuText : Strings.Nav_SecureDelete;
        return action + " – " + applicationTitle;
    }

    /// <summary>
    /// Shows who asked for the cleanup in this compact window.
    /// </summary>
    private void ShowOrigin(string? requester)
    {
        if (requester is null)
            return;

        OriginNotice.Text = requester.Length == 0
            ? Strings.Quick_RequestedByUnknown
            : string.Format(Strings.Quick_RequestedBy, requester);
        OriginNotice.Visibility = Visibility.Visible;

        // The compact window is narrower than the full window, so long paths are shown wrapped.
        PathColumn.CellTemplate = (DataTemplate)FindResource("PathCellWrapped");
    }

    /// <summary>
    /// Help topic of the running operation; falls back to the default topic while no operation
    /// has started yet.
    /// </summary>
    private int HelpTopicId => _operation?.HelpTopicId ?? 205;

    /// <summary>
    /// <br />Description: <br />
    /// Window setup before its initial display<br />
    /// <br />
    /// Remarks: (when)<br />
    /// - after the window handle exists<br />
    /// - before the window becomes visible<br />
    /// - resize behavior, P/Invoke hooks and other HWND-bound setup go here<br />
    /// <br />
    /// See: OnContentRendered |OnContentRendered|<em>(after the window is visible)</em>,
    /// OnClosed |OnClosed|<em>(when the window finishes closing)</em><br />
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        MaximizeWindow.InitMaximizeWindow(this);
        SnapLayoutEx.InitSnapLayout(this);

        // The registered message id is the same for the whole session, so it is only fetched for
        // the first window.
        if (WindowsMessageShowHelp == -1)
        {
            WindowsMessageShowHelp = NativeMethods.RegisterWindowMessage("WM_SHOWHELP");
        }

        HelpProviderBase.ShowOnlineHelpCallback = ShowOnlineHelp;

        var src = (PresentationSource.FromVisual(this) as HwndSource);
        src?.AddHook(ShowHelp_WindowProc);
    }

    /// <summary>
    /// <br />Description: <br />
    /// Work that starts after the window is on screen<br />
    /// <br />
    /// Remarks: (when)<br />
    /// - only once, right after the first visible render<br />
    /// - the natural place for data loading that must not compete with window creation<br />
    /// <br />
    /// See: OnSourceInitialized |OnSourceInitialized|<em>(before the window becomes visible)</em>,
    /// OnClosed |OnClosed|<em>(when the window finishes closing)</em><br />
    /// </summary>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        // OnContentRendered can fire again; the flag ensures loading and the license check start
        // only once.
        if (_loadStarted)
            return;
        _loadStarted = true;

        _ = LoadItemsAsync();
        _ = CheckLicenseAsync();
    }

    /// <summary>
    /// Opens the online help at the given topic, or at the topic of the running operation when no
    /// topic is specified.
    /// </summary>
    private void ShowOnlineHelp(int helpId)
    {
        GoID.OpenHelpID(helpId < 0 ? HelpTopicId : helpId, null);
    }

    /// <summary>
    /// Handles WM_SHOWHELP messages and the F1 key, redirecting them to the online help browser.
    /// </summary>
    private static IntPtr ShowHelp_WindowProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam,
        ref bool handled)
    {
        if (msg == WindowsMessageShowHelp ||
            (msg == WM_KEYDOWN && wparam.ToInt32() == VK_F1))
        {
            HelpProviderBase.ShowOnlineHelpWnd(hwnd);
            handled = true;
        }

        // Zero is returned either way; only handled tells WPF whether the message was consumed.
        return IntPtr.Zero;
    }

    private void SystemParameters_StaticPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        AppTheme.Apply(this);
    }

    /// <summary>
    /// Suppresses the context menu of the window.
    /// </summary>
    private void Window_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        e.Handled = true;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // An ongoing erase is stopped first; the window closes once the operation has finished.
        var operation = _operation;
        // Closing is cancelled while an erase is running. The window closes itself later, and only
        // if Stop reported success.
        if (operation is { IsRunning: true })
        {
            e.Cancel = true;
            if (operation.Stop())
                _closeAfterOperation = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        SystemParameters.StaticPropertyChanged -= SystemParameters_StaticPropertyChanged;
        MessageChannel.QuestionEvent -= QuestionEvent_Occurred;

        // The temporary argument file kept for the context menu invocation is no longer needed.
        ContextMenuFileList.DeleteUsedList(Environment.GetCommandLineArgs());

        base.OnClosed(e);

        // The full window takes over the open application; shutting down here would close it.
        if (!_handedOver)
            ((App)Application.Current).SafeShutdown();
    }

    /// <summary>
    /// Shows the question that the erase process raises through <see cref="MessageChannel"/> as a
    /// confirmation dialog.
    /// </summary>
    /// <param name="sender">Not used.</param>
    /// <param name="e">The question parameters to ask and answer.</param>
    private void QuestionEvent_Occurred(object? sender, MessageChannel.QuestionEventArgs e)
    {
        // Questions can be raised from the erase threads. The dialog has to be shown on the UI
        // thread, and Invoke blocks the caller until it is answered.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => QuestionEvent_Occurred(sender, e));
            return;
        }

        ThreeButtonMessageBox dialog = new(e.QuestionParameters);
        dialog.ShowDialog();
    }

    /// <inheritdoc />
    public void OnServicesReady()
    {
        _servicesReady = true;
        // TrySetResult tolerates a repeated call, so a second notification does no harm.
        _servicesReadySource.TrySetResult();
        UpdateState();
    }

    // ------------------------------------------------------------------
    // Items to erase
    // ------------------------------------------------------------------

    /// <summary>
    /// Counts how many items will be erased. Scanning the folders is left to the engine, which
    /// reports the exact figures after the erase operation has started.
    /// </summary>
    private async Task LoadItemsAsync()
    {
        try
        {
            if (IsRecycleBin)
            {
                (long items, long size)? info = await Task.Run(RecycleBinInfo.Query);
                // -1 means the count is unknown. HasItems treats any non-zero value as something
                // to erase, so an unknown count still enables Delete.
                _recycleBinItems = info?.items ?? -1;
                _dataSize = info?.size ?? 0;
                WhatDetail.Text = info is null
                    ? Strings.Privacy_RecycleBin_Desc
                    : info.Value.items == 0
                        ? Strings.Quick_RecycleBin_Empty
                        : string.Format(Strings.Quick_RecycleBin_Content, info.Value.items.ToString("#,##0"),
                            EraseJobInfo.FormatSize(info.Value.size));
            }
            else
            {
                // The paths are added one at a time so the progress text can show "i of n". The
                // list changes off the UI thread inside Task.Run.
                for (int i = 0; i < _paths.Count; i++)
                {
                    string path = _paths[i];
                    WhatDetail.Text = string.Format(Strings.Files_Adding, i + 1, _paths.Count);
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

            MethodPicker.DataSize = _dataSize;
        }
        catch (Exception ex)
        {
            LoggingService.WriteToLog("QuickEraseWindow: reading the items failed: " + ex.Message);
        }
        finally
        {
            _itemsReady = true;
            UpdateHint();
            UpdateState();
        }

        // This runs after _itemsReady is set, so SSD detection reads the finished file list. It is
        // not awaited, so a slow drive query never holds back the question.
        _ = DetectSsdAsync();
    }

    /// <summary>
    /// Finds out whether the items are on solid-state drives, which switches the erase method
    /// when the settings ask for that.
    /// </summary>
    private async Task DetectSsdAsync()
    {
        List<string> paths = IsRecycleBin
            ? [Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.GetTempPath()]
            : [.. _model.Files.Select(row => row.FileSystemObjectPath ?? string.Empty)];
        if (paths.Count == 0)
            return;

        // Waits until the erase services are ready.
        await _servicesReadySource.Task;

        _isSsd = await Task.Run(() => EraseJobInfo.ArePathsOnSsd(paths));
        // The method is only changed before an operation exists, so a running erase keeps the
        // method it started with.
        if (_isSsd && SharedConfig.UserSettings.SolidErase && _operation is null)
            MethodPicker.SelectedMethod = EraseMethod.DOD_E;
    }

    /// <summary>
    /// Lets the window measure its content so no extra height is left below the buttons.
    /// </summary>
    private void FitJobToContent()
    {
        MinHeight = 0;
        if (WindowState == WindowState.Normal)
            SizeToContent = SizeToContent.Height;
    }

    /// <summary>
    /// Updates the one-line summary with the dropped items.
    /// </summary>
    private void UpdateFilesSummary()
    {
        int itemCount = _model.Files.Count;
        // Negative file counts are clamped to zero so they cannot lower the total.
        _fileCount = _model.Files.Sum(row => Math.Max(row.FileCount, 0));
        _dataSize = _model.Files.Sum(row => row.FileSystemObjectSize);

        if (itemCount == 0)
        {
            WhatTitle.Text = Strings.Quick_NothingToDelete;
            // At most three names are listed, and an ellipsis shows that more were passed.
            WhatDetail.Text = string.Join(", ", _paths.Take(3).Select(Path.GetFileName)) +
                              (_paths.Count > 3 ? ", …" : string.Empty);

            // The list is empty then, so there is no need for a place for it.
            FilesGrid.Visibility = Visibility.Collapsed;
            FitJobToContent();
        }
        else
        {
            WhatTitle.Text = string.Format(Strings.Job_Items, itemCount.ToString("#,##0"));
            WhatDetail.Text = string.Format(Strings.Job_FilesAndSize, _fileCount.ToString("#,##0"),
                EraseJobInfo.FormatSize(_dataSize));
        }
    }

    // ------------------------------------------------------------------
    // License
    // ------------------------------------------------------------------

    private async Task CheckLicenseAsync()
    {
        // The license object is created once and reused; ShowRegWizard needs it to exist before
        // the wizard can open.
        _licenseState = await Task.Run(() => AppLicensing.ValidateSilently(_license ??= new AppClientLicense()));
        _licenseChecked = true;

        TrialNotice.LaunchRegWizardCallback = ShowRegWizard;
        switch (_licenseState)
        {
            case null:
                TrialNotice.HideNotice();
                break;
            case { HasLicense: false }:
                TrialNotice.ShowNotActivated();
                break;
            // An expired trial is recognised by days left at or below zero. A negative count is
            // therefore treated as expired too.
            case { IsTrial: true, TrialDaysLeft: <= 0 }:
                TrialNotice.ShowExpired();
                break;
            default:
                TrialNotice.HideNotice();
                break;
        }

        // The default pattern in the switch also covers running trials, so a trial with days left
        // still hides the notice but changes the title.
        if (_licenseState?.IsTrial ?? false)
            Title = WindowTitle(string.Format(MelsaRa.License.RegWizardLib.Properties.Resources.App_Title_UnregisteredTrial, SharedGlobals.ApplicationName));

        UpdateState();
    }

    private async void ShowRegWizard()
    {
        if (_license is null)
            return;
        new AppRegWizard(null, _license).ShowDialog(false);
        await CheckLicenseAsync();
    }

    /// <summary>
    /// <c>true</c> while the license does not allow erasing.
    /// </summary>
    private bool IsLicenseLocked => _licenseState?.IsLocked ?? false;

    /// <summary>
    /// <c>true</c> once there is something to erase.
    /// </summary>
    private bool HasItems => IsRecycleBin ? _recycleBinItems != 0 : _model.Files.Count > 0;

    /// <summary>
    /// Reveals the question this window exists to answer once all parts are ready.
    /// </summary>
    private void UpdateState()
    {
        // The question appears only after services, items and license have all reported. The three
        // can finish in any order, so each of them calls UpdateState.
        bool prepared = _servicesReady && _itemsReady && _licenseChecked;
        LoadingRing.Visibility = _itemsReady ? Visibility.Collapsed : Visibility.Visible;
        PreparingPanel.Visibility = prepared ? Visibility.Collapsed : Visibility.Visible;
        HintText.Visibility = prepared ? Visibility.Visible : Visibility.Collapsed;
        // Delete needs something to erase; More options stays available even with nothing to
        // erase.
        DeleteButton.IsEnabled = prepared && HasItems && !IsLicenseLocked;
        MoreOptionsButton.IsEnabled = prepared && !IsLicenseLocked;
    }

    // ------------------------------------------------------------------
    // Erase job
    // ------------------------------------------------------------------

    private void MethodPicker_MethodChanged(object? sender, EventArgs e)
    {
        UpdateHint();
    }

    private void UpdateHint()
    {
        // MethodChanged can fire while InitializeComponent is still setting up the XAML, before
        // HintText exists.
        if (HintText is null)
            return; // still being constructed

        string passes = EraseJobInfo.PassesText(MethodPicker.SelectedMethod);
        HintText.Text = IsRecycleBin
            ? string.Format(Strings.Quick_RecycleBin_Hint, passes, MethodPicker.SelectedMethodName)
            : string.Format(Strings.Job_Hint, _fileCount.ToString("#,##0"), passes,
                MethodPicker.SelectedMethodName);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Puts the items into the task chain. Returns <c>false</c> when the chain could not be
    /// built.
    /// </summary>
    /// <returns><c>true</c> when chain is queued and ready to execute.</returns>
    private bool QueueTask()
    {
        // Any chain left from an earlier attempt is cleared so items are not queued twice.
        TasksToExecute.Clear();

        if (IsRecycleBin)
            return TasksToExecute.Add(DeleteRecyclerTask.Instance);

        using WaitCursor waitCursor = new();
        return FilesEraseJob.ApplyToTask(FilesEraseJob.PathsOf(_model.Files));
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (!DeleteButton.IsEnabled)
            return;
        if (!EraseWarnings.MayStartErase())
            return;
        // A chain that is queued and then not confirmed is cleared, so nothing stale stays in the
        // shared list.
        if (!QueueTask() || !EraseWarnings.Show())
        {
            TasksToExecute.Clear();
            return;
        }

        LoggingService.WriteToLog("QuickEraseWindow: start " + _function);

        StartOperation(new(
            MethodPicker.SelectedMethod,
            _isSsd,
            EncryptData: false,
            Shutdown: ShutdownSwitch.IsChecked ?? false,
            SaveReports: SaveReportSwitch.IsChecked ?? false));
    }

    /// <summary>
    /// Starts the shared operation view in place of the question.
    /// </summary>
    /// <param name="request">The operation to start.</param>
    private void StartOperation(EraseOperationRequest request)
    {
        var view = new EraseOperationView(request, this);

        // Progress can arrive off the UI thread, so the taskbar value is set through the
        // dispatcher. ProgressValue expects 0 to 1, so 45 % becomes 0.45.
        view.ProgressChanged += (_, _) => _ = Dispatcher.BeginInvoke(() =>
            TaskBarInfo.ProgressValue = view.ProgressPercent / 100d);
        view.Finished += (_, _) => OnOperationFinished();
        view.CloseRequested += (_, _) => Close();

        _operation = view;
        JobStep.Visibility = Visibility.Collapsed;
        OperationHost.Content = view;
        OperationHost.Visibility = Visibility.Visible;
        TaskBarInfo.ProgressState = TaskbarItemProgressState.Normal;

        // The MinHeight set for the question layout would otherwise stop the window from shrinking
        // to the operation view.
        MinHeight = 0;
        // This handler is added on every call; StartOperation runs once per window because the
        // question panel is hidden afterwards.
        SizeChanged += (_, _) => KeepOnWorkArea();
        if (WindowState == WindowState.Normal)
            SizeToContent = SizeToContent.Height;
    }

    /// <summary>
    /// Places the window back into the work area. SizeToContent grows it from the centre, which
    /// can push the top edge off the work area.
    /// </summary>
    private void KeepOnWorkArea()
    {
        if (WindowState != WindowState.Normal)
            return;

        nint hwnd = new WindowInteropHelper(this).Handle;
        NativeMethods.MONITORINFO monitor = new();
        if (hwnd == IntPtr.Zero ||
            !NativeMethods.GetMonitorInfo(NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST), monitor))
            return;

        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        // The monitor rectangle is in device pixels, while Top and Height are in
        // device-independent units. Example: rcWork.Top 48 at 150 % scaling gives 32.
        double areaTop = monitor.rcWork.Top / dpi.DpiScaleY;
        double areaHeight = (monitor.rcWork.Bottom - monitor.rcWork.Top) / dpi.DpiScaleY;

        // Made smaller first when it is taller than the work area.
        if (ActualHeight > areaHeight)
        {
            SizeToContent = SizeToContent.Manual;
            Height = areaHeight;
        }

        // Clamps the top edge between the work-area top and the lowest top that still fits the
        // window. Example: area top 0, height 1000, window 400 high, Top 700 gives min(700, 600) =
        // 600, then max(0, 600) = 600.
        double top = Math.Max(areaTop, Math.Min(Top, areaTop + areaHeight - Math.Min(ActualHeight, areaHeight)));
        // Sub-pixel differences are ignored, so rounding does not set Top again on every
        // SizeChanged.
        if (Math.Abs(top - Top) > 0.5)
            Top = top;
    }

    private void OnOperationFinished()
    {
        TaskBarInfo.ProgressState = TaskbarItemProgressState.None;

        if (_closeAfterOperation)
        {
            Close();
            return;
        }

        // The window is brought back from RunInBackground so the result is visible.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    private void MoreOptionsButton_Click(object sender, RoutedEventArgs e)
    {
        // The items are put into the task chain, which the full window takes over.
        if (!QueueTask() && !IsRecycleBin)
            TasksToExecute.Clear();

        LoggingService.WriteToLog("QuickEraseWindow: more options");
        // This must be set before Close, so that OnClosed does not shut the application down.
        _handedOver = true;
        MoreOptionsRequested?.Invoke(this, EventArgs.Empty);
        Close();
    }

    // ------------------------------------------------------------------
    // IEraseOperationHost
    // ------------------------------------------------------------------

    /// <inheritdoc />
    public void RunInBackground()
    {
        // The window is small enough to keep out of the way instead of taking over the display.
        WindowState = WindowState.Minimized;
    }

    /// <inheritdoc />
    public bool CloseWhenFinished => true;

    /// <inheritdoc />
    public string LeaveResultText => Strings.Close;

    /// <inheritdoc />
    public bool IsCompact => true;

    /// <inheritdoc />
    public void CloseApplication()
    {
        Close();
    }
}
