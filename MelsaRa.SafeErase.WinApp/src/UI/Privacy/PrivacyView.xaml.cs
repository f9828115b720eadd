/*
 * Builds the privacy page as three lists of checkable rows: browsers, browser-data categories and
 * Windows categories. It turns the checks into erase tasks and starts the erase. The first
 * navigation starts BuildRowsAsync once, and every later navigation awaits that same task. It
 * fills the category rows and then starts browser detection without awaiting it. Detection sets
 * _browsersLoaded when its rows exist. Clicks save the browser or category choices to user
 * settings, and UpdateState recomputes the footer and the Next button after each change.
 * StartErase queues the tasks in TasksToExecute, closes running programs with the user's consent,
 * checks for an SSD and hands the request to the main window.
 */
using MelsaRa.SafeErase.Function.Browser;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Constants = MelsaRa.SafeErase.Function.Utilities.Constants;

namespace MelsaRa.SafeErase.WinApp.UI.Privacy;

/// <summary>
/// Shows which personal data is waiting, lets the user choose, and erases it.
/// </summary>
public partial class PrivacyView : UserControl, INavigationPage
{
    /// <summary>
    /// Width at which the Windows card moves beside the browser-data card. A grid 900 wide gets two
    /// columns, and one 600 wide stacks the cards.
    /// </summary>
    private const double TwoColumnMinWidth = 820;

    /// <summary>
    /// The lists are bound to these collections, so adding a row shows it at once.
    /// </summary>
    private readonly ObservableCollection<PrivacyRowViewModel> _browserRows = new();
    private readonly ObservableCollection<PrivacyRowViewModel> _browserDataRows = new();
    private readonly ObservableCollection<PrivacyRowViewModel> _windowsRows = new();
    /// <summary>
    /// One instance is reused: UpdateState changes its text and enabled state and pushes it to the
    /// footer again.
    /// </summary>
    private readonly WizardStepButtons _buttons = new()
    {
        PreviousVisible = true,
        PreviousCancel = true,
        NextVisible = true,
    };

    /// <summary>
    /// Created on the first navigation and kept, so later navigations await the same build instead
    /// of adding the rows twice.
    /// </summary>
    private Task? _buildRows;
    /// <summary>
    /// Set only after the browser rows exist; until then SelectedTasks adds no browser tasks.
    /// </summary>
    private bool _browsersLoaded;
    /// <summary>
    /// True while a preselection from navigation is shown but not stored. A manual save or the
    /// start of an erase clears it.
    /// </summary>
    private bool _oneTimeSelection;

    public PrivacyView()
    {
        InitializeComponent();

        BrowserList.ItemsSource = _browserRows;
        BrowserDataList.ItemsSource = _browserDataRows;
        WindowsList.ItemsSource = _windowsRows;
        Footer.NextText = Strings.Privacy_Action;
        Footer.MovePreviousCallback = () => MainWindow.Instance?.NavigateTo(NavTarget.Start, askToLeave: true);
        Footer.MoveNextCallback = StartErase;

        if (SessionUser.IsOtherUser)
        {
            OtherUserNotice.Text = string.Format(
                Strings.OtherUser_PrivacyWarning,
                SessionUser.ProcessUserName,
                SessionUser.SessionUserName);
            OtherUserNotice.Visibility = Visibility.Visible;
        }

        // The check ring and recheck button stay hidden; Recheck_Click does nothing.
        CheckRing.Visibility = Visibility.Collapsed;
        RecheckButton.Visibility = Visibility.Collapsed;
        UpdateHeader();
        UpdateState();
    }

    public int HelpTopicId => 202;

    public async void OnNavigatedTo(object? parameter)
    {
        // The rows must exist before a preselection is applied, or ApplyPreselection would walk
        // empty lists.
        _buildRows ??= BuildRowsAsync();
        await _buildRows;

        // A preselection checks categories, and a section value scrolls its card into view; any
        // other parameter changes nothing.
        switch (parameter)
        {
            case PrivacyPreselection preselection:
                ApplyPreselection(preselection.TaskIds);
                break;
            case PrivacySection.BrowserData:
                BrowserDataCard.BringIntoView();
                break;
            case PrivacySection.WindowsData:
                WindowsCard.BringIntoView();
                break;
        }

        UpdateFindings();
        UpdateState();
    }

