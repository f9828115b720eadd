namespace MelsaRa.SafeErase.Function.Browser.Configuration.Models;

/// <summary>
/// The kind of internet data a catalog task erases.
/// </summary>
public enum XmlInternetFileType
{
  Other,
  Cache,
  History,
  Cookies
}
