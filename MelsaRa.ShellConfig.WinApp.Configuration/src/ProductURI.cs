/*
 * Exposes product-related addresses as read-only static properties, each fetching its URI from
 * Product.GetURI with its own numeric key.
 */
using System;
using System.Configuration;

using MelsaRa.Shared.Lib.Base.Config;
using OOConfig = MelsaRa.Shared.Lib.Base.Config;

namespace MelsaRa.ShellConfig.WinApp.Configuration
{
    public static class ProductURI
    {
        /// <summary>
        /// These are expression-bodied getters, so every read calls Product.GetURI again and this
        /// class caches nothing; the keys run from 91555 to 91562.
        /// </summary>
        public static String CheckForUpdatedVersionURI => Product.GetURI(91555);
        public static String ProductPageURI => Product.GetURI(91556);
        public static String ChangeLogURI => Product.GetURI(91557);
        public static String ProductEULAURI => Product.GetURI(91558);
        public static String UpdateURI => Product.GetURI(91559);
        public static String OnlineHelpURI => Product.GetURI(91560);
        public static String BuyNowURI => Product.GetURI(91561);
        public static String HomeURI => Product.GetURI(91562);
    }
}
