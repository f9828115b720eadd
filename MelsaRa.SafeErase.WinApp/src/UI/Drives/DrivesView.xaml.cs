/*
 * Lists disks and partitions in a grid so the user can pick targets either for whole-drive erasure
 * or for free-space wiping, as chosen by IsFreeSpaceMode, and then queues the matching task and
 * hands off to the main window's erase operation. LoadAsync builds the partition collection off
 * the UI thread, fills _model and wraps each entry in a row linked to its parent disk row; the
 * grid is bound to those rows. Check changes flow back through _model, and UpdateState then
 * recomputes the targets, the summary, the duration hint and the Next button. The view mode comes
 * from user settings on every navigation and is saved only when the user changes it. A
 * preselection passed on navigation waits until rows are loaded. StartErase runs the checks,
 * queues the task, asks for confirmation and only then clears the selection and starts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Configuration.Settings;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.SafeErase.WinApp.UI.Controls;
using MelsaRa.SafeErase.WinApp.UI.Controls.Support;
using MelsaRa.SafeErase.WinApp.UI.Dialogs;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.Shared.Lib.DiskControls.Drives;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.SafeErase.WinApp.UI.Drives;

// Erase drives / Free space. Options live in the user settings.
public partial class DrivesView : UserControl, INavigationPage
{
    /// <summary>
    /// Every change of mode re-runs ApplyMode, so texts, option panels and the Next button follow
    /// it. The default of false is drives mode.
    /// </summary>
    public static readonly DependencyProperty IsFreeSpaceModeProperty =
        DependencyProperty.Register(nameof(IsFreeSpaceMode), typeof(bool), typeof(DrivesView),
            new PropertyMetadata(false, (d, _) => ((DrivesView)d).ApplyMode()));

    public bool IsFreeSpaceMode
    {
        get => (bool)GetValue(IsFreeSpaceModeProperty);
        set => SetValue(IsFreeSpaceModeProperty, value);
    }

    public int HelpTopicId => IsFreeSpaceMode ? 206 : 203;

    /// <summary>
    /// Source of truth for selection: rows wrap its entries, SelectedTargets reads it, and its
    /// AnySelected drives the main window's dirty flag.
    /// </summary>
    private readonly DiskImagePartitionCollection _model = new();
    /// <summary>
    /// Bound to the grid and rebuilt in model order on each load.
    /// </summary>
    private readonly ObservableCollection<DriveRowViewModel> _rows = [];
    /// <summary>
    /// A single footer configuration reused by UpdateState, which replaces its hint and Next state
    /// on every call.
    /// </summary>
    private readonly WizardStepButtons _buttons = new()
    {
        PreviousVisible = true, PreviousCancel = true, NextVisible = true,
    };
    /// <summary>
    /// Set after a successful load and cleared by Refresh. It decides whether navigation starts a
    /// load and whether a preselection can be applied yet.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Stops overlapping loads and keeps Next disabled while rows are being rebuilt.
    /// </summary>
    private bool _loading;
    private DrivesViewMode _view;
    /// <summary>
    /// True while ApplyView pushes a view into the controls, so the Checked handlers and the
    /// IsSimpleView watcher do not treat that as a user choice.
    /// </summary>
    private bool _applyingView;
    /// <summary>
    /// Held until rows exist, then consumed once by ApplyPreselection.
    /// </summary>
    private FreeSpacePreselection? _pendingPreselection;
    /// <summary>
    /// Set only after InitializeComponent. Options_Changed and UpdateState return early until then,
    /// so handlers raised while the XAML is built touch no unset elements.
    /// </summary>
    private readonly bool _componentsCreated;

    public DrivesView()
    {
        InitializeComponent();
        // The simple view shows the rows DriveRowViewModel counts as tiles (ClearSelectionWithoutTile relies on it).
        DrivesGrid.TileFilter = DriveRowViewModel.TileFilter;
        _componentsCreated = true;
        // The list starts empty and is filled by LoadAsync.
        DrivesGrid.ItemsSource = _rows;
        // Previous leaves for the start page and passes askToLeave to the main window.
        Footer.MovePreviousCallback = () => MainWindow.Instance?.NavigateTo(NavTarget.Start, null, askToLeave: true);
        Footer.MoveNextCallback = StartErase;
        LockPanel.OpenSettingsCallback = () => MainWindow.Instance?.OpenSettingsDialog("freespace");
        // The method picker starts on the user's standard method from settings.
        MethodPicker.SelectedMethod = SharedConfig.UserSettings.StdMethod;
        AccessibilityHelper.NameExpanderHeader(OptionsExpander, Strings.Drives_Options_Title, OptionsSummary);

        // Watches IsSimpleView on this grid instance, because the grid can change it without going
        // through SetView.
        DependencyPropertyDescriptor.FromProperty(DriveSelectionControl.IsSimpleViewProperty,
            typeof(DriveSelectionControl)).AddValueChanged(DrivesGrid, (_, _) =>
        {
            // Reacts only to a user-side exit from Simple view. SetView then stores List in
            // settings, so the page and the grid agree again.
            if (!_applyingView && !DrivesGrid.IsSimpleView && _view == DrivesViewMode.Simple)
            {
                // The control can leave Simple View by itself; fall back to the list.
                SetView(DrivesViewMode.List);
            }
        });
        // The view is read from settings here and again in OnNavigatedTo, since the setting can
        // change between visits.
        ApplyView(SharedConfig.UserSettings.DrivesView);

        // Called directly because the property callback fires only when the value changes from its
        // default of false.
        ApplyMode();
    }

    public void OnNavigatedTo(object? parameter)
    {
        // Other parameter types are ignored, and any earlier pending preselection stays in place.
        if (parameter is FreeSpacePreselection pre)
        {
            _pendingPreselection = pre;
        }

        // The lock depends on the mode and is recomputed on each visit.
        LockPanel.Lock = FeatureLockedPanel.GetEraseLock(IsFreeSpaceMode);
        ApplyView(SharedConfig.UserSettings.DrivesView); // The view is per user.
        // Without administrator rights the grid is disabled and nothing is loaded.
        // ApplyPreselection then returns early, and the preselection stays pending.
        bool canList = LockPanel.Lock != FeatureLock.NotAdministrator;
        DrivesGrid.IsEnabled = canList;
        if (canList && !_loaded)
        {
            // Not awaited. LoadAsync logs its own failures and applies the pending preselection
            // when it finishes.
            _ = LoadAsync();
        }
        else
        {
            ApplyPreselection();
        }

        // Options are reread each visit so that changes made in the settings dialog show up.
        LoadOptions();
        UpdateState();
    }

    public bool CanNavigateAway()
    {
        // With nothing selected, leaving needs no question.
        if (!_model.AnySelected)
        {
            return true;
        }

        var dlg = new CustomMessageWindow(Strings.ApplyChangesWithoutDeletionListQuestion, false, true);
        if (dlg.ShowDialog() != true)
        {
            return false;
        }

        // After confirmation the whole model is deselected so nothing carries over to the next
        // visit.
        _model.Selected = false;
        UpdateState();
        return true;
    }

    private void ApplyMode()
    {
        bool f = IsFreeSpaceMode;
        ExplanationRun.Text = (f ? Strings.Drives_Explanation_FreeSpace
                                 : Strings.Drives_Explanation_Drives) + " ";
        SwitchModeRun.Text = f ? Strings.Drives_SwitchToDrives : Strings.Drives_SwitchToFreeSpace;
        FreeSpaceOptions.Visibility = f ? Visibility.Visible : Visibility.Collapsed;
        // Drive options appear only in drives mode and only where formatting is allowed; in
        // free-space mode both conditions drop them.
        DriveOptions.Visibility = !f && CanFormatAfterErase ? Visibility.Visible : Visibility.Collapsed;
        UpdateViewButton();
        UnpartitionedItem.IsChecked = SharedConfig.UserSettings.ShowUnpartitionedAreas;
        Footer.NextText = f ? Strings.Drives_Action_FreeSpace : Strings.Drives_Action_Drives;
        // The Next button is marked dangerous only in drives mode.
        Footer.IsNextDanger = !f;
        AutomationProperties.SetName(DrivesGrid,
            f ? Strings.PageTitle_FreeSpace : Strings.PageTitle_Drives);
        UpdateState();
    }

    private void ApplyView(DrivesViewMode view)
    {
        // The flag is reset in finally so that an exception in a setter cannot leave later user
        // clicks ignored.
        _applyingView = true;
        try
        {
            _view = view;
            // Simple and Partitions are separate flags on the grid; List is the case where both
            // are false.
            DrivesGrid.IsSimpleView = view == DrivesViewMode.Simple;
            DrivesGrid.ShowPartitionMap = view == DrivesViewMode.Partitions;
            SimpleViewSwitch.IsChecked = view == DrivesViewMode.Simple;
            ListViewSwitch.IsChecked = view == DrivesViewMode.List;
            PartitionsViewSwitch.IsChecked = view == DrivesViewMode.Partitions;
            UpdateViewButton();
        }
        finally
        {
            _applyingView = false;
        }
    }

    /// <summary>
    /// User-driven view change: it clears hidden selections, applies the view and then persists it.
    /// </summary>
    private void SetView(DrivesViewMode view)
    {
        if (view == DrivesViewMode.Simple)
        {
            // Selections that have no tile in Simple View would stay hidden; drop them.
            ClearSelectionWithoutTile();
        }

        ApplyView(view);
        // Settings are written only when the stored view actually differs.
        if (SharedConfig.UserSettings.DrivesView != view)
        {
            SharedConfig.UserSettings.DrivesView = view;
            SharedConfig.UserSettings.Save(false);
        }
    }

    private void ClearSelectionWithoutTile()
    {
        bool changed = false;
        // The first pass covers disk rows selected as whole disks. ToList takes the matches before
        // any are changed, so deselecting one row cannot alter which later rows match the lazy
        // filter.
        foreach (var row in _rows.Where(row => row.IsDisk && row.Partition.IsDiskSelected && !row.IsTile).ToList())
        {
            row.Partition.Selected = false;
            changed = true;
        }

        // The second pass covers partition rows. Selected is compared with true, so rows with a
        // null or false value are left alone.
        foreach (var row in _rows
            .Where(row => !row.IsDisk && row.Partition.Selected == true && !row.IsTile).ToList())
        {
            row.Partition.Selected = false;
            changed = true;
        }

        // If nothing was cleared, the dirty flag and footer are already correct.
        if (!changed)
        {
            return;
        }

        if (MainWindow.Instance is not null)
        {
            MainWindow.Instance.IsDirty = _model.AnySelected;
        }

        UpdateState();
    }

    private void ViewSwitch_Checked(object sender, RoutedEventArgs e)
    {
        if (_applyingView)
        {
            return;
        }

        // Any sender other than the Simple and Partitions switches maps to List.
        SetView(sender == SimpleViewSwitch ? DrivesViewMode.Simple
                : sender == PartitionsViewSwitch ? DrivesViewMode.Partitions : DrivesViewMode.List);
    }

    private void UpdateViewButton()
    {
        // The view menu button shows only in drives mode and outside Simple view.
        ViewButton.Visibility = !IsFreeSpaceMode && _view != DrivesViewMode.Simple
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void View_Click(object sender, RoutedEventArgs e)
    {
        if (ViewButton.ContextMenu is { } menu)
        {
            // Opens the button's context menu directly below it.
            menu.PlacementTarget = ViewButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    private void Unpartitioned_Click(object sender, RoutedEventArgs e)
    {
        // The setting is saved and the list reloaded. Only the drives-mode query reads this
        // setting.
        SharedConfig.UserSettings.ShowUnpartitionedAreas = UnpartitionedItem.IsChecked;
        SharedConfig.UserSettings.Save(false);
        Refresh_Click(sender, e);
    }

    private async Task LoadAsync()
    {
        // A second call during a load is dropped; the running load still sets _loaded when it
        // completes.
        if (_loading)
        {
            return;
        }

        _loading = true;
        BusyOverlay.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        // The mode is captured once, so the query and the rows agree even if the mode changes
        // during the await.
        bool freeSpace = IsFreeSpaceMode;
        try
        {
            // System drives are allowed in free-space mode and in the recovery environment.
            bool allowSystemDrives = freeSpace || SharedConfig.IsRecoveryEnvironment;
            // Drive enumeration runs on a pool thread. The continuation resumes on the UI thread,
            // where _model and _rows are changed.
            var collection = await Task.Run(() =>
            {
                ServiceInterface.RefreshDrives();
                // Free-space mode uses fixed arguments. In drives mode the second argument is the
                // negation of ShowUnpartitionedAreas.
                return freeSpace
                    ? PartitionHelper.GetPartitionCollection(true, true, true)
                    : PartitionHelper.GetPartitionCollection(false,
                        !SharedConfig.UserSettings.ShowUnpartitionedAreas, false);
            });
            _model.Init(collection, allowSystemDrives);
            var loadedDisks = new List<string>();
            bool disksOnly = false;
            var rowByPartition = new Dictionary<DiskPartition, DriveRowViewModel>();
            foreach (var p in _model)
            {
                // SortIndex is the count before insertion, so rows are numbered 0, 1, 2… in model
                // order. The same loadedDisks list is passed to every row.
                rowByPartition[p] = new DriveRowViewModel(p, freeSpace, loadedDisks, disksOnly)
                {
                    SortIndex = rowByPartition.Count,
                };
            }

            // Parents are linked in a second pass, after all rows exist, so a disk listed after
            // its partitions is still found. A parent missing from the collection leaves
            // ParentDrive unset.
            foreach (var row in rowByPartition.Values)
            {
                if (row.Partition.ParentDisk is { } parent && rowByPartition.TryGetValue(parent, out var parentRow))
                {
                    row.ParentDrive = parentRow;
                }
            }

            // The old rows are replaced only after the new ones are built, so a failure earlier
            // keeps the previous list.
            _rows.Clear();
            foreach (var p in _model)
            {
                _rows.Add(rowByPartition[p]);
            }

            _loaded = true;
            ApplyPreselection();
        }
        catch (Exception ex)
        {
            // On failure _loaded stays false, so the next visit or a refresh tries again.
            CommonUtilities.LogException(ex);
        }
        finally
        {
            _loading = false;
            BusyOverlay.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
            UpdateState();
        }
    }

    private void ApplyPreselection()
    {
        // The preselection waits until rows are loaded.
        if (_pendingPreselection is null || !_loaded)
        {
            return;
        }

        // Only partition rows that can be selected are matched, by normalized volume letter
        // ignoring case.
        foreach (var row in _rows.Where(row => !row.IsDisk && row.IsSelectable))
        {
            if (row.VolumeLetter is not null &&
                _pendingPreselection.Volumes.Any(volume => string.Equals(
                    CommandLineArgs.NormalizeVolume(volume), CommandLineArgs.NormalizeVolume(row.VolumeLetter),
                    StringComparison.OrdinalIgnoreCase)))
            {
                row.Partition.Selected = true;
            }
        }

        // The preselection is consumed even if no volume matched.
        _pendingPreselection = null;
        UpdateState();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // _loaded is cleared so the reload counts as a fresh load.
        _loaded = false;
        _ = LoadAsync();
    }

    private void DrivesGrid_CheckedChanged(object sender, EventArgs e)
    {
        if (MainWindow.Instance is not null)
        {
            MainWindow.Instance.IsDirty = _model.AnySelected;
        }

        UpdateState();
    }

    private void SwitchMode_Click(object sender, RoutedEventArgs e)
    {
        // Switching mode navigates to the other page target instead of flipping the property here.
        MainWindow.Instance?.NavigateTo(IsFreeSpaceMode ? NavTarget.Drives : NavTarget.FreeSpace, null);
    }

    private void LoadOptions()
    {
        FreeSpaceSwitch.IsChecked = SharedConfig.UserSettings.EraseFreeSpace;
        DeepEraseSwitch.IsChecked = SharedConfig.UserSettings.EraseClusterTips;
        MftSwitch.IsChecked = SharedConfig.UserSettings.EraseMFT;
        // The SSD line only shows the setting's state; it is changed in the settings dialog that
        // SsdSettings_Click opens.
        SsdRun.Text = (SharedConfig.UserSettings.SolidErase
            ? Strings.Drives_Options_Ssd : Strings.Drives_Options_SsdOff) + " ";
        UpdateOptionsSummary();
    }

    private void Options_Changed(object sender, EventArgs e)
    {
        if (!_componentsCreated)
        {
            return;
        }

        // Only check boxes in free-space mode write settings. Other senders, and any change in
        // drives mode, only refresh the summary and footer.
        if (IsFreeSpaceMode && sender is CheckBox)
        {
            SharedConfig.UserSettings.EraseFreeSpace = FreeSpaceSwitch.IsChecked == true;
            SharedConfig.UserSettings.EraseClusterTips = DeepEraseSwitch.IsChecked == true;
            SharedConfig.UserSettings.EraseMFT = MftSwitch.IsChecked == true;
            SharedConfig.UserSettings.Save(false);
            // The run takes the free-space options from the task, as the settings dialog sets them.
            FreeSpaceWipingTask.Parameter.EraseFreeSpace = SharedConfig.UserSettings.EraseFreeSpace && CommonUtilities.UserIsAdministrator;
            FreeSpaceWipingTask.Parameter.EraseClusterTips = SharedConfig.UserSettings.EraseClusterTips;
            FreeSpaceWipingTask.Parameter.EraseMFTRecords = SharedConfig.UserSettings.EraseMFT;
            // The lock is recomputed because the saved options feed into it.
            LockPanel.Lock = FeatureLockedPanel.GetEraseLock(true);
        }

        UpdateOptionsSummary();
        UpdateState();
    }

    private void UpdateOptionsSummary()
    {
        // The method part shows the SSD erase name when that setting is on; the format part always
        // shows the picked method.
        string method = SharedConfig.UserSettings.SolidErase
            ? Strings.Method_SolidErase : MethodPicker.SelectedMethodName;
        string format = MethodPicker.SelectedMethodName;
        // Free-space mode adds cluster-tip and MFT states; drives mode adds a format note when
        // formatting follows the erase.
        OptionsSummary.Text = IsFreeSpaceMode
            ? string.Format(Strings.Drives_Options_Summary, method, format,
                OnOff(SharedConfig.UserSettings.EraseClusterTips), OnOff(SharedConfig.UserSettings.EraseMFT))
            : string.Format(Strings.Drives_Options_SummaryDrives, method, format)
                + (FormatAfterErase ? " · " + Strings.Drives_Options_SummaryFormat : string.Empty);
    }

    /// <summary>
    /// Formatting after the erase is unavailable in Fortress and BlueCon configurations.
    /// </summary>
    private static bool CanFormatAfterErase => !SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon;

    private bool FormatAfterErase => !IsFreeSpaceMode && CanFormatAfterErase && FormatSwitch.IsChecked == true;

    private static string OnOff(bool value) => value ? Strings.Drives_On : Strings.Drives_Off;

    private void SsdSettings_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance?.OpenSettingsDialog("ssd");
    }

    private List<EraseTarget> SelectedTargets()
    {
        if (IsFreeSpaceMode)
        {
            // Free-space targets are selected partition entries that carry an item; disk entries
            // are skipped.
            return _model.Where(p => !p.IsDrive && p.Selected == true && p.Item is not null)
                .Select(p => p.Item!).ToList();
        }

        // Generic lister for the shared disk-erase rules.
        return DiskEraseSelection.GetTargets(_model.Where(p => p.Item is not null)
            .Select(p => new DiskSelectionRow(p.Item!, p.IsDrive, p.IsDrive ? p.IsDiskSelected : p.Selected,
                p.ParentDisk?.IsDiskSelected == true)));
    }

    private void UpdateState()
    {
        if (!_componentsCreated)
        {
            return;
        }

        // Size example in free-space mode: selected partitions with 10 GB free and a null free
        // value sum to 10 GB, since null counts as zero. Drives mode sums the target sizes
        // instead.
        var targets = SelectedTargets();
        string names = string.Join(", ", targets.Select(t => t.DisplayName));
        long size = IsFreeSpaceMode
            ? _model.Where(p => !p.IsDrive && p.Selected == true).Sum(p => (long)(p.Free ?? 0))
            : targets.Sum(t => t.Size);
        SummaryText.Text = targets.Count == 0
            ? Strings.Drives_SummaryNone
            : string.Format(IsFreeSpaceMode ? Strings.Drives_Summary_FreeSpace
                : Strings.Drives_Summary_Drives, names, EraseJobInfo.FormatSize(size));
        MethodPicker.DataSize = size;

        // The estimated duration uses the picked method and the computed size.
        string duration = EraseJobInfo.EstimateDuration(MethodPicker.SelectedMethod, size);
        var hint = new TextBlock
        {
            Text = targets.Count == 0 ? string.Empty
                : IsFreeSpaceMode ? string.Format(Strings.Drives_Hint_Duration, duration)
                : string.Format(Strings.Drives_Hint_DrivesWarning, names, duration),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
        };
        // A resource reference keeps the brush tied to the current theme resources.
        hint.SetResourceReference(TextBlock.ForegroundProperty,
            IsFreeSpaceMode ? "TextSecondaryBrush" : "StatusErrorDarkBrush");
        _buttons.WizardActions = hint;
        // Next needs at least one target, no lock and no load in progress.
        _buttons.NextEnabled = targets.Count > 0 && LockPanel.Lock == FeatureLock.None && !_loading;
        Footer.UpdateWizardButtons(_buttons);
    }

    // True when every erased target lies on an SSD.
    private static bool AllOnSsd(IEnumerable<EraseTarget> targets) =>
        targets.All(t => t is DiskTarget { DiskType: XmlDiskType.Ssd }
            or PartitionTarget { DiskType: XmlDiskType.Ssd });

    private void StartErase()
    {
        var targets = SelectedTargets();
        // The same checks as the Next button, repeated here because the callback can run
        // regardless of button state.
        if (targets.Count == 0 || LockPanel.Lock != FeatureLock.None)
        {
            return;
        }

        if (!EraseWarnings.MayStartErase())
        {
            return;
        }

        // The queue is emptied first so only this run's task is executed.
        TasksToExecute.Clear();
        bool ok = IsFreeSpaceMode ? ApplyFreeSpace(targets) : ApplyDrives(targets);
        if (!ok)
        {
            return;
        }

        if (IsFreeSpaceMode)
        {
            // Free-space runs show the shared warnings instead of the security-code dialog.
            if (!EraseWarnings.Show())
            {
                return;
            }
        }
        else
        {
            string names = string.Join(", ", targets.Select(DiskEraseSelection.GetConfirmationName));
            var osWarnings = OperatingSystemDetection.GetOperatingSystemWarnings(targets);
            // The format warning appears only when at least one whole disk is targeted.
            var extraWarnings = FormatAfterErase && targets.Any(t => t is DiskTarget)
                ? new List<string> { Strings.Confirm_FormatAfterErase }
                : new List<string>();
            string message = string.Join(Environment.NewLine,
                new[] { string.Format(Strings.Confirm_LastWarning, names) }
                    .Concat(DiskEraseSelection.GetUnlistedPartitionWarnings(targets))
                    .Concat(osWarnings).Concat(extraWarnings));

            var dlg = new SecurityCodeDialog(Strings.Confirm_Title_Drives, message,
                Strings.Confirm_Button_Drives, osWarnings.Count > 0) { Owner = Window.GetWindow(this) };
            // Asset tag and disposition are cleared on each disk target before the details panel
            // is built, so every confirmation starts with empty fields.
            var drives = targets.OfType<DiskTarget>().ToList();
            foreach (var drive in drives)
            {
                drive.AssetTag = null;
                drive.Disposition = null;
            }

            ErasureDetailsPanel? details = drives.Count > 0
                ? new ErasureDetailsPanel(drives, DiskEraseSelection.GetConfirmationName)
                : null;
            if (details is not null)
            {
                dlg.ShowDetails(details);
            }

            // If the dialog is cancelled, the queue is emptied so no task is left waiting.
            if (dlg.ShowDialog() != true)
            {
                TasksToExecute.Clear();
                return;
            }

            // Details entered in the panel are copied to the disk task only after confirmation.
            details?.Apply(DiskEraseTask.Instance);
            // A run of partitions only carries no classification from an earlier disk run.
            if (details is null)
                DiskEraseTask.Instance.ErasureClassification = null;
        }

        if (MainWindow.Instance is not null)
        {
            MainWindow.Instance.IsDirty = false;
        }

        // Selection and the format switch are reset before the hand-off so the next visit starts
        // clean.
        _model.Selected = false;
        FormatSwitch.IsChecked = false;
        UpdateOptionsSummary();
        UpdateState();
        // The request carries the method and whether every target is an SSD; an empty list counts
        // as all SSD for All.
        MainWindow.Instance?.StartEraseOperation(new EraseOperationRequest(MethodPicker.SelectedMethod,
            AllOnSsd(targets)));
    }

    // Queues the free-space wiping task for the chosen volumes.
    private static bool ApplyFreeSpace(List<EraseTarget> targets)
    {
        var task = FreeSpaceWipingTask.Instance;
        // A missing task or target list reports failure, and StartErase stops.
        if (task?.UserSelectedEraseTargets is null)
        {
            return false;
        }

        // The previous run's targets are replaced.
        task.UserSelectedEraseTargets.Clear();
        foreach (var t in targets)
        {
            task.UserSelectedEraseTargets.Add(t);
        }

        // If the queue refuses the task, its targets are cleared so it holds no stale selection.
        if (!TasksToExecute.Add(task))
        {
            task.UserSelectedEraseTargets.Clear();
            return false;
        }

        return true;
    }

    // Queues the disk erase task; refuses when a target holds the running system.
    private bool ApplyDrives(List<EraseTarget> targets)
    {
        var task = DiskEraseTask.Instance;
        if (task is null)
        {
            return false;
        }

        // Earlier selections on the shared task instance are dropped.
        task.ClearSelectedObjects();
        foreach (var target in targets)
        {
            // Outside Fortress and BlueCon, a disk is refused if it is offline-only or if any
            // listed partition with the same DiskId is a system or offline-only partition. A
            // partition is refused if it is one itself. One refusal fails the whole run.
            if (!SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon && target switch
                {
                    DiskTarget d => d.IsOnlyDestructableOffline
                        || _model.Any(p => p.Item is PartitionTarget part
                            && (part.IsSystemDrive || part.IsOnlyDestructableOffline)
                            && part.DiskId == d.DiskId),
                    PartitionTarget partition => partition.IsSystemDrive || partition.IsOnlyDestructableOffline,
                    _ => false,
                })
            {
                return false; // Never erase the OS drive, nor a disk holding it.
            }

            if (target is DiskTarget off)
            {
                // Each disk target takes the page's current format choice.
                off.FormatAfterErase = FormatAfterErase;
            }

            task.UserSelectedEraseTargets?.Add(target);
        }

        // Success needs at least one added target and acceptance by the queue. Otherwise the
        // task's selection is cleared again.
        if (task.UserSelectedEraseTargets?.Count > 0 && TasksToExecute.Add(task))
        {
            return true;
        }

        task.ClearSelectedObjects();
        return false;
    }
}
