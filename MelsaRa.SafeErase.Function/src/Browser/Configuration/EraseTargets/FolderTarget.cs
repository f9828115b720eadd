using System.Xml.Serialization;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

/// <summary>
/// Represents a folder to erase; with PreserveRoot its contents are erased and the folder itself
/// stays.
/// </summary>
[XmlType(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
public class FolderTarget : EraseTarget
{
  [XmlElement("PreserveRoot")]
  public bool PreserveRoot { get; set; }

  [XmlElement("IncludeSubfolders")]
  public bool IncludeSubfolders { get; set; } = true;

  [XmlElement("ExcludeSubfolder")]
  public List<string> ExcludeSubfolders { get; set; } = new();

  [XmlIgnore]
  public bool IsReparsePoint { get; set; }

  [XmlIgnore]
  public override string TargetType => "Folder";

  [XmlIgnore]
  public override bool Exists => Directory.Exists(Path);

  public FolderTarget()
  {
  }

  public FolderTarget(string path, bool preserveRoot) : base(path)
  {
    PreserveRoot = preserveRoot;
  }

  public FolderTarget(string path, long size, bool preserveRoot) : this(path, preserveRoot)
  {
    Size = size;
  }

  protected override bool EqualsCore(EraseTarget other)
    => string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase);

  public override int GetHashCode() => HashCode.Combine(GetType(), Path.ToUpperInvariant());
}
