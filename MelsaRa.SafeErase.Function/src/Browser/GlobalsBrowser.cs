/*
 * Holds browser identifiers as mutable static strings: upper-case executable names, with separate
 * beta executables for Edge and Chrome, an upper-case beta tag, and display names for the same
 * four browsers. Because they are static fields rather than consts, callers read them at run time.
 */
namespace MelsaRa.SafeErase.Function.Browser
{
  public static class GlobalsBrowser
  {
    #region Browser

    public static string BrowserMozillaFirefoxExecutable = "FIREFOX";
    public static string BrowserInternetExplorerExecutable = "IEXPLORE.EXE";
    public static string BrowserMicrosoftEdgeBetaExecutable = "MSEDGE.EXE";
    public static string BrowserMicrosoftEdgeExecutable = "MICROSOFTEDGE.EXE";
    public static string BrowserBetaTag = "BETA";
    public static string BrowserGoogleChromeExecutable = "CHROME.EXE";
    public static string BrowserGoogleChromeBetaExecutable = "CHROMEBETA.EXE";

    public static string BrowserMozillaFirefoxName = "Firefox";
    public static string BrowserInternetExplorerName = "Internet Explorer";
    public static string BrowserMicrosoftEdgeName = "Edge";
    public static string BrowserGoogleChromeName = "Chrome";
    #endregion
  }
}
