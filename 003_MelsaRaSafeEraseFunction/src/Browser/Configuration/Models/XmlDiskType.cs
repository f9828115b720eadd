namespace MelsaRa.SafeErase.Function.Browser.Configuration.Models;

/// <summary>
/// The kind of medium a disk or partition target lies on.
/// </summary>
public enum XmlDiskType
{
  Unknown,
  HDD,
  SSD,
  FLOPPY
}
