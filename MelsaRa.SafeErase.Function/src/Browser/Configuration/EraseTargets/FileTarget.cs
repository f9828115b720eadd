using System.Xml.Serialization;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

/// <summary>
/// Represents a file, or a file name pattern, to erase.
/// </summary>
[XmlType(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
public class FileTarget : EraseTarget
{
  [XmlIgnore]
  public override string TargetType => "File";

  [XmlIgnore]
  public override bool Exists => File.Exists(Path);

  public FileTarget()
  {
  }

  public FileTarget(string path, long size) : base(path)
  {
    Size = size;
  }

  protected override bool EqualsCore(EraseTarget other)
    => string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase);

  public override int GetHashCode() => HashCode.Combine(GetType(), Path.ToUpperInvariant());
}
