/*
 * Shows the user's erasure reports as a filtered, grouped list with a status line, and offers
 * toolbar and row commands to import, export, open and delete reports. LoadAsync reads every
 * report on the thread pool, checks each against the erasure record chain, and stores the result
 * in _rows and _chain. Rebuild then filters those rows with the popup checkboxes, groups them by
 * recency and refreshes the status line, commands and hints. Delete and import change the files
 * and then narrow _rows or reload. _busy and _loadGeneration keep overlapping deletions and loads
 * from interfering.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.WinApp.EldaDor;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.SafeErase.WinApp.UI.Reports;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Grouping;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.SafeErase.WinApp.UI.Reports
{
    /// <summary>
    /// Window page: own erasure reports, grouped by recency, newest first. Enter or Space opens the report; the row menu offers export and
    /// delete. Delete all removes every loaded report.
    /// </summary>
    public partial class ReportsView : UserControl, INavigationPage {
        /// <summary>
        /// Rebuild sets this to the report summary plus any chain gap note. The setter is private,
        /// so only this view writes it.
        /// </summary>
        public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register("StatusText", typeof(string), typeof(ReportsView), new PropertyMetadata(string.Empty));

        private const string GlyphImport = "\uE8B5";
        private const string GlyphDeleteAll = "\uE74D";
        private const string GlyphFilter = "\uE71C";
        private readonly Button _importButton;
        private readonly Button _deleteAllButton;
        private readonly Button _filterButton;
        /// <summary>
        /// Chain read by the most recent load that finished without an exception. A failed load
        /// leaves the previous value in place.
        /// </summary>
        private ErasureRecordChainReport _chain;
        /// <summary>
        /// Every loaded row, unfiltered and newest first. Matches filters them only when Rebuild
        /// runs, so a filter change needs no reload.
        /// </summary>
        private List<ReportRowViewModel> _rows = new List<ReportRowViewModel>();
        /// <summary>
        /// Each load takes the next number and applies its result only if no later load has
        /// started. For example, if load 1 is still running when an import starts load 2, load 1
        /// finishes, sees 1 != 2 and discards its rows.
        /// </summary>
        private int _loadGeneration;
        /// <summary>
        /// True while a load is running; UpdateVisibility then shows the loading hint in place of
        /// the list.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// True during a deletion. It makes DeleteAsync return at once and disables import and
        /// delete-all.
        /// </summary>
        private bool _busy;

        public ReportsView() {
            InitializeComponent();

            _importButton = AppToolbarActions.CreateButton(GlyphImport, MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Cmd_Import);
            _importButton.Click += Import_Click;
            // The button is hidden when SharedConfig.IsBlueCon is set, but its click handler is
            // still attached.
            _importButton.Visibility = SharedConfig.IsBlueCon ? Visibility.Collapsed : Visibility.Visible;

            _deleteAllButton = AppToolbarActions.CreateButton(GlyphDeleteAll, MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Cmd_DeleteAll);
            _deleteAllButton.ToolTip = MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Cmd_DeleteAll_ToolTip;
            _deleteAllButton.Click += DeleteAll_Click;

            _filterButton = AppToolbarActions.CreateButton(GlyphFilter, MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Cmd_Filter);
            // The tooltip names the complete function: on the narrow button only the funnel is visible.
            _filterButton.ToolTip = MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Filter_Title;
            _filterButton.Click += Filter_Click;
            FilterPopup.PlacementTarget = _filterButton;

            // Focus is set later, at Input priority, so it runs after the Opened handler returns
            // and the popup's content can accept focus.
            FilterPopup.Opened += delegate { Dispatcher.InvokeAsync(() => FilterKindErase.Focus(), DispatcherPriority.Input); };
            // Focus goes back to the filter button only if it was inside the popup or nowhere. If
            // the popup closed because the user clicked another control, that control keeps focus.
            FilterPopup.Closed += delegate { if (FilterPopup.Child.IsKeyboardFocusWithin || Keyboard.FocusedElement == null) _filterButton.Focus(); };
            // Escape is marked handled so the key does not travel on to the page after closing the
            // popup.
            FilterPopup.PreviewKeyDown += delegate (object _, KeyEventArgs e) { if (e.Key == Key.Escape) { FilterPopup.IsOpen = false; e.Handled = true; } };

            ToolbarActions = AppToolbarActions.CreateRow(_importButton, _deleteAllButton, _filterButton);
            // Nothing is loaded yet, so delete-all starts disabled and the filter label reflects
            // the checkboxes' initial state.
            UpdateCommands();
        }

        public int HelpTopicId => 208;

        public string StatusText {
            get => (string)GetValue(StatusTextProperty);
            private set => SetValue(StatusTextProperty, value);
        }

        public FrameworkElement ToolbarActions { get; }

        public void OnNavigatedTo(object parameter) {
            // The load is not awaited; LoadAsync catches its own exceptions. Every navigation to
            // the page reads the reports again.
            _ = LoadAsync();
        }

        /// <summary>
        /// Leaving is never blocked; a running load or deletion goes on, and its result is applied
        /// to this view.
        /// </summary>
        public bool CanNavigateAway() {
            return true;
        }

        private async Task LoadAsync() {
            // The number is taken before the first await, so a load started later always gets a
            // higher value.
            int generation = ++_loadGeneration;
            _loading = true;
            // Called with empty=false, so the empty hint stays hidden until the rows arrive.
            UpdateVisibility();
            var list = new List<ReportRowViewModel>();
            try {
                ErasureRecordChainReport chain = null;
                // Reading and verifying every report would block the window; it runs on the thread pool with a bounded degree of parallelism.
                list = await Task.Run(() => {
                    // Sorting happens before the parallel step. AsOrdered keeps the newest-first
                    // order in the resulting list even though rows are built in parallel.
                    // Parallelism is the smaller of 4 and the core count: 2 cores give 2, 8 cores
                    // give 4.
                    List<XmlReportLite> reports = XmlReportLite.GetAllReports();
                    chain = ServiceInterface.GetErasureRecordChain();
                    return reports.OrderByDescending(report => report.CreationDate).AsParallel().AsOrdered().WithDegreeOfParallelism(Math.Min(4, Environment.ProcessorCount))
                        .Select(report => {
                            // The verification state is written back onto the report object; each
                            // report is handled by exactly one worker.
                            report.SignatureState = ReportVerification.Evaluate(report.FileName, chain).State;
                            return new ReportRowViewModel(report, ReportSummary.FromReport(report));
                        }).ToList();
                });
                // This runs after the await, on the window's thread, so _chain and _rows are only
                // written there.
                _chain = chain;
            } catch (Exception exception) {
                // The failure is only logged. list is still the empty list created above, so the
                // page shows no reports.
                CommonUtilities.LogException(exception);
            }
            // A newer load has started. This one leaves _loading and the list to that load.
            if (generation != _loadGeneration)
                return;
            _rows = list;
            _loading = false;
            Rebuild();
        }

        private void Rebuild() {
            // One timestamp is used for every row, so all rows are sorted into buckets against the
            // same instant.
            DateTime now = DateTime.Now;
            HashSet<string> collapsed = CollapsedGroups();
            // Groups are ordered by bucket key, and GroupBy keeps the newest-first order inside
            // each group. A group starts collapsed if its key string is in the saved setting, and
            // SaveCollapsed is handed over to store later toggles.
            var groups = _rows.Where(Matches).GroupBy(row => RecencyGrouping.Classify(row.Summary.CreationDate, now)).OrderBy(group => group.Key)
                .Select(group => new ReportGroupViewModel(group.Key, new ObservableCollection<ReportRowViewModel>(group), collapsed.Contains(group.Key.ToString()), SaveCollapsed)).ToList();
            GroupsList.ItemsSource = groups;
            // The summary counts all loaded rows, not just those that pass the filter.
            StatusText = SummaryText(_rows) + ChainGapText(_chain);
            UpdateCommands();
            // The list is empty when no report passes the filter, including when none are loaded.
            UpdateVisibility(groups.Count == 0);
        }

        private void UpdateVisibility(bool empty = false) {
            LoadingHint.Visibility = _loading ? Visibility.Visible : Visibility.Collapsed;
            Scroller.Visibility = _loading ? Visibility.Collapsed : Visibility.Visible;
            // Separates "no reports exist" from "the filter hides them all" for the wording of the
            // empty hint.
            bool none = _rows.Count == 0;
            EmptyHint.Visibility = !_loading && empty ? Visibility.Visible : Visibility.Collapsed;
            // No reports at all has its own wording; otherwise the filter hides them.
            EmptyTitle.Text = none ? MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Empty_Title : MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Empty_FilteredTitle;
            EmptyText.Text = none ? MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Empty_Text : MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Empty_FilteredText;
        }

        private void UpdateCommands() {
            _deleteAllButton.IsEnabled = !_busy && _rows.Count > 0;
            _importButton.IsEnabled = !_busy;
            // The label shows the number of active criteria even with the popup closed.
            int active = ActiveFilterCount();
            // Expects the filter button's content to be a StackPanel whose last TextBlock is the
            // label. Any other shape leaves the label unchanged.
            if (_filterButton.Content is StackPanel content && content.Children.OfType<TextBlock>().LastOrDefault() is TextBlock label)
                label.Text = active == 0 ? MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Cmd_Filter : string.Format(MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Cmd_FilterActive, active);
        }

        /// <summary>
        /// Example: three rows, two Success and one Error, produce the parts for 2 and 1, and the
        /// total format receives 3 and both parts joined by ", ". A status outside the four named
        /// here counts only in the total.
        /// </summary>
        private static string SummaryText(IReadOnlyCollection<ReportRowViewModel> rows) {
            if (rows.Count == 0)
                return MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Summary_None;
            var parts = new List<string>();
            // Only the states that occur are named; deleting the last good report must not leave a dangling ", 0 without errors".
            void Part(XmlReportStatus status, string format) {
                int count = rows.Count(row => row.Summary.Status == status);
                if (count > 0)
                    parts.Add(string.Format(format, count));
            }
            Part(XmlReportStatus.Success, MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Summary_Ok);
            Part(XmlReportStatus.Warning, MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Summary_Warning);
            Part(XmlReportStatus.Error, MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Summary_Error);
            Part(XmlReportStatus.Aborted, MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Summary_Aborted);
            // One report takes the singular format.
            string total = rows.Count == 1 ? MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Summary_One : MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Summary;
            return string.Format(total, rows.Count, string.Join(", ", parts));
        }

        /// <summary>
        /// A non-empty return value always begins with the separator "– " and closes the status line.
        /// </summary>
        private static string ChainGapText(ErasureRecordChainReport chain) {
            // Null happens when a load failed before the chain was read.
            if (chain == null || !chain.HasGaps)
                return string.Empty;
            return " – " + string.Format(MelsaRa.SafeErase.Resources.Properties.Strings.Reports_ChainGap_Summary, string.Join(", ", chain.Gaps.Select(gap => gap.ToString(System.Globalization.CultureInfo.CurrentCulture))));
        }

        /// <summary>
        /// The setting is a comma-separated list of bucket key strings. A null setting gives an
        /// empty set, and blank or padded entries are trimmed or dropped, so " a, ,b" yields {a,
        /// b}.
        /// </summary>
        private static HashSet<string> CollapsedGroups() {
            var set = new HashSet<string>();
            string value = SharedConfig.UserSettings.ReportGroupsCollapsed ?? string.Empty;
            foreach (string part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                set.Add(part);
            return set;
        }

        /// <summary>
        /// The setting is read again on each toggle, so the stored states of other groups are kept.
        /// The change is saved straight away.
        /// </summary>
        private void SaveCollapsed(ReportGroupViewModel group) {
            HashSet<string> set = CollapsedGroups();
            if (group.IsCollapsed)
                set.Add(group.Bucket.ToString());
            else
                _ = set.Remove(group.Bucket.ToString());
            SharedConfig.UserSettings.ReportGroupsCollapsed = string.Join(",", set);
            SharedConfig.UserSettings.Save(false);
        }

        private bool Matches(ReportRowViewModel row) {
            // Any kind other than ShutdownCheck or FreeSpaceCleanup falls under the erase
            // checkbox. Likewise, any status other than Warning, Error or Aborted falls under the
            // OK checkbox.
            bool kind = row.Summary.Kind == ReportKind.ShutdownCheck ? FilterKindCheck.IsChecked == true
                : row.Summary.Kind == ReportKind.FreeSpaceCleanup ? FilterKindClean.IsChecked == true
                : FilterKindErase.IsChecked == true;
            bool status = row.Summary.Status == XmlReportStatus.Warning ? FilterStatusWarning.IsChecked == true
                : row.Summary.Status == XmlReportStatus.Error ? FilterStatusError.IsChecked == true
                : row.Summary.Status == XmlReportStatus.Aborted ? FilterStatusAborted.IsChecked == true
                : FilterStatusOk.IsChecked == true;
            // Week means 7 days and month means 30; any other period choice gives 0, which sets no
            // date limit. With week chosen, a report matches if it was created no earlier than
            // exactly seven days before now.
            int days = FilterPeriodWeek.IsChecked == true ? 7 : FilterPeriodMonth.IsChecked == true ? 30 : 0;
            bool period = days == 0 || row.Summary.CreationDate >= DateTime.Now.AddDays(-days);
            return kind && status && period;
        }

        private int ActiveFilterCount() {
            // Returns 0 while the checkbox field is still unset.
            if (FilterKindErase == null)
                return 0;
            // Each unchecked checkbox counts as one active criterion, and any period other than
            // "all" adds one more. For example, shutdown checks and errors unchecked with "week"
            // selected gives 3.
            int count = new[] { FilterKindErase, FilterKindCheck, FilterKindClean, FilterStatusOk, FilterStatusWarning, FilterStatusError, FilterStatusAborted }.Count(box => box.IsChecked != true);
            return count + (FilterPeriodAll.IsChecked == true ? 0 : 1);
        }

        private void Filter_Click(object sender, RoutedEventArgs e) {
            FilterPopup.IsOpen = !FilterPopup.IsOpen;
        }

        private void Filter_Changed(object sender, RoutedEventArgs e) {
            // Rebuilds from the rows already in memory; nothing is read from disk.
            Rebuild();
        }

        /// <summary>
        /// Reset filter: all eight criteria checked again, i.e. every report shown.
        /// </summary>
        private void ResetFilter_Click(object sender, RoutedEventArgs e) {
            foreach (CheckBox box in new[] { FilterKindErase, FilterKindCheck, FilterKindClean, FilterStatusOk, FilterStatusWarning, FilterStatusError, FilterStatusAborted })
                box.IsChecked = true;
            FilterPeriodAll.IsChecked = true;
            Rebuild();
        }

        /// <summary>
        /// Explicit close, so it is visible that the popup takes effect right away.
        /// </summary>
        private void CloseFilter_Click(object sender, RoutedEventArgs e) {
            FilterPopup.IsOpen = false;
        }

        private static ReportRowViewModel RowOf(object sender) {
            // The sender is an element inside a row template, and its DataContext is that row. For
            // any other sender the result is null.
            return (sender as FrameworkElement)?.DataContext as ReportRowViewModel;
        }

        private void Row_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            if (RowOf(sender) is { } row)
                Open(row);
        }

        private void Row_Invoked(object sender, EventArgs e) {
            if (RowOf(sender) is { } row)
                Open(row);
        }

        private void Row_KeyDown(object sender, KeyEventArgs e) {
            ReportRowViewModel row = RowOf(sender);
            if (row == null)
                return;
            // Return and Space open the report. Delete asks to delete only this row, naming its
            // date and time in the question.
            if (e.Key == Key.Return || e.Key == Key.Space) {
                Open(row);
                e.Handled = true;
            } else if (e.Key == Key.Delete) {
                _ = DeleteAsync(new[] { row }, string.Format(MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Delete_Confirm, row.DateText + " " + row.TimeText));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Constructs the report window directly and shows it with the main window as owner.
        /// </summary>
        private static void Open(ReportRowViewModel row) {
            // The wait cursor covers only building the window. Show is not modal, so several
            // report windows can be open at once.
            using (new WaitCursor())
                new ReportWindow(row.Report.FileName, ReportExport.TemplateFolder) { Owner = Application.Current.MainWindow }.Show();
        }

        private async void Export_Click(object sender, RoutedEventArgs e) {
            ReportRowViewModel row = RowOf(sender);
            if (row == null)
                return;
            // Null means the user cancelled the file dialog.
            string fileName = ReportExport.AskFileName(row.Report.FileName);
            if (fileName == null)
                return;
            bool ok;
            // The wait cursor stays for the whole awaited export and is reset afterwards.
            using (new WaitCursor()) {
                ok = await Task.Run(() => {
                    // An exception inside the export is logged and turned into false, so the error
                    // form below handles both failure paths.
                    try { return ReportExport.Export(new ReportViewModel(row.Report.FileName), ReportExport.TemplateFolder, fileName, null, null); } catch (Exception exception) { CommonUtilities.LogException(exception); return false; }
                });
            }
            if (!ok)
                new ErrorForm(MelsaRa.SafeErase.Resources.Properties.Strings.ErrorOccured).Show();
        }

        private void Delete_Click(object sender, RoutedEventArgs e) {
            ReportRowViewModel row = RowOf(sender);
            if (row != null)
                _ = DeleteAsync(new[] { row }, string.Format(MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Delete_Confirm, row.DateText + " " + row.TimeText));
        }

        private void DeleteAll_Click(object sender, RoutedEventArgs e) {
            // Passes every loaded row, including those hidden by the filter, and the confirmation
            // states that full count.
            _ = DeleteAsync(_rows.ToArray(), string.Format(MelsaRa.SafeErase.Resources.Properties.Strings.Reports_DeleteAll_Confirm, _rows.Count));
        }

        /// <summary>
        /// Removes the given reports after confirmation and stops at the first one that cannot be deleted.
        /// </summary>
        private async Task DeleteAsync(IReadOnlyList<ReportRowViewModel> rows, string question) {
            // An empty list, or a deletion already running, returns without showing the question.
            if (rows.Count == 0 || _busy)
                return;
            // Only an explicit true from the dialog continues; closing it any other way cancels.
            if (new CustomMessageWindow(question, false, true).ShowDialog() != true)
                return;
            _busy = true;
            UpdateCommands();
            string error = null;
            var deleted = new List<ReportRowViewModel>();
            try {
                await Task.Run(() => {
                    string folder = SharedConfig.UserSettings.ReportsFolder;
                    // The erase method is chosen once for the whole batch, from the user's
                    // settings and whether the reports folder is on an SSD.
                    EraseMethod method = EraseMethodSelector.ResolveMethod(SharedConfig.UserSettings.StdMethod, EraseJobInfo.ArePathsOnSsd(new[] { folder }), SharedConfig.UserSettings.SolidErase);
                    foreach (ReportRowViewModel row in rows) {
                        // The first failure ends the loop, so the rows deleted before it stay in
                        // the deleted list and the rest remain.
                        if (!DeleteReportsTask.DeleteReportList(row.Report, method)) {
                            error = MelsaRa.SafeErase.Resources.Properties.Strings.ReportCouldnotBeDeleted;
                            return;
                        }
                        deleted.Add(row);
                    }
                });
            } catch (Exception exception) {
                CommonUtilities.LogException(exception);
                // The exception message is appended to the general text for the error form.
                error = MelsaRa.SafeErase.Resources.Properties.Strings.ReportCouldnotBeDeleted + " " + exception.Message;
            }
            // Runs on success, failure and exception alike. Only rows actually deleted are
            // dropped, so if the third of five fails, two are removed and three remain, without a
            // reload.
            _busy = false;
            _rows = _rows.Except(deleted).ToList();
            Rebuild();
            if (error != null)
                new ErrorForm(error).Show();
        }

        /// <summary>
        /// Copies the chosen report and its companion files; an overwrite removes a companion file belonging to the older report.
        /// </summary>
        private async void Import_Click(object sender, RoutedEventArgs e) {
            var dlg = new OpenFileDialog {
                Multiselect = true,
                Filter = MelsaRa.SafeErase.Resources.Properties.Strings.XmlFileFilter,
                Title = MelsaRa.SafeErase.Resources.Properties.Strings.AddFile
            };
            if (dlg.ShowDialog() != true)
                return;
            var imported = new List<string>();
            foreach (string file in dlg.FileNames) {
                try {
                    // The file keeps its own name in the reports folder and overwrites any report
                    // with the same name there.
                    string target = Path.Combine(SharedConfig.UserSettings.ReportsFolder, Path.GetFileName(file));
                    File.Copy(file, target, true);
                    // A companion file shares the report's base name. If the source has none but
                    // the target folder holds one from an older report, that one is deleted so it
                    // does not pair with the new report.
                    foreach (string companion in new[] { ".qualerio", ".json" }) {
                        string source = Path.ChangeExtension(file, companion);
                        string copy = Path.ChangeExtension(target, companion);
                        if (File.Exists(source))
                            File.Copy(source, copy, true);
                        else if (File.Exists(copy))
                            File.Delete(copy);
                    }
                    // Only files whose copy steps all succeeded are recorded. A failure shows a
                    // modal error, and the loop moves on to the next file.
                    imported.Add(target);
                } catch (Exception exception) {
                    CommonUtilities.LogException(exception);
                    new ErrorForm(MelsaRa.SafeErase.Resources.Properties.Strings.ImportFailed).ShowDialog();
                }
            }
            // Verification is done once per batch, off the UI thread.
            if (imported.Count > 0) {
                try {
                    // The chain is read again and the imported reports are verified on the thread
                    // pool; the result text is then shown modally on the window's thread.
                    ShowImportResult(await Task.Run(() => ImportResult(imported)));
                } catch (Exception exception) {
                    CommonUtilities.LogException(exception);
                }
            }
            // The list is reloaded even if every file failed, as long as the dialog was confirmed.
            await LoadAsync();
        }

        private static string ImportResult(IReadOnlyCollection<string> reports) {
            // The summary gives five counts (reports, valid, changed, unsigned, legacy), which
            // fill the result format in that order.
            ReportVerificationSummary summary = ReportVerification.Summarize(reports, ServiceInterface.GetErasureRecordChain());
            return string.Format(MelsaRa.SafeErase.Resources.Properties.Strings.Reports_Import_Result, summary.Reports, summary.Valid, summary.Changed, summary.Unsigned, summary.Legacy);
        }

        private static void ShowImportResult(string text) {
            new CustomMessageWindow(text, false, false).ShowDialog();
        }

    }
}
