using MelsaRa.Shared.Lib.Base.Config;

namespace MelsaRa.Shared.Lib.Base.Online;

/// <summary>
/// Opens the product's web pages in the browser through the link server (<see cref="Product.GetURI"/>).
/// The named pages are offsets from the edition's base id set with <see cref="SetBaseID"/>.
/// </summary>
public static class GoID
{
    public enum Page
    {
        HomePage = 0,
        BuyNow = 1,
        OnlineHelp = 2,
        LiveUpdateMoreInfo = 3,
    }

    private static int _baseId;

    public static void SetBaseID(int baseId) => _baseId = baseId;

    public static void Open(Page page) => OpenGoID(_baseId + (int)page);

    public static void OpenGoID(int goId) => OpenUri(Product.GetURI(goId));

    /// <summary>The online help at topic <paramref name="helpId"/>.</summary>
    public static void OpenHelpID(int helpId) => OpenUri(Product.GetURI(_baseId + (int)Page.OnlineHelp) + "&topic=" + helpId);

    /// <summary>What is new in <paramref name="newVersion"/>.</summary>
    public static void OpenLiveUpdateMoreInfoID(Version newVersion) =>
        OpenUri(Product.GetURI(_baseId + (int)Page.LiveUpdateMoreInfo) + "&newversion=" + Uri.EscapeDataString(newVersion.ToString()));

    private static void OpenUri(string uri) => Web.Browser.OpenBrowser(uri);
}
