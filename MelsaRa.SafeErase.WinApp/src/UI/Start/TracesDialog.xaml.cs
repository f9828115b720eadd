/*
 * Lets the user choose which trace areas to erase, with the choices built once from a TracesPlan.
 * The constructor adds one Option for each area the plan can act on. It pre-checks each option
 * from the cleanup history, measured against the user's recommendation interval, and then binds
 * the list to the Options control. Each checkbox click reruns UpdateState, which keeps the confirm
 * button enabled only while something is checked. Confirming sets DialogResult, and the caller
 * then reads Selection for the checked areas.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.SafeErase.WinApp.UI.Controls;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.SafeErase.WinApp.UI.Privacy;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.SafeErase.WinApp.UI.Start;

/// <summary>
/// Ask which of the cleanup areas a traces-erase removes. Each one shows what it would take and
/// when it was last erased, judged against the recommendation interval.
/// </summary>
public partial class TracesDialog : Window
{
    /// <summary>The erasable areas: browser and Windows traces over the chosen categories, the Recycle
    /// Bin when it has anything and the unallocated space of the drives.</summary>
    private sealed class Option : ObservableObject
    {
        public required TracesArea Area { get; init; }
        public required string Title { get; init; }
        public required string Detail { get; init; }
        /// <summary>
        /// The setter raises a change notification so that bound checkboxes reflect values set in
        /// code as well as clicks.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                RaisePropertyChanged(nameof(IsChecked));
            }
        }
        /// <summary>
        /// Only the free-space option sets this to false, and only when that area is locked.
        /// </summary>
        public bool IsEnabled { get; init; } = true;

        private bool _isChecked;

        public override string ToString() => Title + ": " + Detail;
    }

    /// <summary>
    /// The order of the Add calls sets the display order: browser, Windows, Recycle Bin, then free
    /// space.
    /// </summary>
    private readonly List<Option> _options = [];

    internal TracesDialog(TracesPlan plan, string methodName, DateTime now)
    {
        InitializeComponent();

        CleanupHistory history = plan.History;
        var days = SharedConfig.UserSettings.RecommendationIntervalDays;
        var browserDue = CleanupHistory.IsDue(history.BrowserData, days, now);
        var windowsDue = CleanupHistory.IsDue(history.WindowsData, days, now);
        var freeSpaceDue = CleanupHistory.IsDue(history.FreeSpaceLatest, days, now);
        // When no area is due, the browser and Windows options are still pre-checked, so the
        // dialog opens with a default choice.
        var nothingDue = !browserDue && !windowsDue && !freeSpaceDue;

        if (plan.BrowserTasks.Count > 0)
        {
            _options.Add(new Option
            {
                Area = TracesArea.BrowserData,
                Title = Strings.Status_Row_Browser,
                Detail = Join(string.Join(", ", plan.BrowserCategories), LastErased(history.BrowserData, now)),
                IsChecked = browserDue || nothingDue
            });
        }

        if (plan.WindowsTasks.Count > 0)
        {
            _options.Add(new Option
            {
                Area = TracesArea.WindowsData,
                Title = Strings.CleanAll_Windows,
                Detail = Join(string.Join(", ", plan.WindowsCategories), LastErased(history.WindowsData, now)),
                IsChecked = windowsDue || nothingDue
            });
        }

        // HasRecycleBin is false only for a known count of zero. An unknown content (null) still
        // shows this option, with the generic description instead of count and size.
        if (plan.HasRecycleBin)
        {
            _options.Add(new Option
            {
                Area = TracesArea.RecycleBin,
                Title = Strings.Privacy_RecycleBin,
                Detail = plan.RecycleBin is var (count, bytes)
                    ? string.Format(Strings.Quick_RecycleBin_Content, count.ToString("#,##0"), EraseJobInfo.FormatSize(bytes))
                    : Strings.Privacy_RecycleBin_Desc,
                IsChecked = true
            });
        }

        // FreeSpaceDrives stays empty unless LoadFreeSpaceDrives ran first. A lock still shows the
        // option, disabled, with the lock reason as its detail. The option is pre-checked only
        // when it is unlocked, due and erased before, so a free space that was never erased starts
        // unchecked.
        if (plan.FreeSpaceLock != null || plan.FreeSpaceDrives.Count > 0)
        {
            var drives = string.Join(", ", plan.FreeSpaceDrives.Select(drive => drive.VolumeLetter));

            _options.Add(new Option
            {
                Area = TracesArea.FreeSpace,
                Title = drives.Length > 0
                    ? string.Format(Strings.CleanAll_FreeSpace, drives)
                    : Strings.Status_Row_FreeSpace,
                Detail = plan.FreeSpaceLock ?? Join(Strings.Traces_FreeSpace_Desc, LastErased(history.FreeSpaceLatest, now)),
                IsEnabled = plan.FreeSpaceLock == null,
                IsChecked = plan.FreeSpaceLock == null && freeSpaceDue && history.FreeSpaceLatest.HasValue
            });
        }

        Options.ItemsSource = _options;
        MethodText.Text = string.Format(Strings.CleanAll_Method, methodName);

        // Setting IsChecked in the initializers does not call UpdateState, so the confirm button
        // needs this first pass.
        UpdateState();
    }

    /// <summary>The areas the user checked.</summary>
    internal IReadOnlySet<TracesArea> Selection =>
        _options.Where(option => option.IsChecked).Select(option => option.Area).ToHashSet();

    /// <summary>
    /// For example, DaysSince 1 puts the yesterday text inside Traces_LastErased, and 5 days is
    /// formatted into Status_Relative_Days.
    /// </summary>
    private static string LastErased(DateTime? last, DateTime now)
    {
        if (!last.HasValue)
        {
            return Strings.Traces_NeverErased;
        }

        var relative = CleanupHistory.DaysSince(last.Value, now) switch
        {
            0 => Strings.Status_Relative_Today,
            1 => Strings.Status_Relative_Yesterday,
            var days => string.Format(Strings.Status_Relative_Days, days)
        };

        return string.Format(Strings.Traces_LastErased, relative);
    }

    /// <summary>
    /// When the plan has no categories, the separator is dropped and only the last-erased text
    /// shows.
    /// </summary>
    private static string Join(string first, string second) =>
        string.IsNullOrEmpty(first) ? second : first + " · " + second;

    private void UpdateState() =>
        ConfirmButton.IsEnabled = _options.Any(option => option.IsChecked);

    /// <summary>
    /// The dialog does not watch the options' change notifications, so without this handler the
    /// confirm button would keep its old state.
    /// </summary>
    private void Option_Click(object sender, RoutedEventArgs e) => UpdateState();

    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog and returns true to the caller.
    /// </summary>
    private void ConfirmButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
