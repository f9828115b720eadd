using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.Shared.Lib.Base.Tests;

public class SupportTests
{
    [Fact]
    public void MachineAndUserIdsAreStableHashesAndARememberedUserIdWins()
    {
        string machine = FingerPrint.MachineID;
        string user = FingerPrint.UserID;

        Assert.Matches("^([0-9A-F]{4}-){4}[0-9A-F]{4}$", machine);
        Assert.Equal(machine, FingerPrint.MachineID);
        Assert.NotEqual(machine, user);

        FingerPrint.UseUserID(null);
        Assert.Equal(user, FingerPrint.UserID);
        FingerPrint.UseUserID("REMEMBERED");
        Assert.Equal("REMEMBERED", FingerPrint.UserID);
        FingerPrint.UseUserID(user);
    }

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
