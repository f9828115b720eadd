namespace MelsaRa.SafeErase.Function.Browser.Configuration.Models;

/// <summary>
/// The operating system found on a partition; nothing in the code detects one yet.
/// </summary>
public enum DetectedOperatingSystem
{
  Unknown
}
