namespace MelsaRa.Shared.Lib.Base.Config;

/// <summary>Ids of the web links the products open through <see cref="Product.GetURI"/>.</summary>
public enum LinkID
{
    SafeErase_OnlineHelp = 91570,
    SafeErase_Update = 91571,
    SafeErase_BuyNow = 91572,
    SafeErase_Home = 91573,
    SafeErase_Otherproduct_OODiskRecovery = 91574,
}
