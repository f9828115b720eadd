using System.Xml.Serialization;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

/// <summary>
/// Something a task erases: a file, folder, disk, partition or registry key, named by its path.
/// Two targets are equal when they are of the same kind and EqualsCore says so.
/// </summary>
[XmlType(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
[XmlInclude(typeof(FileTarget))]
[XmlInclude(typeof(FolderTarget))]
[XmlInclude(typeof(DiskTarget))]
[XmlInclude(typeof(PartitionTarget))]
[XmlInclude(typeof(RegistryTarget))]
public abstract class EraseTarget
{
  [XmlElement("Path")]
  public string Path { get; set; } = string.Empty;

  [XmlElement("Size")]
  public long Size { get; set; }

  [XmlElement("IsDisabled")]
  public bool IsDisabled { get; set; }

  [XmlElement("Comment")]
  public string? Comment { get; set; }

  [XmlElement("ReadableSizeString")]
  public string? ReadableSizeString { get; set; }

  [XmlIgnore]
  public abstract string TargetType { get; }

  [XmlIgnore]
  public virtual string DisplayName => Path;

  [XmlIgnore]
  public abstract bool Exists { get; }

  protected EraseTarget()
  {
  }

  protected EraseTarget(string path)
  {
    Path = path;
  }

  protected abstract bool EqualsCore(EraseTarget other);

  public override bool Equals(object? obj) => obj is EraseTarget other && other.GetType() == GetType() && EqualsCore(other);

  public override int GetHashCode() => HashCode.Combine(GetType(), Path);

  public override string ToString() => Path;

  /// <summary>
  /// The paths of the targets of the given kinds, in their order, as the engine's erase list.
  /// </summary>
  public static string[] CreateListForSafeEraseEngine(IEnumerable<EraseTarget> targets, Type[] targetTypes)
    => targets.Where(target => targetTypes.Contains(target.GetType())).Select(target => target.Path).ToArray();
}