    public bool CanNavigateAway() => true;

    /// <summary>Creates the cards from the loaded task tree.</summary>
    private async Task BuildRowsAsync()
    {
        // The Windows tasks must be ready first, because BuildCategoryRows invokes each category's
        // task factory and skips categories whose factory gives null.
        await TaskInstances.EnsureWindowsTasksAsync();

        BuildCategoryRows();
        // Not awaited, so the build completes before the browsers are known. UpdateState blocks
        // Next in that time only when browser data is checked.
        _ = LoadBrowsersAsync();
    }

    /// <summary>
    /// Detects which browsers are installed and fills the browser card.
    /// </summary>
    private async Task LoadBrowsersAsync()
    {
        await MainWindow.WaitForBackgroundInitializationAsync();
        // Child tasks of the internet-files task with nulls removed, or an empty list when there
        // is no instance.
        var browserTasks = DeleteInternetFilesTask.Instance?.ChildTasks.Where(task => task is not null).ToList()
            ?? new List<BaseTask>();

        // Detection and profile counting run off the UI thread. The dictionary ignores key case
        // and holds null for browsers that are not installed.
        var (browsers, profileCounts) = await Task.Run(() =>
        {
            var vis = PrivacyCatalog.VisibleBrowsers(browserTasks).ToList();
            return (
                vis,
                vis.ToDictionary(
                    b => b.Key,
                    browser => PrivacyCatalog.IsInstalled(browser.Key, browserTasks)
                        ? BrowserProfiles.CountProfilesOf(browser.Key)
                        : (int?)null,
                    StringComparer.OrdinalIgnoreCase));
        });

        BuildBrowserRows(browsers, browserTasks, profileCounts);
        _browsersLoaded = true;
        UpdateFindings();
        UpdateState();
    }

    private void BuildBrowserRows(
        List<XmlProgram> browsers,
        List<BaseTask> browserTasks,
        Dictionary<string, int?> profileCounts)
    {
        foreach (var browser in browsers)
        {
            var key = browser.Key;
            var browserSpecificTasks = browserTasks.Where(task => PrivacyCatalog.BelongsTo(task, key)).ToList();
            // The first installed task of the browser; its version feeds the detail text.
            var detected = browserSpecificTasks.FirstOrDefault(task => task.ProgramIsInstalled);
            var supported = PrivacyCatalog.IsSupported(key, browserSpecificTasks);
            // Looked up only for an installed browser; a missing key yields null.
            var profiles = detected is not null ? profileCounts.GetValueOrDefault(key) : null;

            string detail;
            // The first matching case wins. An installed, supported browser with 2 profiles gets
            // the plural profile text with 2. With 0 profiles and an empty version it gets the
            // text without a version.
            if (detected is null)
            {
                detail = Strings.Privacy_Browser_NotInstalled;
            }
            else if (!supported)
            {
                detail = string.Format(Strings.Privacy_Browser_NotSupported, detected.DisplayProgramVersion);
            }
            else if (profiles is > 0)
            {
                detail = string.Format(
                    profiles == 1 ? Strings.Privacy_Browser_Profile : Strings.Privacy_Browser_Profiles,
                    profiles);
            }
            else if (detected.DisplayProgramVersion.Length > 0)
            {
                detail = string.Format(Strings.Privacy_Browser_Installed, detected.DisplayProgramVersion);
            }
            else
            {
                detail = Strings.Privacy_Browser_InstalledNoVersion;
            }

            // An unsupported browser row is disabled and never checked, whatever the stored
            // setting says.
            var row = new PrivacyRowViewModel(PrivacyCatalog.BrowserName(browser), detail, null, key)
            {
                IsEnabled = supported,
                IsChecked = supported && SharedConfig.UserSettings.IsBrowserSelected(key)
            };
            _browserRows.Add(row);

            LoggingService.WriteToLog(
                "PrivacyView: " + key + " " + (detected?.DisplayProgramVersion ?? "not installed")
                + (supported ? "" : " not supported"));
        }
    }

