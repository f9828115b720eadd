namespace MelsaRa.SafeErase.Function.Browser.Configuration.Models;

/// <summary>
/// The kind of medium a disk or partition target lies on.
/// </summary>
public enum XmlDiskType
{
  Unknown,
  HDD,
  SSD,
  FLOPPY,

  // The names the WinApp reads the same kinds under. Solid erase (the SSD method) is offered for
  // every SSD.
  Ssd = SSD,
  SolidStateDrive = SSD,
  DiskTypeSSD_SolidErase = SSD,
  FloppyDisk = FLOPPY
}
