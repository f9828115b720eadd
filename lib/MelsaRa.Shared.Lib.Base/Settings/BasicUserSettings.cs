using System.Xml.Linq;

namespace MelsaRa.Shared.Lib.Base.Settings;

/// <summary>
/// The few user settings a program needs before its own settings are loaded (language, look,
/// window position, e.g. for the splash window), read straight from the user settings file.
/// </summary>
public class BasicUserSettings
{
    public SettingsBase.AppViewModeEnum AppViewMode { get; private set; }

    /// <summary>The stored language, or null when the user never chose one.</summary>
    public string? LanguageCulture { get; private set; }

    public bool IsLanguageNotSet => LanguageCulture == null;

    public string? WindowPosition { get; private set; }

    /// <summary>Reads the values from the user settings file; a missing or unreadable file leaves the defaults.</summary>
    public void Init(string configFilename)
    {
        try
        {
            if (!File.Exists(configFilename))
                return;
            XElement root = XDocument.Load(configFilename).Root!;
            string? language = root.Element("Language")?.Value;
            LanguageCulture = string.IsNullOrEmpty(language) ? null : language;
            if (Enum.TryParse(root.Element("AppViewMode")?.Value, out SettingsBase.AppViewModeEnum mode))
                AppViewMode = mode;
            WindowPosition = root.Element("WindowPosition")?.Value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            // The defaults stay; the program's own settings load reports the file.
        }
    }
}
