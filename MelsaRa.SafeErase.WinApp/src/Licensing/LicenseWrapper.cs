/*
 * Connects the client license base class to this app by storing the encrypted license string in
 * the shared global settings and reading it back from there. It reports the language as the first
 * part of the UI culture code.
 */
using MelsaRa.License.ClientLib;
using MelsaRa.SafeErase.Function.Configuration;

namespace MelsaRa.SafeErase.WinApp.Licensing;

public class LicenseWrapper : ClientLicense
{
    public LicenseWrapper() : base(SharedGlobals.ProductID, SharedConfig.IsFortressMode, SharedConfig.IsBlueCon) { }

    protected override void SaveEncryptedLicense(string license)
    {
        SharedConfig.GlobalSettings.License = license;
        SharedConfig.GlobalSettings.Save(false);
    }

    protected override string LoadEncryptedLicense()
    {
        return SharedConfig.GlobalSettings.License;
    }

    protected override string GetLanguage()
    {
        try
        {
            // For a culture code such as "de-DE" this returns "de"; if reading the culture throws,
            // an empty string is returned.
            var lang = Shared.Lib.UI.Support.UICulture.CurrentLangCode.Split('-');
            if (lang.Length > 0) return lang[0];
        }
        catch { }

        return string.Empty;
    }
}
