/*
 * Exposes product link addresses and a default help ID as static properties, each casting a LinkID
 * or HelpID member to int and, for links, resolving it through Product on every read.
 */
using MelsaRa.Shared.Lib.Base.Config;

namespace MelsaRa.SafeErase.Resources.Config {
    public static class ProductURI {

        #region other
        /// <summary>
        /// Online help and update go through GetURIWithoutVersion, while the remaining links use
        /// GetURI.
        /// </summary>
        public static string OnlineHelpURI => Product.GetURIWithoutVersion((int)LinkID.SafeErase_OnlineHelp);
        public static string UpdateURI => Product.GetURIWithoutVersion((int)LinkID.SafeErase_Update);
        public static string BuyNowURI => Product.GetURI((int)LinkID.SafeErase_BuyNow);
        public static string HomeURI => Product.GetURI((int)LinkID.SafeErase_Home);
        public static string OODiskRecoveryURI => Product.GetURI((int)LinkID.SafeErase_Otherproduct_OODiskRecovery);
        #endregion

        #region helpID
        public static int DefaultHelpID => (int)HelpID.SafeErase_Help;
        #endregion
    }
}
