namespace MelsaRa.SafeErase.Function.Browser.Configuration.Models;

/// <summary>
/// The Privacy screen's browser categories a catalog task belongs to.
/// </summary>
public enum XmlPrivacyCategory
{
  History,
  DownloadHistory,
  Cookies,
  Cache,
  Passwords,
  Bookmarks,
  BrowserSettings
}
