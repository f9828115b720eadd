namespace MelsaRa.Shared.Lib.Base.Settings;

/// <summary>The settings the general settings page edits: language ("" = as Windows) and look.</summary>
public interface IGeneralSettings
{
    string Language { get; set; }

    SettingsBase.AppViewModeEnum AppViewMode { get; set; }
}
