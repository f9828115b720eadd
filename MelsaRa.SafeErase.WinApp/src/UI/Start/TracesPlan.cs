using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.SafeErase.WinApp.UI.Controls;
using MelsaRa.SafeErase.WinApp.UI.Privacy;

namespace MelsaRa.SafeErase.WinApp.UI.Start;

/// <summary>
/// The cleanup areas a traces-erase works over and the tasks behind each — built from the privacy
/// categories the user picked.
/// </summary>
internal sealed class TracesPlan
{
    /// <summary>The browser tasks of the picked categories.</summary>
    public List<BaseTask> BrowserTasks { get; } = [];

    /// <summary>The titles of the picked browser categories.</summary>
    public List<string> BrowserCategories { get; } = [];

    public List<BaseTask> WindowsTasks { get; } = [];

    public List<string> WindowsCategories { get; } = [];

    /// <summary>Count and size of the Recycle Bin contents; null when not known.</summary>
    public (long Count, long Bytes)? RecycleBin { get; init; }

    /// <summary>The drives their unallocated space is removed from.</summary>
    public List<PartitionTarget> FreeSpaceDrives { get; } = [];

    /// <summary>Why the free-space area may not be erased; null when it may be.</summary>
    public string? FreeSpaceLock { get; init; }

    /// <summary>
    /// True both for a null count and for any non-zero count; only a known zero hides the Recycle
    /// Bin.
    /// </summary>
    public bool HasRecycleBin => RecycleBin is not (0, _);

    public required CleanupHistory History { get; init; }

    /// <summary>
    /// Resolves the cleanup areas from the picked privacy categories.
    /// </summary>
    public static TracesPlan Create(CleanupHistory history, (long Count, long Bytes)? recycleBin)
    {
        var plan = new TracesPlan
        {
            History = history,
            RecycleBin = recycleBin,
            FreeSpaceLock = FeatureLockedPanel.GetEraseLock(true) switch
            {
                FeatureLock.NotAdministrator => Strings.FeatureLocked_Admin,
                FeatureLock.FreeSpaceSwitchedOff => Strings.FeatureLocked_NothingSelected,
                FeatureLock.Trial => Strings.FeatureLocked_Trial,
                _ => null
            }
        };

        var selection = PrivacyCatalog.LoadSelection(SharedConfig.UserSettings.PrivacyCategories);
        // A missing parent task or null child entries yield an empty list instead of an exception
        // in the filters below.
        var browserTasks = DeleteInternetFilesTask.Instance?.ChildTasks.Where(task => task != null).ToList() ?? [];
        // Case-insensitive so browser keys match whatever casing the category tables use.
        var browsers = new HashSet<string>(
            PrivacyCatalog.VisibleBrowsers(browserTasks).Select(browser => browser.Key).Where(key => IsUsable(key, browserTasks)),
            StringComparer.OrdinalIgnoreCase);

        foreach (var category in PrivacyCatalog.BrowserCategories.Where(category => selection.Contains(category.Key)))
        {
            var tasks = category.BrowserTasks.Where(pair => browsers.Contains(pair.Key))
                .SelectMany(pair => browserTasks.Where(task => pair.Value.Contains(task.Id) && task.ProgramIsInstalled))
                .ToList();

            // A category with no installed, usable browser task is left out, so its title never
            // appears without work behind it.
            if (tasks.Count > 0)
            {
                plan.BrowserTasks.AddRange(tasks);
                plan.BrowserCategories.Add(category.Title);
            }
        }

        // The Recycle Bin category is skipped here because it has its own area, built from the
        // recycle-bin count.
        foreach (var category in PrivacyCatalog.WindowsCategories.Where(category => selection.Contains(category.Key) && category.Key != "RecycleBin"))
        {
            // A category whose factory is null or returns null adds neither a task nor a title.
            if (category.WindowsTask?.Invoke() is { } task)
            {
                plan.WindowsTasks.Add(task);
                plan.WindowsCategories.Add(category.Title);
            }
        }

        return plan;
    }

    /// <summary>Lists the drives their unallocated space would be removed from; a no-op when locked.</summary>
    public void LoadFreeSpaceDrives()
    {
        // A locked plan keeps an empty drive list, so drive enumeration is not done at all.
        if (FreeSpaceLock != null)
        {
            return;
        }

        // Failures are only logged and leave the list empty or partly filled; the dialog then
        // shows the generic free-space title.
        try
        {
            ServiceInterface.RefreshDrives();
            // Drives without a letter are dropped because the letters form the row title; sorting
            // keeps the order stable, for example C, D, E.
            FreeSpaceDrives.AddRange(PartitionHelper.GetPartitionCollection(true, true, true)
                .OfType<PartitionTarget>()
                .Where(partition => !partition.IsDisabled && !string.IsNullOrEmpty(partition.VolumeLetter))
                .OrderBy(partition => partition.VolumeLetter, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception exception)
        {
            CommonUtilities.LogException(exception);
        }
    }

    /// <summary>A browser found usable on this machine and still wanted by the user.</summary>
    private static bool IsUsable(string browserKey, List<BaseTask> browserTasks) =>
        SharedConfig.UserSettings.IsBrowserSelected(browserKey) && PrivacyCatalog.IsSupported(browserKey, browserTasks);
}
