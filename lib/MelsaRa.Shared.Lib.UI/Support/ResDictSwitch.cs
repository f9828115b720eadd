using System.IO;
using System.Windows;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>
/// Switches the style dictionaries between the light and the dark scheme. Each base path (a
/// pack-URI folder) holds a "Light.xaml" and a "Dark.xaml"; the ones of the chosen scheme are
/// merged into the application's resources (or the window's, without an application) in place
/// of the ones merged before. A base path without such a dictionary is skipped.
/// </summary>
public class ResDictSwitch
{
    private readonly FrameworkElement _target;
    private readonly List<string> _basePaths;
    private readonly List<ResourceDictionary> _merged = new();

    public ResDictSwitch(FrameworkElement target, List<string> basePaths)
    {
        _target = target;
        _basePaths = basePaths;
    }

    /// <summary>True when Windows is set to dark mode for apps.</summary>
    public static bool IsDarkModeOnSystemEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>True when <paramref name="mode"/> (System resolved through Windows' setting) is dark.</summary>
    public static bool IsDark(SettingsBase.AppViewModeEnum mode) =>
        mode == SettingsBase.AppViewModeEnum.Dark || (mode == SettingsBase.AppViewModeEnum.System && IsDarkModeOnSystemEnabled);

    public void ToggleResourceSheme(SettingsBase.AppViewModeEnum mode)
    {
        string scheme = IsDark(mode) ? "Dark.xaml" : "Light.xaml";
        var dictionaries = Application.Current?.Resources.MergedDictionaries ?? _target.Resources.MergedDictionaries;

        foreach (ResourceDictionary old in _merged)
            dictionaries.Remove(old);
        _merged.Clear();

        foreach (string basePath in _basePaths)
        {
            ResourceDictionary dictionary;
            try
            {
                dictionary = new ResourceDictionary { Source = new Uri(basePath + scheme, UriKind.Absolute) };
            }
            catch (IOException)
            {
                continue;
            }
            dictionaries.Add(dictionary);
            _merged.Add(dictionary);
        }
    }
}
