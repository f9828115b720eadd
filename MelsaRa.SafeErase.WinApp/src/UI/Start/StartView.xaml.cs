using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.SafeErase.WinApp.UI.QuickErase;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.ResetForSale;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI.Controls;
using MelsaRa.SafeErase.WinApp.UI.Privacy;
using MelsaRa.SafeErase.WinApp.UI.Sale;
using MelsaRa.SafeErase.WinApp.UI.Tools;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.SafeErase.WinApp.UI.Start
{
    public partial class StartView : UserControl, INavigationPage
    {
        // Reloaded each time the status card is updated.
        private CleanupHistory _history = new();

        // Recycle-Bin size is queried off-thread (shell enumeration can stall for seconds); until
        // the first answer ships, the row shows a placeholder.
        private (long Items, long Size)? _recycleBin;
        private bool _recycleBinKnown;
        private int _recycleBinRequest;

        // Cheap guard against a slower XmlReportLite.GetAllReports finishing after a faster
        // re-visit and writing the label with stale data.
        private int _lastCleanupRequest;

        private readonly StatusCardViewModel _card = new();
        private readonly ObservableCollection<ActionCardViewModel> _tiles = [];

        public StartView()
        {
            InitializeComponent();
            StatusCard.DataContext = _card;
            Tiles.ItemsSource = _tiles;

            // The status card recommends erasing traces — in Fortress Mode and on a BlueCon host that
            // erase is not offered, so the card is hidden.
            if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
            {
                // Hiding the card leaves the tiles header first on the page, so its top margin is
                // removed.
                StatusCard.Visibility = System.Windows.Visibility.Collapsed;
                TilesHeader.Margin = new System.Windows.Thickness(0, 0, 0, 12);
            }

            // The tiles are built here and rebuilt on each navigation; the status card fills only
            // on navigation.
            InitStatusCard();
            BuildTiles();
        }

        /// <summary>Illustration on the status card.</summary>
        private void InitStatusCard()
        {
            _card.Illustration = UiIcons.Get("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/illustrations/secure-erase-112.png");
        }

        // ------------------------------------------------------------------
        // Status card
        // ------------------------------------------------------------------

        /// <summary>
        /// Recommend-to-erase card: how fresh each trace category is, what the Recycle Bin holds, and an
        /// "Erase traces" action. The history roundtrip is synchronous (the file is tiny), so the card is
        /// current the moment the view appears.
        /// </summary>
        private void UpdateStatusCard()
        {
            _history = CleanupHistory.Load();
            ShowStatus();
            ShowLastCleanup(t => _card.LeadText = t);
            RefreshRecycleBin();
        }

        /// <summary>
        /// Rebuilds headline, body and rows for the current <see cref="_history"/> and the cached
        /// <see cref="_recycleBin"/>. Called first with the trace stamps alone — the rows render
        /// straight away — then again once the off-thread Recycle-Bin query answers.
        /// </summary>
        private void ShowStatus()
        {
            CleanupHistory history = _history;
            int                                interval      = SharedConfig.UserSettings.RecommendationIntervalDays;
            System.DateTime                    now           = System.DateTime.Now;
            bool                               traceNever    = history.Latest is null;
            bool                               browserDue    = CleanupHistory.IsDue(history.BrowserData,     interval, now);
            bool                               windowsDue    = CleanupHistory.IsDue(history.WindowsData,     interval, now);
            bool                               freeSpaceDue  = CleanupHistory.IsDue(history.FreeSpaceLatest, interval, now);
            bool                               tracesDue     = browserDue || windowsDue || freeSpaceDue;

            _card.Symbol           = StatusCardSymbol.None;
            _card.ShowProgress     = false;
            _card.ExtraActionContent = null;
            if (traceNever)
            {
                _card.Headline = Strings.Status_Traces_Headline_First;
                _card.BodyText = Strings.Status_Traces_Body_First;
            }
            else if (tracesDue)
            {
                // Only the due categories that have a stamp contribute; a due category with no
                // stamp drops out through OfType, so the list can be empty even when traces are
                // due.
                List<int> overdueDays = [.. new[] { browserDue   ? history.BrowserData     : null,
                                                    windowsDue   ? history.WindowsData     : null,
                                                    freeSpaceDue ? history.FreeSpaceLatest : null }.OfType<System.DateTime>()
                                                                                                    .Select(time => CleanupHistory.DaysSince(time, now))];
                // The headline quotes the oldest overdue stamp, e.g. stamps 9 and 15 days old give
                // 15; with no dated overdue category it falls back to a generic recommendation.
                _card.Headline = overdueDays.Count > 0
                                     ? string.Format(Strings.Status_Traces_Headline_Due, overdueDays.Max())
                                     : Strings.Status_Traces_Headline_Recommended;
                _card.BodyText = string.Format(Strings.Status_Traces_Body_Due, interval);
            }
            else
            {
                _card.Headline = string.Format(Strings.Status_Traces_Headline_Recent, RelativeDay(history.Latest!.Value));
                _card.BodyText = string.Empty;
            }

            _card.SymbolToolTip = _card.Headline;
            _card.BodyActionText = _card.HasBodyText ? Strings.Status_Action_LearnWhy : string.Empty;
            // A fresh dialog is created per click, owned by this view's window so it stays on top
            // of it.
            _card.BodyCommand = new RelayCommand(() => new RiskInfoDialog { Owner = Window.GetWindow(this) }.ShowDialog());
            // Due pills are tinted only once any cleanup is on record; on the very first run all
            // rows stay neutral and the headline alone carries the recommendation.
            bool tracesKnown = !traceNever;
            _card.Rows = [
                Row(Strings.Status_Row_Browser,   history.BrowserData,     Strings.Status_Pill_NeverErased,      tracesKnown && browserDue,   now, LastOn(history.BrowserData)),
                Row(Strings.Status_Row_Windows,   history.WindowsData,     Strings.Status_Pill_NeverErased,      tracesKnown && windowsDue,   now, LastOn(history.WindowsData)),
                Row(Strings.Status_Row_FreeSpace, history.FreeSpaceLatest, Strings.Status_Pill_NeverOverwritten, tracesKnown && freeSpaceDue, now,
                    // Name each overwritten drive with its own date.
                    string.Join(" · ", history.FreeSpace.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                                              .Select(pair => string.Format(Strings.Status_Detail_DriveOn, pair.Key, pair.Value.ToString("d"))))),
                RecycleBinRow(history),
            ];
            _card.PrimaryActionText  = Strings.Status_Action_EraseTraces;
            _card.PrimaryCommand     = new RelayCommand(EraseTraces);
            // The primary action is de-emphasised only when history exists and nothing is due.
            _card.IsPrimaryActionQuiet = !traceNever && !tracesDue;
            // The empty-bin alternative is hidden only for a bin known to hold zero items; an
            // unknown or failed query still offers it.
            _card.Alternatives       = _recycleBin is { Items: 0 }
                ? Array.Empty<StatusCardActionViewModel>()
                : [new StatusCardActionViewModel { Text = Strings.Tools_RecycleBin_MenuText,
                                                   Command = new RelayCommand(EmptyRecycleBin) }];
            _card.MoreActions        = Array.Empty<StatusCardMenuItemViewModel>();
            // The countdown shows only when nothing is due and the interval is positive; with an
            // interval of zero or less no next date can be computed.
            _card.MetaText           = traceNever || tracesDue || interval <= 0
                                           ? string.Empty
                                           : string.Format(Strings.Status_Hint_NextRecommendation, DaysUntilNextRecommendation(history, interval, now));
        }

        private static StatusCardRowViewModel Row(string label, System.DateTime? last, string never, bool recommended,
                                                  System.DateTime now, string detail)
        {
            // Age buckets by day: 0 reads "today", 1 "yesterday", anything else as a day count.
            string age = last is null
                             ? never
                             : CleanupHistory.DaysSince(last.Value, now) switch
                                   {
                                       0 => Strings.Status_Pill_Today,
                                       1 => Strings.Status_Pill_Yesterday,
                                       var days => string.Format(Strings.Status_Pill_DaysAgo, days),
                                   };
            // The age always reads first, with a separate tinted due marker — the eye finds due rows
            // by colour without giving up "5 days ago".
            return new StatusCardRowViewModel
            {
                Label      = label,
                PillText   = recommended ? string.Format(Strings.Status_Pill_Recommended, age) : age,
                Tone       = recommended ? PillTone.Attention : PillTone.Neutral,
                DetailText = detail,
            };
        }

        /// <summary>
        /// Three states: "…" until the first query answers, an empty pill when the answer was null,
        /// otherwise the item count and size.
        /// </summary>
        private StatusCardRowViewModel RecycleBinRow(CleanupHistory history) => new()
        {
            Label      = Strings.Status_Row_RecycleBin,
            PillText   = _recycleBinKnown
                             ? _recycleBin is { } bin
                                   ? (bin.Items == 0 ? Strings.Status_Pill_Empty
                                                     : string.Format(Strings.Quick_RecycleBin_Content, bin.Items.ToString("#,##0"), EraseJobInfo.FormatSize(bin.Size)))
                                   : string.Empty
                             : "…",
            Tone       = PillTone.Neutral,
            DetailText = history.RecycleBin is { } lastEmptied
                             ? string.Format(Strings.Status_Detail_BinLastOn, lastEmptied.ToString("d"))
                             : string.Empty,
        };

        private static string LastOn(System.DateTime? last) =>
            last is { } time ? string.Format(Strings.Status_Detail_LastOn, time.ToString("d")) : string.Empty;

        /// <summary>Days until the earliest due date lands — the recommendation kicks in then.</summary>
        private static int DaysUntilNextRecommendation(CleanupHistory history, int interval, System.DateTime now) =>
            new[] { history.BrowserData, history.WindowsData, history.FreeSpaceLatest }
                .OfType<System.DateTime>()
                .Select(time => interval - CleanupHistory.DaysSince(time, now))
                .DefaultIfEmpty(interval)
                .Min();

        /// <summary>
        /// (Re-)queries the Recycle Bin off-thread; stale answers from a slower earlier Navigated
        /// event are dropped via the request counter.
        /// </summary>
        private async void RefreshRecycleBin()
        {
            // Every call takes a new ticket before awaiting; only the call holding the latest
            // ticket may publish its result.
            int request = ++_recycleBinRequest;
            (long Items, long Size)? bin = await Task.Run(RecycleBinInfo.Query);
            // A newer call has bumped the counter since this query started, so its answer
            // supersedes this one; writing here would overwrite fresher data.
            if (request != _recycleBinRequest) return;
            _recycleBin = bin;
            // Set even when the query yields null, so the row switches from the placeholder to an
            // empty pill instead of staying on "…".
            _recycleBinKnown = true;
            ShowStatus();
        }

        /// <summary>
        /// Erase traces: lets the user pick the trace areas in the traces dialog and runs the selection
        /// with the configured standard method.
        /// </summary>
        private async void EraseTraces()
        {
            // Tasks and settings used below depend on background start-up work, so the erase flow
            // waits for it first.
            await MainWindow.WaitForBackgroundInitializationAsync();

            await TaskInstances.EnsureWindowsAndInternetTasksAsync();
            if (!EraseWarnings.MayStartErase())
                return;

            // The trace areas need the Recycle Bin's items+size. Reuse the live-dashboard count when
            // it is already in, otherwise query off the UI thread.
            CleanupHistory history = _history;
            (long Items, long Size)? bin = _recycleBinKnown
                                               ? _recycleBin
                                               : await Task.Run(RecycleBinInfo.Query);
            TracesPlan   plan = TracesPlan.Create(history, bin);
            // Free-space drive discovery can take time, so it runs off the UI thread under a wait
            // cursor before the dialog needs the list.
            using (new WaitCursor())
                await Task.Run(plan.LoadFreeSpaceDrives);

            EraseMethod standardMethod = SharedConfig.UserSettings.StdMethod;
            TracesDialog dialog = new(plan, new Function.Utilities.Constants.TMethod(standardMethod).Name, DateTime.Now)
            {
                Owner = Window.GetWindow(this)
            };
            bool? dialogResult = dialog.ShowDialog();
            // Closing or cancelling the dialog gives null or false; only an explicit confirmation
            // continues.
            if (dialogResult != true)
                return;

            IReadOnlySet<TracesArea> selection = dialog.Selection;
            List<BaseTask> selected = [];
            if (selection.Contains(TracesArea.BrowserData))
                selected.AddRange(plan.BrowserTasks);
            if (selection.Contains(TracesArea.WindowsData))
                selected.AddRange(plan.WindowsTasks);
            if (selection.Contains(TracesArea.RecycleBin))
                selected.Add(DeleteRecyclerTask.Instance);

            // The shared queue is rebuilt from scratch so tasks left from an earlier run are not
            // executed along with this selection.
            TasksToExecute.Clear();
            foreach (BaseTask task in selected)
                TasksToExecute.Add(task);

            // Free space is queued after the other tasks and only when QueueFreeSpace accepts it,
            // since the task can be disabled or refuse to be added.
            bool freeSpaceQueued = selection.Contains(TracesArea.FreeSpace)
                                   && QueueFreeSpace(plan);

            // Nothing selected, or everything refused: no run starts and the dialog choice is
            // silently dropped.
            if (TasksToExecute.Count == 0)
                return;

            // Programs are closed only for the selected tasks, before the final warning; either
            // refusal must empty the queue so no stale tasks remain.
            if (!await PrivacyView.CloseRunningProgramsAsync(selected) || !EraseWarnings.Show())
            {
                // Declining leaves nothing queued.
                TasksToExecute.Clear();
                return;
            }

            bool includeLocations = false;
            // When the free-space task is queued the SSD check is skipped and locations stay
            // excluded.
            if (!freeSpaceQueued)
            {
                string[] paths =
                [
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Path.GetTempPath(),
                ];
                using WaitCursor waitCursor = new();
                includeLocations = await Task.Run(() => EraseJobInfo.ArePathsOnSsd(paths));
            }

            MainWindow.Instance?.StartEraseOperation(new EraseOperationRequest(standardMethod, includeLocations));
        }

        /// <summary>
        /// Empties the Recycle Bin as an erase run of its own once the user confirmed it in the
        /// Recycle-Bin dialog.
        /// </summary>
        private async void EmptyRecycleBin()
        {
            if (!EraseWarnings.MayStartErase())
                return;

            (long Items, long Size)? bin = await Task.Run(RecycleBinInfo.Query);
            // An empty bin is reported and cached at once, so the status card drops the empty-bin
            // action without waiting for another refresh.
            if (bin is { Items: 0 })
            {
                MessageBoxEx.Show(Strings.Quick_RecycleBin_Empty, Strings.Tools_RecycleBin_MenuText,
                                  MessageBoxButton.OK, MessageBoxImage.Information, false);
                _recycleBin = bin;
                ShowStatus();
                return;
            }

            EraseMethod standardMethod = SharedConfig.UserSettings.StdMethod;
            bool? dialogResult = new RecycleBinDialog(bin, standardMethod) { Owner = Window.GetWindow(this) }.ShowDialog();
            if (dialogResult != true)
                return;

            await TaskInstances.EnsureWindowsTasksAsync();
            TasksToExecute.Clear();
            // The recycler task must be the only item in the queue; if it cannot be added or the
            // warning is declined, the queue is emptied again.
            if (!TasksToExecute.Add(DeleteRecyclerTask.Instance) || !EraseWarnings.Show())
            {
                TasksToExecute.Clear();
                return;
            }

            string[] paths =
            [
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Path.GetTempPath(),
            ];
            bool includeLocations;
            using (new WaitCursor())
                includeLocations = await Task.Run(() => EraseJobInfo.ArePathsOnSsd(paths));

            MainWindow.Instance?.StartEraseOperation(new EraseOperationRequest(standardMethod, includeLocations));
        }

        /// <summary>
        /// Arms the Free-Space task for the partitions of the plan and reports whether it was queued.
        /// </summary>
        private static bool QueueFreeSpace(TracesPlan plan)
        {
            FreeSpaceWipingTask task = FreeSpaceWipingTask.Instance;
            // Without a target collection or any candidate drive there is nothing to arm, so the
            // task is not queued.
            if (task?.UserSelectedEraseTargets is null || plan.FreeSpaceDrives.Count == 0)
                return false;

            // Refresh the enabled state first — BaseTask.Enabled may otherwise be stale.
            task.UpdateEnabledState();
            if (!task.Enabled)
            {
                Internals.Log?.Info(
                    $"Erase traces: free space skipped, task is disabled by missing rights or by policy (IsAdmin={Function.Utilities.Common.CommonUtilities.UserIsAdministrator})");
                return false;
            }

            // Targets are replaced, not merged, so drives chosen in an earlier run are not wiped
            // again.
            task.UserSelectedEraseTargets.Clear();
            foreach (var target in plan.FreeSpaceDrives)
                task.UserSelectedEraseTargets.Add(target);
            if (TasksToExecute.Add(task))
                return true;

            // Add refused — clear the targets again so the wipe never runs unselected.
            task.UserSelectedEraseTargets.Clear();
            return false;
        }

        /// <inheritdoc/>
        public int HelpTopicId => SharedConfig.IsFortressMode
                                      ? 214
                                      : 200;

        /// <inheritdoc/>
        public void OnNavigatedTo(object? parameter)
        {
            RefreshLicense();
            UpdateStatusCard();
        }

        /// <inheritdoc/>
        public bool CanNavigateAway() => true;

        /// <summary>
        /// Rebuilds the action tiles so that features locked by the current license are shown disabled
        /// with an explanatory tooltip.
        /// </summary>
        public void RefreshLicense()
        {
            BuildTiles();
        }

        private void BuildTiles()
        {
            // Cleared and rebuilt on every license refresh so lock states reflect the current
            // license.
            _tiles.Clear();

            // Erase: different file types / folders. Always available.
            _tiles.Add(Tile("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/files-56.png|pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/erase-overlay-56.png", Strings.Tile_FilesFolders, Strings.Tile_FilesFolders_Desc,
                () => Navigate(NavTarget.FilesFolders)));

            // Erase: Free Space.
            _tiles.Add(EraseTile("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/erase-free-space-56.png", Strings.Tile_FreeSpace, Strings.Tile_FreeSpace_Desc,
                NavTarget.FreeSpace, freeSpace: true));

            // Erase: whole drives.
            _tiles.Add(EraseTile("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/drive-56.png|pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/erase-overlay-56.png", Strings.Tile_Drives, Strings.Tile_Drives_Desc,
                NavTarget.Drives, freeSpace: false));

            // Erase: browser and Windows data. Locked in Fortress Mode and on a BlueCon host.
            bool privacyAvailable = !SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon;
            ActionCardViewModel browserDataTile = Tile("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/erase-browser-data-56.png", Strings.Tile_BrowserData, Strings.Tile_BrowserData_Desc,
                () => Navigate(NavTarget.Privacy, PrivacySection.BrowserData));
            ActionCardViewModel windowsDataTile = Tile("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/erase-windows-data-56.png", Strings.Tile_WindowsData, Strings.Tile_WindowsData_Desc,
                () => Navigate(NavTarget.Privacy, PrivacySection.WindowsData));
            if (!privacyAvailable)
            {
                // Tiles stay visible but disabled, with a tooltip giving the reason.
                browserDataTile.IsEnabled = windowsDataTile.IsEnabled = false;
                browserDataTile.ToolTip = windowsDataTile.ToolTip = Strings.Tile_Locked_FortressMode;
            }
            _tiles.Add(browserDataTile);
            _tiles.Add(windowsDataTile);

            // Erase: complete PC. Always available.
            _tiles.Add(Tile("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/pc-56.png|pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/erase-overlay-56.png", Strings.Tile_TotalErase, Strings.Tile_TotalErase_Desc,
                () => Navigate(NavTarget.FortressMode)));

            // Reset-for-sale is offered only where privacy erase is available and the switch
            // allows it.
            if (privacyAvailable && ResetForSaleSwitch.IsEnabled)
                _tiles.Add(Tile("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/restore-56.png|pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/erase-overlay-56.png", Strings.ResetForSale, Strings.Tile_ResetForSale_Desc, OpenResetForSale));
        }

        private static void OpenResetForSale()
        {
            new ResetForSaleDialog { Owner = MainWindow.Instance }.ShowDialog();
        }

        private static ActionCardViewModel Tile(string icon, string title, string description, Action action)
        {
            return new ActionCardViewModel
            {
                Icon = UiIcons.Get(icon),
                Title = title,
                Description = description,
                Command = new RelayCommand(action),
            };
        }

        /// <summary>
        /// An erase tile with the trial/administrator lock from
        /// <see cref="FeatureLockedPanel.GetEraseLock"/> mapped to the tile rendering.
        /// </summary>
        private static ActionCardViewModel EraseTile(string icon, string title, string description, NavTarget target, bool freeSpace)
        {
            ActionCardViewModel tile = Tile(icon, title, description, () => Navigate(target));
            // Only trial and administrator locks change the tile; any other lock value leaves it
            // as a plain tile.
            switch (FeatureLockedPanel.GetEraseLock(freeSpace))
            {
                case FeatureLock.Trial:
                    tile.IsTrialRestricted = true;
                    break;
                case FeatureLock.NotAdministrator:
                    tile.ToolTip = Strings.FeatureLocked_Admin;
                    break;
            }

            return tile;
        }

        /// <summary>
        /// Switches the main window to another page.
        /// </summary>
        private static void Navigate(NavTarget target, object? parameter = null)
        {
            MainWindow.Instance?.NavigateTo(target, parameter);
        }

        /// <summary>Natural phrasing for the latest cleanup's date in the headline.</summary>
        private static string RelativeDay(System.DateTime time)
        {
            // Compares calendar dates, so a stamp from late yesterday reads "yesterday" even if
            // under 24 hours ago; a future stamp clamps to "today".
            int days = (System.DateTime.Today - time.Date).Days;
            return days switch
                   {
                       <= 0 => Strings.Status_Relative_Today,
                       1    => Strings.Status_Relative_Yesterday,
                       _    => string.Format(Strings.Status_Relative_Days, days),
                   };
        }

        /// <summary>
        /// Posts "Last cleanup: ..." once the report archive has been enumerated off-thread. Stale results
        /// from a slower finish are dropped.
        /// </summary>
        private async void ShowLastCleanup(Action<string> show)
        {
            // Same ticket scheme as the Recycle-Bin refresh: a slower enumeration that finishes
            // after a newer call must not overwrite the label.
            int request = ++_lastCleanupRequest;
            // Clears the previous text first, so an old summary never shows while the new
            // enumeration is still running.
            show(string.Empty);
            string text = await Task.Run(LastCleanupText);
            if (request == _lastCleanupRequest)
                show(text);
        }

        /// <summary>
        /// Summary line for the most recent regular cleanup, e.g. "Last cleanup: 14/06/2025 09:12 —
        /// Browser data, Free space — Success". <see cref="XmlReportLite.GetAllReports"/> walks and
        /// parses the whole reports archive, so this runs on a background thread (<see cref="ShowLastCleanup"/>).
        /// </summary>
        private static string LastCleanupText()
        {
            try
            {
                // Analysis runs are excluded; only the newest real cleanup counts.
                XmlReportLite? last = XmlReportLite.GetAllReports()
                                                   .Where(report => !report.IsAnalyse)
                                                   .OrderByDescending(report => report.CreationDate)
                                                   .FirstOrDefault();
                if (last is null)
                    return string.Empty;   // no cleanup recorded yet — hide the line

                // At most two task names are listed to keep the line short.
                string tasks = last.XmlReportTasks.Count > 0
                                   ? string.Join(", ", last.XmlReportTasks.Take(2))
                                   : string.Empty;
                // Any status other than Success, Warning or Error reads as aborted.
                string result = last.ReportStatus switch
                                    {
                                        XmlReportStatus.Success   => Strings.Status_Cleanup_Success,
                                        XmlReportStatus.Warning   => Strings.Status_Cleanup_Warnings,
                                        XmlReportStatus.Error     => Strings.Status_Cleanup_Failed,
                                        _                         => Strings.Status_Cleanup_Aborted,
                                    };
                return string.Format(Strings.Status_LastCleanup, last.CreationDate.ToString("g"), tasks, result);
            }
            catch (Exception ex)
            {
                Function.Utilities.Common.CommonUtilities.LogException(ex);
                return string.Empty;
            }
        }
    }
}
