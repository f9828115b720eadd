using System;
using System.Xml.Serialization;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

/// <summary>
/// Erase target for Windows Registry keys.
/// </summary>
[XmlType(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
public class RegistryTarget : EraseTarget
{
    /// <summary>
    /// The registry key path (e.g., "HKEY_CURRENT_USER\...").
    /// </summary>
    [XmlElement("KeyPath")]
    public string KeyPath
    {
        // KeyPath is only an XML-visible alias for the base Path. Setting either one changes both,
        // so the key is serialized under the KeyPath element.
        get => Path;
        set => Path = value;
    }

    /// <inheritdoc/>
    [XmlIgnore]
    public override string TargetType => "Registry";

    /// <inheritdoc/>
    [XmlIgnore]
    public override bool Exists => true;

    /// <summary>
    /// Initializes a new instance of <see cref="RegistryTarget"/>.
    /// </summary>
    public RegistryTarget()
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="RegistryTarget"/> with the specified key path.
    /// </summary>
    /// <param name="keyPath">The registry key path.</param>
    public RegistryTarget(string keyPath) : base(keyPath)
    {
    }

    /// <inheritdoc/>
    protected override bool EqualsCore(EraseTarget other)
    {
        var registry = (RegistryTarget)other;
        // Registry paths are matched without regard to case, so "HKEY_CURRENT_USER\X" and
        // "hkey_current_user\x" are one target.
        return string.Equals(Path, registry.Path, StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Upper-casing keeps the hash consistent with the case-insensitive equality above.
        return HashCode.Combine(GetType(), Path.ToUpperInvariant());
    }
}
