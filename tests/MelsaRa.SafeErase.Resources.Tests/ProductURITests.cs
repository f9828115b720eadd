using MelsaRa.SafeErase.Resources.Config;
using MelsaRa.Shared.Lib.Base.Config;

namespace MelsaRa.SafeErase.Resources.Tests;

public class ProductURITests
{
    [Fact]
    public void Links_carry_their_id_and_only_buy_and_home_the_version()
    {
        Assert.Contains("?id=" + (int)LinkID.SafeErase_BuyNow, ProductURI.BuyNowURI);
        Assert.Contains("&version=" + Product.VersionString, ProductURI.BuyNowURI);
        Assert.Contains("?id=" + (int)LinkID.SafeErase_Home, ProductURI.HomeURI);
        Assert.Contains("?id=" + (int)LinkID.SafeErase_OnlineHelp, ProductURI.OnlineHelpURI);
        Assert.DoesNotContain("version=", ProductURI.OnlineHelpURI);
        Assert.DoesNotContain("version=", ProductURI.UpdateURI);
        Assert.StartsWith(Product.LinkServerURI, ProductURI.UpdateURI);
    }
}
