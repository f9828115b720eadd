using MelsaRa.SafeErase.Function.Browser;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Privacy;

/// <summary>
/// Every category Privacy Cleaner offers: the browser-data categories, whose tasks come from
/// <see cref="BrowserCatalog"/>, and the Windows-wide categories (temp files, thumbnails, recycle bin, …), each backed
/// by one <see cref="BaseTask"/> singleton.
/// </summary>
public static class PrivacyCatalog
{
    /// <summary>
    /// Every browser-data category, each resolving its runtime task per browser
    /// (<see cref="PrivacyCategory.BrowserTasks"/>) rather than carrying one task.
    /// </summary>
    public static IReadOnlyList<PrivacyCategory> BrowserCategories { get; } =
    [
        new PrivacyCategory(
            "History",
            Strings.Privacy_History,
            Strings.Privacy_History_Desc,
            IsBrowserData: true,
            IsDefault: true)
        {
            BrowserCategory = XmlPrivacyCategory.History,
        },
        new PrivacyCategory(
            "DownloadHistory",
            Strings.Privacy_DownloadHistory,
            Strings.Privacy_DownloadHistory_Desc,
            IsBrowserData: true,
            IsDefault: true)
        {
            BrowserCategory = XmlPrivacyCategory.DownloadHistory,
        },
        new PrivacyCategory(
            "Cookies",
            Strings.Privacy_Cookies,
            Strings.Privacy_Cookies_Desc,
            IsBrowserData: true,
            IsDefault: true)
        {
            BrowserCategory = XmlPrivacyCategory.Cookies,
        },
        new PrivacyCategory(
            "Cache",
            Strings.Privacy_Cache,
            Strings.Privacy_Cache_Desc,
            IsBrowserData: true,
            IsDefault: true)
        {
            BrowserCategory = XmlPrivacyCategory.Cache,
        },
        new PrivacyCategory(
            "Passwords",
            Strings.Privacy_Passwords,
            Strings.Privacy_Passwords_Desc,
            IsBrowserData: true,
            IsDefault: false, // Destroying the user's saved passwords must never be a default action.
            IsRisky: true)
        {
            BrowserCategory = XmlPrivacyCategory.Passwords,
        },
        new PrivacyCategory(
            "Bookmarks",
            Strings.Privacy_Bookmarks,
            Strings.Privacy_Bookmarks_Desc,
            IsBrowserData: true,
            IsDefault: false)
        {
            BrowserCategory = XmlPrivacyCategory.Bookmarks,
        },
        new PrivacyCategory(
            "BrowserSettings",
            Strings.Privacy_BrowserSettings,
            Strings.Privacy_BrowserSettings_Desc,
            IsBrowserData: true,
            IsDefault: false)
        {
            BrowserCategory = XmlPrivacyCategory.BrowserSettings,
        },
    ];

    /// <summary>
    /// The Windows-wide categories; each is one fixed <see cref="BaseTask"/> singleton. "FTP Accounts" is the only one
    /// that is off by default.
    /// </summary>
    public static IReadOnlyList<PrivacyCategory> WindowsCategories { get; } =
    [
        new PrivacyCategory(
            "RecentDocuments",
            Strings.Privacy_RecentDocuments,
            Strings.Privacy_RecentDocuments_Desc,
            IsBrowserData: false,
            IsDefault: true)
        {
            WindowsTask = static () => DeleteLastOpenedFilesTask.Instance,
        },
        new PrivacyCategory(
            "TempFiles",
            Strings.Privacy_TempFiles,
            Strings.Privacy_TempFiles_Desc,
            IsBrowserData: false,
            IsDefault: true)
        {
            WindowsTask = static () => DeleteTempWindowsFilesTask.Instance,
        },
        new PrivacyCategory(
            "Thumbnails",
            Strings.Privacy_Thumbnails,
            Strings.Privacy_Thumbnails_Desc,
            IsBrowserData: false,
            IsDefault: true)
        {
            WindowsTask = static () => DeletePicturePreviewCacheTask.Instance,
        },
        new PrivacyCategory(
            "RecycleBin",
            Strings.Privacy_RecycleBin,
            Strings.Privacy_RecycleBin_Desc,
            IsBrowserData: false,
            IsDefault: true)
        {
            WindowsTask = static () => DeleteRecyclerTask.Instance,
        },
        new PrivacyCategory(
            "Dumps",
            Strings.Privacy_Dumps,
            Strings.Privacy_Dumps_Desc,
            IsBrowserData: false,
            IsDefault: true)
        {
            WindowsTask = static () => DeleteDumpsTask.Instance,
        },
        new PrivacyCategory(
            "CheckDisk",
            Strings.Privacy_CheckDisk,
            Strings.Privacy_CheckDisk_Desc,
            IsBrowserData: false,
            IsDefault: true)
        {
            WindowsTask = static () => DeleteCheckDiskFilesTask.Instance,
        },
        new PrivacyCategory(
            "FtpAccounts",
            Strings.Privacy_FtpAccounts,
            Strings.Privacy_FtpAccounts_Desc,
            IsBrowserData: false,
            IsDefault: false) // Wiping backup FTP credentials must never be a default action.
        {
            WindowsTask = static () => DeleteFTPAccountsTask.Instance,
        },
    ];

