using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.Shared.Lib.Base.Tests;

public class SupportTests
{
    [Fact]
    public void PlaceholdersInResourceTextsAreReplacedOnceSet()
    {
        var replacements = new AppResourceManager.ReplacementTexts();
        replacements.AddReplacement("#APPNAME#", "SafeErase");
        Assert.Throws<InvalidOperationException>(() => AppResourceManager.SetReplacements(replacements));
        replacements.AddReplacement("#COMPANY#", "MelsaRa");
        replacements.Finish();

        AppResourceManager.SetReplacements(replacements);

        Assert.Equal("Welcome to SafeErase by MelsaRa.", Texts.Welcome);
        Assert.Throws<InvalidOperationException>(() => replacements.AddReplacement("#X#", "x"));
    }
}