    private void BuildCategoryRows()
    {
        // Stored category keys; a row is checked when its key is among them.
        var selectedCategories = PrivacyCatalog.LoadSelection(SharedConfig.UserSettings.PrivacyCategories);

        foreach (var category in PrivacyCatalog.BrowserCategories)
        {
            _browserDataRows.Add(new PrivacyRowViewModel(category.Title, category.Description, category)
            {
                IsChecked = selectedCategories.Contains(category.Key)
            });
        }

        foreach (var category in PrivacyCatalog.WindowsCategories)
        {
            // Windows categories without a task get no row, so they can never be selected;
            // browser-data categories always get one.
            if (category.WindowsTask?.Invoke() is null)
            {
                continue;
            }

            _windowsRows.Add(new PrivacyRowViewModel(category.Title, category.Description, category)
            {
                IsChecked = selectedCategories.Contains(category.Key)
            });
        }
    }

    /// <summary>
    /// Browser-data rows followed by Windows rows. The sequence is evaluated anew on each use, so
    /// it reflects the current checks.
    /// </summary>
    private IEnumerable<PrivacyRowViewModel> CategoryRows => _browserDataRows.Concat(_windowsRows);

    // Checks the categories that cover the given tasks, for this run only.
    private void ApplyPreselection(IReadOnlyCollection<Guid> taskIds)
    {
        foreach (var row in CategoryRows)
        {
            // A category is checked when any of its task ids is among the given ones, and
            // unchecked otherwise. Nothing is saved here.
            row.IsChecked = row.Category.AllTaskIds.Any(taskIds.Contains);
        }

        _oneTimeSelection = true;
        UpdateState();
    }

    private void Row_Click(object sender, RoutedEventArgs e)
    {
        // A row that carries a browser saves the browser choices; any other row saves the category
        // selection, which also ends the one-time selection.
        if (sender is FrameworkElement { DataContext: PrivacyRowViewModel { Browser: not null } })
        {
            SaveBrowsers();
        }
        else
        {
            SaveSelection();
        }

        UpdateState();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the categories: 3 of 5 checked gives all checked, and 5 of 5 gives none.
        var selectAll = !CategoryRows.All(row => row.IsChecked);
        foreach (var row in CategoryRows)
        {
            row.IsChecked = selectAll;
        }

        SaveSelection();
        UpdateState();
    }

    private void SaveBrowsers()
    {
        // Only enabled rows are written, so unsupported browsers keep whatever was stored for
        // them.
        foreach (var row in _browserRows.Where(row => row.IsEnabled))
        {
            SharedConfig.UserSettings.SetBrowserSelected(row.Browser!, row.IsChecked);
        }

        SharedConfig.UserSettings.Save();
    }

    private void SaveSelection()
    {
        // A manual change makes the current checks the stored ones, so StartErase has nothing to
        // restore.
        _oneTimeSelection = false;
        SharedConfig.UserSettings.PrivacyCategories =
            PrivacyCatalog.SaveSelection(CategoryRows.Where(row => row.IsChecked).Select(row => row.Category.Key));
        SharedConfig.UserSettings.Save();
    }

    private void UpdateFindings()
    {
        UpdateHeader();
    }

    /// <summary>
    /// The headline states when traces were last erased according to the history,
    /// or that no erase is known at all.
    /// </summary>
    private void UpdateHeader()
    {
        if (HeaderTitle is null)
        {
            return;
        }

        var history = CleanupHistory.Load();
        // Max over the nullable dates skips the missing ones and gives null only when all three
        // are missing. Browser data 3 days ago and the recycle bin 10 days ago give 3 days.
        var latest = new[] { history.BrowserData, history.WindowsData, history.RecycleBin }.Max();

        // A day difference of 0 reads as today and 1 as yesterday; any other count is formatted
        // into the days text.
        HeaderTitle.Text = latest is { } date
            ? string.Format(
                Strings.Status_Traces_Headline_Recent,
                CleanupHistory.DaysSince(date, DateTime.Now) switch
                {
                    0 => Strings.Status_Relative_Today,
                    1 => Strings.Status_Relative_Yesterday,
                    var days => string.Format(Strings.Status_Relative_Days, days)
                })
            : Strings.Status_Pill_NeverErased;

        HeaderDetail.Text = Strings.Privacy_Header_Detail;
    }