    /// <summary>
    /// Browser categories come first, then Windows ones. This order is the same on every call,
    /// because both lists are fixed at type initialisation.
    /// </summary>
    public static IEnumerable<PrivacyCategory> All
        => BrowserCategories.Concat(WindowsCategories);

    /// <summary>A browser's display name.</summary>
    public static string BrowserName(XmlProgram browser)
    {
        // This is a passthrough, so pages can get names without referencing BrowserCatalog
        // themselves.
        return BrowserCatalog.DisplayNameOf(browser);
    }

    /// <summary>
    /// True when a task was built for the given browser — matched by the browser key against the
    /// task's <see cref="BaseTask.ProgramKey"/>, ignoring case.
    /// </summary>
    public static bool BelongsTo(BaseTask task, string browserKey)
        => string.Equals(task.ProgramKey, browserKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The browsers a page should offer — every configured browser, except one marked show-only-if-installed that
    /// none of the given tasks reports as installed.
    /// </summary>
    public static IEnumerable<XmlProgram> VisibleBrowsers(
        IReadOnlyCollection<BaseTask> browserTasks)
        => BrowserCatalog.Browsers
            .Where(browser => !browser.OnlyShowIfInstalled || IsInstalled(browser.Key, browserTasks));

    /// <summary>
    /// True when any of the browser's tasks reports the browser as installed.
    /// </summary>
    public static bool IsInstalled(
        string browserKey,
        IEnumerable<BaseTask> browserTasks)
        => browserTasks.Any(
            task => task.ProgramIsInstalled && BelongsTo(task, browserKey));

    /// <summary>
    /// True when the browser has at least one installed variant and every installed variant is a supported major version.
    /// </summary>
    public static bool IsSupported(string browserKey, IEnumerable<BaseTask> browserTasks)
    {
        List<BaseTask> installedVariants = browserTasks
            .Where(task => task.ProgramIsInstalled && BelongsTo(task, browserKey))
            .ToList();
        // Both conditions are needed: with no installed variant, All alone would return true, so a
        // browser that isn't installed would count as supported. For example, two installed
        // variants with one unsupported major version make the whole browser unsupported.
        return installedVariants.Count > 0
               && installedVariants.All(task => task.InstalledProgramMajorVersionIsSupported);
    }

    /// <summary>
    /// A null string means nothing was ever saved, so the IsDefault set applies, which leaves out
    /// Passwords, Bookmarks, BrowserSettings and FtpAccounts. An empty string is different: it is a
    /// saved choice of nothing and yields an empty set, not the defaults. Duplicate keys collapse
    /// into one, and keys that match no category are kept but select nothing.
    /// </summary>
    public static HashSet<string> LoadSelection(string? stored)
        => stored is null
            ? All.Where(category => category.IsDefault).Select(category => category.Key).ToHashSet()
            : stored.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();

    /// <summary>
    /// Keys are joined with no escaping, so a key must never contain a comma or it will split apart
    /// on load. Padding is lost, because LoadSelection trims every entry. An empty sequence saves
    /// as an empty string, which then reloads as no selection rather than the defaults.
    /// </summary>
    public static string SaveSelection(IEnumerable<string> keys)
        => string.Join(",", keys);

    /// <summary>
    /// The task ids a saved selection runs: for each selected browser category, the tasks of every selected browser;
    /// for each selected Windows category, its task.
    /// </summary>
    /// <param name="stored">
    /// The persisted selection string, or <c>null</c> for first run (the <see cref="PrivacyCategory.IsDefault"/> set).
    /// </param>
    /// <param name="isBrowserSelected">
    /// Whether a browser is checked, by browser key.
    /// </param>
    public static HashSet<Guid> SelectedTaskIds(
        string? stored,
        Func<string, bool> isBrowserSelected)
    {
        // Unknown or stale keys in the stored string are harmless, because each loop below only
        // looks up keys of known categories.
        HashSet<string> selection = LoadSelection(stored);

        HashSet<Guid> ids = [];
        foreach (PrivacyCategory category in
                 BrowserCategories.Where(category => selection.Contains(category.Key)))
        {
            // The dictionary key is the browser key, so isBrowserSelected receives keys like those
            // matched in BelongsTo. A browser with no checked state therefore contributes none of
            // its tasks to this category.
            foreach (KeyValuePair<string, Guid[]> pair in category.BrowserTasks
                         .Where(pair => isBrowserSelected(pair.Key)))
            {
                // The result is a set, so an id that several categories or browsers share is run
                // only once.
                ids.UnionWith(pair.Value);
            }
        }

        foreach (PrivacyCategory category in
                 WindowsCategories.Where(category => selection.Contains(category.Key)))
        {
            // A Windows category runs regardless of which browsers are checked. AllTaskIds invokes
            // the singleton accessor here, so the task is resolved only when the selection is
            // computed, not when the catalog is built.
            ids.UnionWith(category.AllTaskIds);
        }

        return ids;
    }
}
