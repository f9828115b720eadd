using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.Shared.Lib.Base.Tests;

public class TestUserSettings : SettingsBase
{
    public string Language { get; set; } = string.Empty;

    public AppViewModeEnum AppViewMode { get; set; }

    public string? WindowPosition { get; set; }
}

public class SettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("settings").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SavedSettingsAreLoadedAgainAndReadEarlyByBasicUserSettings()
    {
        string file = Path.Combine(_folder, "sub", "user.xml");
        var settings = new TestUserSettings { Language = "de", AppViewMode = SettingsBase.AppViewModeEnum.Dark, WindowPosition = "1,0,0,0,0,10,10,800,600,0" };
        settings.SetConfigFilename(file);

        Assert.True(settings.Save());
        TestUserSettings? loaded = SettingsBase.Load<TestUserSettings>(file);
        var basic = new BasicUserSettings();
        basic.Init(file);

        Assert.Equal(("de", SettingsBase.AppViewModeEnum.Dark, file), (loaded!.Language, loaded.AppViewMode, loaded.GetConfigFilename()));
        Assert.Equal(("de", false, SettingsBase.AppViewModeEnum.Dark, settings.WindowPosition), (basic.LanguageCulture, basic.IsLanguageNotSet, basic.AppViewMode, basic.WindowPosition));
    }

    [Fact]
    public void MissingOrBrokenFilesGiveDefaultsAndAFailedSaveGivesFalse()
    {
        string broken = Path.Combine(_folder, "broken.xml");
        File.WriteAllText(broken, "<TestUserSettings><Language>");
        var basic = new BasicUserSettings();
        basic.Init(broken);
        var unsaved = new TestUserSettings();
        unsaved.SetConfigFilename(_folder);

        Assert.Null(SettingsBase.Load<TestUserSettings>(Path.Combine(_folder, "missing.xml")));
        Assert.Null(SettingsBase.Load<TestUserSettings>(broken));
        Assert.True(basic.IsLanguageNotSet);
        Assert.False(unsaved.Save(quiet: true));
    }

    [Theory]
    [InlineData("1031", "de")]
    [InlineData("fr-CA", "fr")]
    [InlineData("", null)]
    [InlineData("no-such-language-code", null)]
    public void InstallerLanguageCodesBecomeCultureNames(string code, string? expected)
        => Assert.Equal(expected, SettingsBase.ConvertLangCodeToCulture(code));

    [Fact]
    public void StartLanguageFallsBackFromRequestedToSystemToDefault()
    {
        string[] available = ["de", "en"];

        Assert.Equal("de", ResourceLanguageAvailability.ResolveLanguageCode("de-AT", available, "en-US", "en"));
        Assert.Equal("en", ResourceLanguageAvailability.ResolveLanguageCode("fr", available, "en-GB", "de"));
        Assert.Equal("de", ResourceLanguageAvailability.ResolveLanguageCode(null, available, "ja-JP", "de"));
    }

    [Fact]
    public void OnlyLanguagesWithResourcesAreAvailable()
        => Assert.Equal(["en"], ResourceLanguageAvailability.GetAvailableLanguageCodes(Texts.ResourceManager, ["de", "en"], "en"));
}