    private void Recheck_Click(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>Everything that is checked boils down to these tasks.</summary>
    private List<BaseTask> SelectedTasks()
    {
        var tasks = new List<BaseTask>();
        // Checked, enabled browsers, matched without regard to case against the browser keys of
        // each category.
        var browsers = new HashSet<string>(
            _browserRows.Where(row => row is { IsEnabled: true, IsChecked: true })
                        .Select(row => row.Browser!),
            StringComparer.OrdinalIgnoreCase);

        // Before the detection finished the per-browser task list is not there yet,
        // so browser data is not offered.
        var browserTasks = _browsersLoaded
            ? DeleteInternetFilesTask.Instance?.ChildTasks.Where(task => task is not null).ToList()
              ?? new List<BaseTask>()
            : new List<BaseTask>();

        // For each checked browser-data category and each chosen browser, it adds the loaded tasks
        // whose id is listed for that browser.
        foreach (var row in _browserDataRows.Where(row => row.IsChecked))
        {
            foreach (var pair in row.Category.BrowserTasks.Where(pair => browsers.Contains(pair.Key)))
            {
                tasks.AddRange(browserTasks.Where(task => pair.Value.Contains(task.Id)));
            }
        }

        foreach (var row in _windowsRows.Where(row => row.IsChecked))
        {
            // The task factory is invoked again; a null result adds nothing.
            if (row.Category.WindowsTask?.Invoke() is { } task)
            {
                tasks.Add(task);
            }
        }

        return tasks;
    }

    private void UpdateState()
    {
        if (SelectAllButton is null) // not loaded yet
        {
            return;
        }

        // Counts categories only; browser rows do not count toward the footer.
        var checkedCount = CategoryRows.Count(row => row.IsChecked);
        var checkedBrowser = _browserDataRows.Any(row => row.IsChecked);
        var method = new Constants.TMethod(SharedConfig.UserSettings.StdMethod).Name;

        // "Select none" is shown only when every category is checked; with no categories the count
        // of 0 keeps "Select all".
        SelectAllButton.Content = checkedCount > 0 && CategoryRows.All(row => row.IsChecked)
            ? Strings.Privacy_Cmd_SelectNone
            : Strings.Privacy_Cmd_SelectAll;

        // No checks give the none text. 4 checks give the plural text with 4 and the name of the
        // stored method.
        var footer = checkedCount switch
        {
            0 => Strings.Privacy_Footer_None,
            1 => string.Format(Strings.Privacy_Footer_One, checkedCount, method),
            _ => string.Format(Strings.Privacy_Footer_Many, checkedCount, method)
        };
        // The note about closing browsers is added whenever a browser-data category is checked.
        if (checkedBrowser && checkedCount > 0)
        {
            footer += " · " + Strings.Privacy_Footer_BrowsersClosed;
        }

        var actions = new TextBlock
        {
            Text = footer,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0)
        };
        // A resource reference, so the color follows the active theme.
        actions.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        _buttons.WizardActions = actions;

        // Next needs the finished build, finished detection if browser data is checked, and at
        // least one task. A checked browser-data category with no browser checked and no Windows
        // row yields no tasks, which disables Next.
        _buttons.NextEnabled = _buildRows is { IsCompleted: true }
                               && (_browsersLoaded || !checkedBrowser)
                               && SelectedTasks().Count > 0;
        Footer.UpdateWizardButtons(_buttons);
    }

