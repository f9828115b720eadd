/*
 * Holds browser display names and name-with-version templates as static settable properties, so
 * all callers share one copy; nothing here assigns them, so each stays null until set.
 */
namespace MelsaRa.SafeErase.Function.Browser.Configuration
{
    public static class BrowserTexts
    {
        /// <summary>
        /// No placeholder check happens here; callers must match whatever template was set.
        /// </summary>
        public static string BrowserNameVersionTemplate
        {
            get; set;
        }
        public static string BrowserNameVersionAddTemplate
        {
            get; set;
        }
        public static string BrowserChromeName
        {
            get; set;
        }
        public static string BrowserChromeBetaName
        {
            get; set;
        }
        public static string BrowserFirefoxName
        {
            get; set;
        }
        public static string BrowserEdgeName
        {
            get; set;
        }
        public static string BrowserEdgeBetaName
        {
            get; set;
        }
        public static string BrowserInternetExplorerName
        {
            get; set;
        }
    }
}
