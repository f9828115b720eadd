using System.Globalization;
using System.Resources;

namespace MelsaRa.Shared.Lib.Base.Localization;

/// <summary>Which of the offered languages the program's resources really hold, and which one to start with.</summary>
public static class ResourceLanguageAvailability
{
    /// <summary>
    /// The codes of <paramref name="localizations"/> that <paramref name="resources"/> has a
    /// resource set for; <paramref name="neutralLanguage"/> (the texts built into the main
    /// assembly) always counts.
    /// </summary>
    public static IReadOnlyList<string> GetAvailableLanguageCodes(ResourceManager resources, IEnumerable<string> localizations, string neutralLanguage)
    {
        var available = new List<string>();
        foreach (string code in localizations)
        {
            if (string.Equals(code, neutralLanguage, StringComparison.OrdinalIgnoreCase))
            {
                available.Add(code);
                continue;
            }
            try
            {
                if (resources.GetResourceSet(CultureInfo.GetCultureInfo(code), createIfNotExists: true, tryParents: false) != null)
                    available.Add(code);
            }
            catch (CultureNotFoundException)
            {
            }
        }
        if (!available.Contains(neutralLanguage, StringComparer.OrdinalIgnoreCase))
            available.Add(neutralLanguage);
        return available;
    }

    /// <summary>
    /// The language to use: <paramref name="requested"/> when available (also by its two-letter
    /// part, "de-AT" gives "de"), else the system's UI language (<paramref name="systemLanguage"/>
    /// or, when null, the current one) when available, else <paramref name="fallback"/>.
    /// </summary>
    public static string ResolveLanguageCode(string? requested, IReadOnlyList<string> available, string? systemLanguage, string fallback)
    {
        return Match(requested) ?? Match(systemLanguage ?? CultureInfo.InstalledUICulture.Name) ?? fallback;

        string? Match(string? code)
        {
            if (string.IsNullOrEmpty(code))
                return null;
            return available.FirstOrDefault(a => string.Equals(a, code, StringComparison.OrdinalIgnoreCase))
                ?? available.FirstOrDefault(a => string.Equals(a, code.Split('-')[0], StringComparison.OrdinalIgnoreCase));
        }
    }
}
