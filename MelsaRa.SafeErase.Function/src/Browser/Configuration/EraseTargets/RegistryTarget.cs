/*
 * Represents a registry key as an erase target. Its serialized KeyPath element is another name for
 * the base Path, so XML and the base class share one value. Equality and hashing ignore the case
 * of that path.
 */
using System.Xml.Serialization;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

/// <summary>
/// Represents a Windows registry key or value.
/// </summary>
[XmlType(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
public class RegistryTarget : EraseTarget
{
  [XmlElement("KeyPath")]
  public string KeyPath
  {
    get => Path;
    set => Path = value;
  }

  [XmlIgnore]
  public override string TargetType => "Registry";

  [XmlIgnore]
  public override bool Exists => true;

  public RegistryTarget()
  {
  }

  public RegistryTarget(string keyPath) : base(keyPath)
  {
  }

  protected override bool EqualsCore(EraseTarget other)
  {
    var otherRegistry = (RegistryTarget)other;
    return string.Equals(Path, otherRegistry.Path, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Upper-casing matches the case-insensitive comparison in EqualsCore, so equal paths hash alike.
  /// </summary>
  public override int GetHashCode() => HashCode.Combine(GetType(), Path.ToUpperInvariant());
}
