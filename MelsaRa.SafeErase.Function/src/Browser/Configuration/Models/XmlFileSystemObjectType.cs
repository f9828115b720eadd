namespace MelsaRa.SafeErase.Function.Browser.Configuration.Models;

/// <summary>
/// The kind of path a catalog target names; Unknown targets are not resolved.
/// </summary>
public enum XmlFileSystemObjectType
{
  Unknown,
  File,
  Folder,
  Disk,
  Region,
  Registry
}
