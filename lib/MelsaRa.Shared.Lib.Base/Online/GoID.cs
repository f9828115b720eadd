using System.Diagnostics;
using MelsaRa.Shared.Lib.Base.Config;

namespace MelsaRa.Shared.Lib.Base.Online;

/// <summary>
/// Opens the product's web pages through the link server: a page's id is the edition's base id
/// plus the page's offset.
/// </summary>
public static class GoID
{
    public enum Page
    {
        HomePage = 0,
        BuyNow = 1
    }

    private static int _baseId;

    public static void SetBaseID(int baseId) => _baseId = baseId;

    public static void Open(Page page) => OpenGoID(_baseId + (int)page);

    public static void OpenGoID(int id) => OpenUri(Product.GetURI(id));

    public static void OpenLiveUpdateMoreInfoID(Version newVersion) =>
        OpenUri(Product.GetURI(_baseId) + "&newversion=" + Uri.EscapeDataString(newVersion.ToString()));

    private static void OpenUri(string uri) => Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
}
