using MelsaRa.SafeErase.Function.Browser;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Privacy;

/// <summary>
/// A privacy category shown in Privacy Cleaner's category list.
/// A category is exactly one of the two kinds:
/// <list type="bullet">
/// <item><description>Browser category — backed by a browser's XML job.</description></item>
/// <item><description>Windows category — backed by one of the Windows-wide <see cref="BaseTask"/> singletons.</description></item>
/// </list>
/// Title and description come from the <see cref="Strings"/> resources.
/// </summary>
/// <param name="Key">Stable selection identifier, e.g. <c>"Cache"</c>, <c>"Cookies"</c>, <c>"Passwords"</c>. This is what the
/// persisted selection string stores, so the localised title never affects an existing selection.</param>
public sealed record PrivacyCategory(
    string Key,
    string Title,
    string Description,
    bool IsBrowserData,
    bool IsDefault,
    bool IsRisky = false
)
{
    /// <summary>The browser category for a browser-data category.</summary>
    public XmlPrivacyCategory BrowserCategory { get; init; }

    /// <summary>
    /// The browsers' runtime task ids for this category, by browser key.
    /// </summary>
    public IReadOnlyDictionary<string, Guid[]> BrowserTasks
        => BrowserCatalog.TaskIdsOf(BrowserCategory);

    /// <summary>The Windows-wide <see cref="BaseTask"/> singleton to run, or <c>null</c> for a browser category.</summary>
    public Func<BaseTask>? WindowsTask { get; init; }

    /// <summary>Every runtime task id this category covers.</summary>
    public IEnumerable<Guid> AllTaskIds
        => IsBrowserData ? BrowserTasks.Values.SelectMany(ids => ids) : WindowsTask?.Invoke() is { } task ? [task.Id] : [];
}