    /// <summary>
    /// Programs of the chosen cleanings that are still running are closed first. The user
    /// is asked; without the consent the erase stays off.
    /// </summary>
    internal static async Task<bool> CloseRunningProgramsAsync(IReadOnlyCollection<BaseTask> tasks)
    {
        // Tasks with at least one of their processes running.
        List<BaseTask> running = tasks.Where(task => CommonUtilities.ProcessesFound(task.ProcessNames)).ToList();
        if (running.Count == 0)
        {
            // Nothing running means nothing to ask, and the erase may go on.
            return true;
        }

        // Distinct, non-empty program names for the messages.
        var names = string.Join(
            ", ",
            running.Select(task => task.ProgramName)
                   .Where(name => !string.IsNullOrEmpty(name))
                   .Distinct());
        var confirmation = new CustomMessageWindow(
            string.Format(Strings.Privacy_CloseBrowsers_Confirm, names),
            false,
            true);
        // Anything but an explicit yes stops the erase.
        if (confirmation.ShowDialog() != true)
        {
            return false;
        }

        // Null process lists count as empty; blank names are dropped and duplicates are removed
        // without regard to case.
        var processes = running.SelectMany(task => task.ProcessNames ?? [])
                               .Where(name => !string.IsNullOrWhiteSpace(name))
                               .Distinct(StringComparer.OrdinalIgnoreCase)
                               .ToList();
        bool closed;
        using (new WaitCursor())
        {
            // Closes off the UI thread with a 10 second limit while the wait cursor shows.
            closed = await Task.Run(() => ProgramCloser.Close(processes, TimeSpan.FromSeconds(10)));
        }

        // On failure the user sees which programs stayed open, and false keeps the erase from
        // starting.
        if (!closed)
        {
            new ErrorForm(string.Format(Strings.Privacy_CloseBrowsers_Failed, names)).ShowDialog();
        }

        return closed;
    }

    private async void StartErase()
    {
        var tasks = SelectedTasks();
        if (tasks.Count == 0)
        {
            return;
        }

        // Checked before anything is queued, so a refusal leaves TasksToExecute untouched.
        if (!EraseWarnings.MayStartErase())
        {
            return;
        }

        // The shared queue gets exactly this selection. Every later refusal clears it, so no tasks
        // stay queued.
        TasksToExecute.Clear();
        foreach (var task in tasks)
        {
            TasksToExecute.Add(task);
        }

        // The warnings are shown only after the programs were closed or none were running.
        if (!await CloseRunningProgramsAsync(tasks) || !EraseWarnings.Show())
        {
            TasksToExecute.Clear();
            return;
        }

        bool isSsd;
        using (new WaitCursor())
        {
            // The SSD check covers the local application data folder and the temp folder, and its
            // result goes into the request.
            var paths = new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.GetTempPath() };
            isSsd = await Task.Run(() => EraseJobInfo.ArePathsOnSsd(paths));
        }

        // A selection changed for just this run goes back to the stored one.
        if (_oneTimeSelection)
        {
            // Re-reads the stored keys and resets every category row, so the page shows the saved
            // choices again.
            var stored = PrivacyCatalog.LoadSelection(SharedConfig.UserSettings.PrivacyCategories);
            foreach (var row in CategoryRows)
            {
                row.IsChecked = stored.Contains(row.Category.Key);
            }

            _oneTimeSelection = false;
        }

        UpdateState();
        MainWindow.Instance?.StartEraseOperation(new EraseOperationRequest(
            SharedConfig.UserSettings.StdMethod,
            isSsd,
            false,
            false,
            null));
    }

    private void ColumnsGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // At 820 or wider the gap and right column open, and the Windows card moves to column 2,
        // row 0. Narrower, it drops to row 1 under the browser-data card with a 16 top margin.
        var twoColumns = e.NewSize.Width >= TwoColumnMinWidth;
        GapColumn.Width = new GridLength(twoColumns ? 16 : 0);
        RightColumn.Width = twoColumns ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Grid.SetColumn(WindowsCard, twoColumns ? 2 : 0);
        Grid.SetRow(WindowsCard, twoColumns ? 0 : 1);
        WindowsCard.Margin = new Thickness(0, twoColumns ? 0 : 16, 0, 0);
    }
}
