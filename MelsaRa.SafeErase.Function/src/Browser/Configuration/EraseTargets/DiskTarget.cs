using System.Xml.Serialization;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

/// <summary>
/// Represents a whole physical disk.
/// </summary>
[XmlType(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
public class DiskTarget : EraseTarget
{
  [XmlElement("SerialNumber")]
  public string? SerialNumber { get; set; }

  [XmlElement("VendorName")]
  public string? VendorName { get; set; }

  [XmlElement("Revision")]
  public string? Revision { get; set; }

  [XmlElement("DiskId")]
  public int DiskId { get; set; }

  [XmlElement("DiskName")]
  public string? DiskName { get; set; }

  [XmlElement("DiskType")]
  public XmlDiskType DiskType { get; set; }

  [XmlElement("BusType")]
  public XmlBusType BusType { get; set; }

  [XmlElement("SupportsUnErase")]
  public bool SupportsUnErase { get; set; }

  [XmlElement("IsOnlyDestructableOffline")]
  public bool IsOnlyDestructableOffline { get; set; }

  [XmlIgnore]
  public DiskConnection? Connection { get; set; }

  /// <summary>An internal disk that was plugged in while Windows ran (so the user may leave it out).</summary>
  [XmlIgnore]
  public bool IsHotplug { get; set; }

  /// <summary>Format the disk once it is erased (the drive page's option).</summary>
  [XmlIgnore]
  public bool FormatAfterErase { get; set; }

  [XmlIgnore]
  public StorageDeviceInfo? Device { get; set; }

  /// <summary>The device's storage bus (STORAGE_BUS_TYPE), 0 when the device is not known.</summary>
  [XmlIgnore]
  public int StorageBusType => Device?.StorageBusType ?? 0;

  /// <summary>The owner's inventory tag, carried into the erasure record.</summary>
  [XmlIgnore]
  public string? AssetTag { get; set; }

  /// <summary>Where the disk goes after the erasure, carried into the erasure record.</summary>
  [XmlIgnore]
  public MelsaRa.SafeErase.Function.Reporting.Records.RecordDisposition? Disposition { get; set; }

  [XmlIgnore]
  public override string TargetType => "Disk";

  [XmlIgnore]
  public override string DisplayName => string.IsNullOrEmpty(DiskName) ? Path : DiskName;

  [XmlIgnore]
  public override bool Exists => true;

  protected override bool EqualsCore(EraseTarget other)
  {
    var otherDisk = (DiskTarget)other;
    // As for partitions: the serial number counts only when this disk has one.
    return (SerialNumber == null || string.Equals(SerialNumber, otherDisk.SerialNumber, StringComparison.OrdinalIgnoreCase))
           && DiskId == otherDisk.DiskId;
  }

  public override int GetHashCode() => HashCode.Combine(GetType(), SerialNumber?.ToUpperInvariant(), DiskId);
}
