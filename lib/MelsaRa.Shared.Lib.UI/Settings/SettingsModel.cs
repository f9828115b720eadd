using System.Collections.ObjectModel;
using System.Globalization;
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.Shared.Lib.UI.Settings;

public class SettingsChangedEventArgs(string key) : EventArgs
{
    /// <summary>The key of the item the user changed.</summary>
    public string Key { get; } = key;
}

/// <summary>
/// What the settings dialog shows: pages of items bound to the caller's values through getters
/// and setters. <see cref="SettingsDialog.Show"/> shows it.
/// </summary>
public class SettingsModel
{
    public string Title { get; set; } = UIRes.Settings_Title;

    /// <summary>Help topic opened by F1 and the help button; 0 for none.</summary>
    public int HelpID { get; set; }

    /// <summary>The page shown first; the first visible one while null or unknown.</summary>
    public string? InitialPageKey { get; set; }

    public double Width { get; set; } = 800;

    public double Height { get; set; } = 600;

    public double MinWidth { get; set; }

    public double MinHeight { get; set; }

    /// <summary>While it gives false, OK is disabled.</summary>
    public Func<bool>? ConfirmEnabledWhen { get; set; }

    public Collection<SettingsPage> Pages { get; } = [];

    /// <summary>After an item's setter ran.</summary>
    public event EventHandler<SettingsChangedEventArgs>? Changed;

    /// <summary>When the dialog is closed with OK, before it returns.</summary>
    public event EventHandler? Committing;

    /// <summary>When the dialog is closed any other way.</summary>
    public event EventHandler? Cancelled;

    internal event EventHandler? RefreshRequested;

    /// <summary>Has the open dialog read all conditions and texts again.</summary>
    public void Refresh() => RefreshRequested?.Invoke(this, EventArgs.Empty);

    internal void OnChanged(string key)
    {
        Changed?.Invoke(this, new SettingsChangedEventArgs(key));
        Refresh();
    }

    internal void OnCommitting() => Committing?.Invoke(this, EventArgs.Empty);

    internal void OnCancelled() => Cancelled?.Invoke(this, EventArgs.Empty);

    /// <summary>Adds the general page (language and view mode) as the first page.</summary>
    public GeneralSettingsPage AddGeneralPage(IGeneralSettings settings, IEnumerable<string> localizations, GeneralSettingsPageOptions options)
    {
        var general = new GeneralSettingsPage(settings, localizations, options);
        Pages.Insert(0, general.Page);
        return general;
    }
}

public class GeneralSettingsPageOptions
{
    /// <summary>The view modes offered.</summary>
    public IReadOnlyList<SettingsBase.AppViewModeEnum> ViewModes { get; set; } = GeneralSettingsPage.AllViewModes;

    public Func<bool>? LanguageEnabledWhen { get; set; }
}

/// <summary>The page with the language ("general.language") and the view mode ("general.viewmode").</summary>
public class GeneralSettingsPage
{
    public const string PageKey = "general";

    public static readonly IReadOnlyList<SettingsBase.AppViewModeEnum> AllViewModes = Enum.GetValues<SettingsBase.AppViewModeEnum>();

    private readonly IGeneralSettings _settings;
    private readonly string _originalLanguage;
    private readonly SettingsBase.AppViewModeEnum _originalViewMode;

    internal GeneralSettingsPage(IGeneralSettings settings, IEnumerable<string> localizations, GeneralSettingsPageOptions options)
    {
        _settings = settings;
        _originalLanguage = settings.Language ?? string.Empty;
        _originalViewMode = settings.AppViewMode;

        var language = new SettingsChoice
        {
            Key = "general.language",
            Title = UIRes.Settings_Language,
            Getter = () => _settings.Language ?? string.Empty,
            Setter = value => _settings.Language = value as string ?? string.Empty,
            FallbackValue = string.Empty,
            EnabledWhen = options.LanguageEnabledWhen,
        }.Add(string.Empty, UIRes.LanguageUsed_Default);
        foreach (string code in localizations)
        {
            string name = SettingsBase.GetCultureName(code);
            language.Add(code, name.Length == 0 ? code : char.ToUpper(name[0], CultureInfo.CurrentCulture) + name[1..]);
        }

        var viewMode = new SettingsChoice
        {
            Key = "general.viewmode",
            Title = UIRes.Settings_ViewMode,
            Getter = () => _settings.AppViewMode,
            Setter = value => _settings.AppViewMode = value is SettingsBase.AppViewModeEnum mode ? mode : SettingsBase.AppViewModeEnum.System,
            FallbackValue = SettingsBase.AppViewModeEnum.System,
        };
        foreach (SettingsBase.AppViewModeEnum mode in options.ViewModes)
            viewMode.Add(mode, mode switch
            {
                SettingsBase.AppViewModeEnum.Light => UIRes.Settings_ViewMode_Light,
                SettingsBase.AppViewModeEnum.Dark => UIRes.Settings_ViewMode_Dark,
                _ => UIRes.Settings_ViewMode_System,
            });

        Page = new SettingsPage(PageKey, UIRes.Settings_General, "\uE713");
        Page.AddGroup(language, viewMode);
    }

    public SettingsPage Page { get; }

    /// <summary>Whether the language differs from the one at the start.</summary>
    public bool LanguageChanged => !string.Equals(_settings.Language ?? string.Empty, _originalLanguage, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the view mode differs from the one at the start.</summary>
    public bool ViewModeChanged => _settings.AppViewMode != _originalViewMode;
}
