using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Browser.Services;

namespace MelsaRa.SafeErase.Function.Browser;

/// <summary>
/// The browsers of the supported-programs catalog as the Privacy screen lists them.
/// </summary>
public static class BrowserCatalog
{
    private static readonly Lazy<IReadOnlyList<XmlProgram>> Catalog = new(() => TaskConversionService.LoadCatalog().Programs);

    /// <summary>Every browser of the catalog, in catalog order.</summary>
    public static IReadOnlyList<XmlProgram> Browsers => Catalog.Value;

    /// <summary>The browser's name without a version.</summary>
    public static string DisplayNameOf(XmlProgram browser) => browser.DisplayName ?? browser.Name ?? browser.Key;

    /// <summary>The ids of each browser's tasks of the category, by browser key.</summary>
    public static IReadOnlyDictionary<string, Guid[]> TaskIdsOf(XmlPrivacyCategory category)
        => Browsers.ToDictionary(browser => browser.Key,
            browser => browser.Tasks.Where(task => task.PrivacyCategory == category).Select(task => new Guid(task.Id)).ToArray(),
            StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// The browsers' profiles on this machine.
/// </summary>
public static class BrowserProfiles
{
    /// <summary>
    /// How many profiles of the browser hold a history database: the folders of its History tasks'
    /// databases that exist.
    /// </summary>
    public static int CountProfilesOf(string browserKey) => CountProfilesOf(browserKey, new PathResolutionService(true));

    internal static int CountProfilesOf(string browserKey, PathResolutionService paths)
    {
        var browser = BrowserCatalog.Browsers.FirstOrDefault(b => string.Equals(b.Key, browserKey, StringComparison.OrdinalIgnoreCase));
        if (browser == null)
            return 0;
        return browser.Tasks.Where(task => task.PrivacyCategory == XmlPrivacyCategory.History && task.SqLiteToModify != null)
            .SelectMany(task => task.SqLiteToModify)
            .SelectMany(database => paths.ReplaceKnownXMLTags(database.Path, XmlFileSystemObjectType.File, null, browser.AdditionalConfigFile, browser))
            .Where(File.Exists)
            .Select(Path.GetDirectoryName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }
}
