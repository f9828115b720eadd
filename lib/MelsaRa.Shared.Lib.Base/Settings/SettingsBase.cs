using System.Globalization;
using System.Xml.Serialization;

namespace MelsaRa.Shared.Lib.Base.Settings;

/// <summary>
/// Base of a program's settings classes: one XML file per settings object, read with
/// <see cref="Load{T}"/> and written with <see cref="Save(bool)"/>.
/// </summary>
public abstract class SettingsBase
{
    /// <summary>The look of the program: light, dark, or as Windows is set.</summary>
    public enum AppViewModeEnum
    {
        System,
        Light,
        Dark
    }

    private string? _configFilename;

    /// <summary>The file this object was loaded from and is saved to.</summary>
    public string GetConfigFilename() => _configFilename ?? string.Empty;

    public void SetConfigFilename(string filename) => _configFilename = filename;

    /// <summary>Reads the settings from <paramref name="filename"/>; null if missing or unreadable.</summary>
    public static T? Load<T>(string filename) where T : SettingsBase
    {
        try
        {
            if (!File.Exists(filename))
                return null;
            using var stream = File.OpenRead(filename);
            var settings = (T?)new XmlSerializer(typeof(T)).Deserialize(stream);
            settings?.SetConfigFilename(filename);
            return settings;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Writes the settings to their file; false if that failed (logged unless <paramref name="quiet"/>).</summary>
    public bool Save(bool quiet = false)
    {
        string filename = GetConfigFilename();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filename))!);
            using var stream = File.Create(filename);
            new XmlSerializer(GetType()).Serialize(stream, this);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            if (!quiet)
                Logging.Internals.Log?.Error(ex, "Settings could not be saved: {0}", filename);
            return false;
        }
    }

    /// <summary>
    /// Turns an installer's language code (a Windows LCID such as "1031" or a culture name such as
    /// "de-DE") into the two-letter culture name the program uses; null when it names no culture.
    /// </summary>
    public static string? ConvertLangCodeToCulture(string? langCode)
    {
        if (string.IsNullOrWhiteSpace(langCode))
            return null;
        try
        {
            CultureInfo culture = int.TryParse(langCode, out int lcid)
                ? CultureInfo.GetCultureInfo(lcid)
                : CultureInfo.GetCultureInfo(langCode.Trim(), predefinedOnly: true);
            return string.IsNullOrEmpty(culture.Name) ? null : culture.TwoLetterISOLanguageName;
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }

    /// <summary>The language's own name for a culture code ("de" gives "Deutsch").</summary>
    public static string GetCultureName(string culture)
    {
        try
        {
            return CultureInfo.GetCultureInfo(culture, predefinedOnly: true).NativeName;
        }
        catch (CultureNotFoundException)
        {
            return culture;
        }
    }
}
