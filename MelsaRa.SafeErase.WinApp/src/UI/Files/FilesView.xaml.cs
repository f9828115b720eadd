/*
 * Runs a two-step wizard for erasing files and folders. Step 1 builds a list of paths in the view
 * model from a file dialog, a folder dialog, drag and drop, or the targets held by
 * DeleteFilesFoldersTask.Instance. Step 2 shows a summary with the erase method, report and
 * shutdown choices. The flags _isBusy and _isJobStep are shared by most handlers and decide which
 * panel is shown, which buttons and keys work, and which help topic applies. Starting clears
 * TasksToExecute, writes the list into the task through FilesEraseJob, shows warnings, then hands
 * an EraseOperationRequest to the main window and empties the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.WinApp.UI.Controls;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.SafeErase.WinApp.UI.Files {
    using Properties = MelsaRa.SafeErase.Resources.Properties;

    /// <summary>
    /// Page for choosing files and folders and erasing them, in two steps:
    /// the selection of the deletion list and the job with method and options.
    /// </summary>
    public partial class FilesView : UserControl, INavigationPage {
        /// <summary>
        /// Single list read by both steps; every count and size shown on the page is summed from it
        /// on demand rather than cached.
        /// </summary>
        private readonly FilesCollectionViewModel _model = new FilesCollectionViewModel();
        /// <summary>
        /// Previous on step 1 is flagged as a cancel; NextEnabled is set each time by
        /// UpdateSelectionState from the list count and the busy flag.
        /// </summary>
        private readonly WizardStepButtons _selectionButtons = new WizardStepButtons {
            PreviousVisible = true,
            PreviousCancel = true,
            NextVisible = true
        };
        /// <summary>
        /// Passed to JobFooter each time ShowJobStep shows step 2.
        /// </summary>
        private readonly WizardStepButtons _jobButtons = new WizardStepButtons {
            PreviousVisible = true,
            NextVisible = true
        };
        /// <summary>
        /// True only while AddAsync runs; it blocks further adds and drops, and disables removing
        /// and Next.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Selects the help topic, the header title and back command, and turns off the Delete and
        /// Ctrl+A keys of step 1.
        /// </summary>
        private bool _isJobStep;
        /// <summary>
        /// Filled in later by the SSD check started in ShowJobStep and passed into the erase
        /// request by StartErase.
        /// </summary>
        private bool _isSsd;

        public FilesView() {
            InitializeComponent();

            FilesGrid.ItemsSource = _model.Files;

            // wizard buttons keep track of the list as well
            _model.Files.CollectionChanged += (_, _) =>
                Dispatcher.BeginInvoke(UpdateSelectionState);

            // Previous on the selection step goes back to the start page;
            // Next moves on to step 2
            SelectionFooter.MovePreviousCallback = () =>
                MainWindow.Instance?.NavigateTo(NavTarget.Start, null, true);
            SelectionFooter.MoveNextCallback = ShowJobStep;

            // step 2 goes back to the selection or starts the erasure
            JobFooter.NextText = Properties.Strings.Job_DeleteNow;
            JobFooter.MovePreviousCallback = ShowSelectionStep;
            JobFooter.MoveNextCallback = StartErase;

            // Brings the summary, drop zone and Next button in line with the empty list before any
            // change event fires.
            UpdateSelectionState();
        }

        /// <summary>
        /// The help topic follows the current step.
        /// </summary>
        public int HelpTopicId => _isJobStep ? 205 : 201;

        public void OnNavigatedTo(object? parameter) {
            // A ReviewJob parameter reloads targets from the task. A return while on step 2 only
            // refreshes the header. Any other arrival shows step 1 and keeps the list.
            if (parameter is FilesStep step && step == FilesStep.ReviewJob) {
                _ = LoadFromTaskAsync();
            } else if (_isJobStep) {
                UpdateHeader();
            } else {
                ShowSelectionStep();
            }
        }

        #region INavigationPage

        // Leaving the page while files are on the list asks first; once
        // confirmed, the list is dropped.
        public bool CanNavigateAway() {
            // An empty list has nothing to lose, so leaving needs no question.
            if (_model.Files.Count == 0) return true;
            if (new CustomMessageWindow(Properties.Strings.ApplyChangesWithoutDeletionListQuestion,
                false, true).ShowDialog() != true) {
                return false;
            }
            // Reset also drops the files task from TasksToExecute, so a confirmed leave leaves no
            // pending job behind.
            Reset();
            return true;
        }

        public void Reset() {
            _model.Files.Clear();
            // The task's targets are cleared and the task taken off the run list, so it cannot
            // later run with the old selection.
            DeleteFilesFoldersTask.Instance?.ClearSelectedObjects();
            if (DeleteFilesFoldersTask.Instance is not null) {
                TasksToExecute.Remove(DeleteFilesFoldersTask.Instance);
            }
            ShowSelectionStep();
        }

        #endregion

        #region step 1: choosing files

        private void ShowSelectionStep() {
            _isJobStep = false;
            SelectionStep.Visibility = Visibility.Visible;
            JobStep.Visibility = Visibility.Collapsed;
            UpdateHeader();
            UpdateSelectionState();
        }

        private void UpdateSelectionState() {
            int fileCount = _model.Files.Count;
            // Negative FileCount values are clamped to 0 so they never lower the total; rows with
            // 10 and -1 give 10.
            long totalFiles = _model.Files.Sum(row => Math.Max(row.FileCount, 0));
            long totalSize = _model.Files.Sum(row => row.FileSystemObjectSize);

            // "#,##0" adds group separators, e.g. 12345 becomes "12,345" under an English culture.
            SummaryText.Text = fileCount == 0
                ? Properties.Strings.Files_SummaryEmpty
                : string.Format(Properties.Strings.Files_Summary,
                    fileCount.ToString("#,##0"), totalFiles.ToString("#,##0"),
                    EraseJobInfo.FormatSize(totalSize));

            FilesGrid.Visibility = fileCount == 0 ? Visibility.Collapsed : Visibility.Visible;
            // without files the drop zone fills the area
            Grid.SetRow(DropZone, fileCount == 0 ? 1 : 2);
            DropZone.VerticalAlignment = fileCount == 0 ? VerticalAlignment.Stretch : VerticalAlignment.Bottom;

            // Same rule as FilesGrid_SelectionChanged, repeated here so the busy flag is taken
            // into account.
            RemoveButton.IsEnabled = !_isBusy && FilesGrid.SelectedItems.Count > 0;
            AddFilesButton.IsEnabled = AddFolderButton.IsEnabled = !_isBusy;

            _selectionButtons.NextEnabled = fileCount > 0 && !_isBusy;
            SelectionFooter.UpdateWizardButtons(_selectionButtons);

            if (MainWindow.Instance is not null) {
                // The window counts the page as having unsaved changes whenever the list is not
                // empty.
                MainWindow.Instance.IsDirty = fileCount > 0;
            }
        }

        #endregion

        #region choosing and dropping paths

        private void AddFiles_Click(object sender, RoutedEventArgs e) {
            var dialog = new OpenFileDialog {
                Title = Properties.Strings.AddFiles,
                Multiselect = true,
                DereferenceLinks = false
            };
            if (dialog.ShowDialog() == true) {
                // false lets AddAsync decide per path with Directory.Exists whether it is a
                // folder.
                _ = AddAsync(dialog.FileNames, false);
            }
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e) {
            var dialog = new OpenFolderDialog { Multiselect = true };
            if (dialog.ShowDialog() == true) {
                // true makes every returned path go through AddFolderToList without the directory
                // check.
                _ = AddAsync(dialog.FolderNames, true);
            }
        }

        private void Files_DragOver(object sender, DragEventArgs e) {
            // The copy cursor appears only for file drops while no add is running.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && !_isBusy
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void Files_Drop(object sender, DragEventArgs e) {
            // Drops during an add, or with no file list in the data, are ignored.
            if (_isBusy || !e.Data.GetDataPresent(DataFormats.FileDrop)
                || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) {
                return;
            }
            _ = AddAsync(paths, false);
        }

        private async Task AddAsync(IReadOnlyList<string> paths, bool foldersOnly) {
            // A second call while busy, or one with no paths, returns at once, and its paths are
            // not queued.
            if (_isBusy || paths.Count == 0) {
                return;
            }
            // Busy is set before the refresh so UpdateSelectionState disables the add, remove and
            // Next buttons for the whole run.
            _isBusy = true;
            BusyOverlay.Visibility = Visibility.Visible;
            UpdateSelectionState();

            // protected locations are collected and reported at the end
            var refused = new List<string>();

            try {
                for (int i = 0; i < paths.Count; i++) {
                    string path = paths[i];
                    // Progress is one-based, e.g. the third of five paths passes 3 and 5.
                    BusyText.Text = string.Format(Properties.Strings.Files_Adding, i + 1, paths.Count);
                    // A drive root is refused like a protected location (as on the command line).
                    if (MelsaRa.SafeErase.Function.Configuration.ProtectedLocations.IsProtected(path) || MelsaRa.SafeErase.Function.Configuration.CommandLinePaths.IsRoot(path)) {
                        refused.Add(path);
                        continue;
                    }
                    // scanning walks the whole subtree, so run it off the UI thread
                    await Task.Run(() => {
                        // When foldersOnly is false, any path that is not an existing directory
                        // goes to AddFileToList, including a path that does not exist.
                        if (foldersOnly || Directory.Exists(path)) {
                            _model.AddFolderToList(path);
                        } else {
                            _model.AddFileToList(path);
                        }
                    });
                }
            } finally {
                // In finally, so the overlay closes and buttons come back even if a scan throws.
                _isBusy = false;
                BusyOverlay.Visibility = Visibility.Collapsed;
                UpdateSelectionState();
            }

            // The warning comes after the overlay is gone and lists every refused path, one per
            // line.
            if (refused.Count > 0) {
                MessageBoxEx.Show(Properties.Strings.ProtectedLocation + Environment.NewLine
                    + Environment.NewLine + string.Join(Environment.NewLine, refused),
                    Properties.Strings.ApplicationName, MessageBoxButton.OK,
                    MessageBoxImage.Warning, false);
            }
        }

        #endregion

        #region removing and viewing options

        private void Remove_Click(object sender, RoutedEventArgs e) {
            RemoveSelected();
        }

        private void RemoveSelected() {
            // The selection is copied first, because removing rows changes SelectedItems while it
            // would still be enumerated.
            foreach (var row in FilesGrid.SelectedItems.Cast<FileSystemObjectDataGridViewRow>().ToList()) {
                _model.Files.Remove(row);
            }
            UpdateSelectionState();
        }

        private void FilesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            RemoveButton.IsEnabled = !_isBusy && FilesGrid.SelectedItems.Count > 0;
        }

        // the view button opens its viewing-options menu below itself
        private void View_Click(object sender, RoutedEventArgs e) {
            // Does nothing when the button has no context menu.
            if (ViewButton.ContextMenu is { } menu) {
                menu.PlacementTarget = ViewButton;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.IsOpen = true;
            }
        }

        private void ViewOption_Click(object sender, RoutedEventArgs e) {
            PathColumn.Visibility = ShowPathItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            TypeColumn.Visibility = ShowTypeItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
        }

        private void View_PreviewKeyDown(object sender, KeyEventArgs e) {
            // keys only act on the selection step and not while typing
            if (_isJobStep || e.OriginalSource is System.Windows.Controls.TextBox) {
                return;
            }
            if (e.Key == Key.Delete && FilesGrid.SelectedItems.Count > 0) {
                RemoveSelected();
                e.Handled = true;
            } else if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control) {
                FilesGrid.SelectAll();
                e.Handled = true;
            }
        }

        #endregion

        #region step 2: the job

        // Shows a summary of the list together with the method and the options
        // for the erasure.
        private void ShowJobStep() {
            // Guards against an empty list in case Next is triggered without a row.
            if (_model.Files.Count == 0) {
                return;
            }

            _isJobStep = true;
            SelectionStep.Visibility = Visibility.Collapsed;
            JobStep.Visibility = Visibility.Visible;

            long totalSize = _model.Files.Sum(row => row.FileSystemObjectSize);
            long totalFiles = _model.Files.Sum(row => Math.Max(row.FileCount, 0));

            WhatTitle.Text = string.Format(Properties.Strings.Job_Items, _model.Files.Count.ToString("#,##0"));
            // Up to three names are shown, and an ellipsis marks more; five rows give "a, b, c,
            // …".
            WhatNames.Text = string.Join(", ", _model.Files.Take(3).Select(row => row.FileSystemObjectName))
                + (_model.Files.Count > 3 ? ", …" : string.Empty);
            WhatSize.Text = string.Format(Properties.Strings.Job_FilesAndSize,
                totalFiles.ToString("#,##0"), EraseJobInfo.FormatSize(totalSize));

            MethodPicker.DataSize = totalSize;
            // Each visit to step 2 resets the method and report switch to the user settings,
            // replacing an earlier choice on this page.
            MethodPicker.SelectedMethod = MelsaRa.SafeErase.Function.Configuration.SharedConfig.UserSettings.StdMethod;
            SaveReportSwitch.IsChecked = MelsaRa.SafeErase.Function.Configuration.SharedConfig.UserSettings.AutomaticSaveReports;
            ShutdownSwitch.Content = MelsaRa.SafeErase.Function.Configuration.SharedConfig.IsFortressMode
                || MelsaRa.SafeErase.Function.Configuration.SharedConfig.IsBlueCon
                    ? Properties.Strings.ShutDownNoSave
                    : Properties.Strings.Job_Shutdown;

            UpdateHeader();
            UpdateHint();
            JobFooter.UpdateWizardButtons(_jobButtons);

            // The paths are copied on the UI thread before the worker starts, with null paths
            // turned into empty strings.
            var folders = _model.Files.Select(row => row.FileSystemObjectPath ?? string.Empty).ToList();
            // The continuation runs on a pool thread, so Dispatcher.Invoke brings the result back
            // to the UI before controls are touched.
            _ = Task.Run(() => EraseJobInfo.ArePathsOnSsd(folders)).ContinueWith(task => {
                Dispatcher.Invoke(() => {
                    _isSsd = task.Result;
                    // The Solid method is picked only if step 2 is still shown when the check
                    // ends, so a user who went back keeps step 1 as is.
                    if (_isJobStep && _isSsd
                        && MelsaRa.SafeErase.Function.Configuration.SharedConfig.UserSettings.SolidErase) {
                        MethodPicker.SelectedMethod = MelsaRa.SafeErase.Function.Core.EraseMethod.Solid;
                    }
                });
            }, TaskScheduler.Default);
        }

        private void Change_Click(object sender, RoutedEventArgs e) {
            ShowSelectionStep();
        }

        private void MethodPicker_MethodChanged(object sender, EventArgs e) {
            UpdateHint();
        }

        private void UpdateHint() {
            long totalFiles = _model.Files.Sum(row => Math.Max(row.FileCount, 0));
            HintText.Text = string.Format(Properties.Strings.Job_Hint, totalFiles.ToString("#,##0"),
                EraseJobInfo.PassesText(MethodPicker.SelectedMethod), MethodPicker.SelectedMethodName);
        }

        // The hosting tab shows the title of the step and, on step 2, a back
        // command; its description stays hidden.
        private void UpdateHeader() {
            // Outside a TabItemContentControl host the header is left alone.
            if (Parent is not TabItemContentControl host) {
                return;
            }
            host.Title = _isJobStep ? Properties.Strings.Job_Title : Properties.Strings.PageTitle_FilesFolders;
            // The back command exists only on step 2; on step 1 it is cleared so the tab shows
            // none.
            host.BackCommand = _isJobStep ? new RelayCommand(ShowSelectionStep) : null;
            host.ShowDescription = false;
        }

        #endregion

        #region task and start

        private bool ApplyChanges() {
            using (new WaitCursor()) {
                // ApplyToTask's result is returned; false stops StartErase before any warning is
                // shown.
                return FilesEraseJob.ApplyToTask(FilesEraseJob.PathsOf(_model.Files));
            }
        }

        private void StartErase() {
            if (!EraseWarnings.MayStartErase()) {
                return;
            }

            // the job is built on an empty task list
            TasksToExecute.Clear();
            // Warnings are shown only if applying the list to the task succeeded. When either step
            // fails, TasksToExecute stays cleared and the page stays on step 2.
            if (!ApplyChanges() || !EraseWarnings.Show()) {
                return;
            }
            if (MainWindow.Instance is not null) {
                MainWindow.Instance.IsDirty = false;
            }

            // The method, SSD flag and switches are read before the list is cleared and step 1 is
            // shown again.
            var request = new EraseOperationRequest(MethodPicker.SelectedMethod, _isSsd, false,
                ShutdownSwitch.IsChecked == true, SaveReportSwitch.IsChecked == true);
            // The list is emptied before the operation starts, so the page comes back as a clean
            // step 1.
            _model.Files.Clear();
            ShowSelectionStep();
            MainWindow.Instance?.StartEraseOperation(request);
        }

        // Targets handed over in the task open on step 2; without any, the
        // page stays on step 1.
        private async Task LoadFromTaskAsync() {
            var paths = DeleteFilesFoldersTask.Instance?.UserSelectedEraseTargets?
                .Select(target => target.Path)?.ToList() ?? [];
            // Step 1 is shown first so the busy overlay covers the selection panel. The targets
            // are added to any rows already on the list.
            ShowSelectionStep();
            await AddAsync(paths, false);
            // Step 2 opens only if at least one row remains after protected paths and roots were
            // refused.
            if (_model.Files.Count > 0) {
                ShowJobStep();
            }
        }

        #endregion
    }
}
