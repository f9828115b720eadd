using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>Sets the language the program shows its texts and formats numbers and dates in.</summary>
public static class UICulture
{
    /// <summary>The current language code, e.g. "de-DE".</summary>
    public static string CurrentLangCode => CultureInfo.CurrentUICulture.Name;

    /// <param name="langCode">The language, e.g. "de"; null or empty keeps Windows' language.</param>
    /// <param name="formatCulture">Numbers and dates; null formats as the language.</param>
    /// <param name="updateOpenWindows">Also gives the windows already open the new language.</param>
    public static void SetCurrentCulture(string? langCode, CultureInfo? formatCulture = null, bool updateOpenWindows = true)
    {
        CultureInfo ui = string.IsNullOrEmpty(langCode) ? CultureInfo.InstalledUICulture : CultureInfo.GetCultureInfo(langCode);
        CultureInfo format = formatCulture ?? (ui.IsNeutralCulture ? CultureInfo.CreateSpecificCulture(ui.Name) : ui);

        Thread.CurrentThread.CurrentUICulture = ui;
        Thread.CurrentThread.CurrentCulture = format;
        CultureInfo.DefaultThreadCurrentUICulture = ui;
        CultureInfo.DefaultThreadCurrentCulture = format;
        CustomResourceManager.UILanguage = ui;

        if (updateOpenWindows && Application.Current != null)
        {
            XmlLanguage language = XmlLanguage.GetLanguage(format.IetfLanguageTag);
            foreach (Window window in Application.Current.Windows)
                window.Language = language;
        }
    }
}
