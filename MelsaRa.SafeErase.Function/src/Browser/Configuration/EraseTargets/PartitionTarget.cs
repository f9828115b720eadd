/*
 * Describes one disk partition as an erase target that XmlSerializer reads and writes. Connection,
 * Device, DetectedOperatingSystem and the computed members are kept out of the XML. DisplayName
 * builds a label from the volume name and letter, falling back to Path. Equality and hashing both
 * rest on serial number, start cluster and disk ID.
 */
using System.Xml.Serialization;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

/// <summary>
/// Represents a disk partition with its physical characteristics.
/// </summary>
[XmlType(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
public class PartitionTarget : EraseTarget
{
  #region XmlProperties

  [XmlElement("Freespace")]
  public long Freespace { get; set; }

  [XmlElement("VolumeName")]
  public string? VolumeName { get; set; }

  [XmlElement("DeviceName")]
  public string? DeviceName { get; set; }

  [XmlElement("VolumeLetter")]
  public string? VolumeLetter { get; set; }

  [XmlElement("StartCluster")]
  public long StartCluster { get; set; }

  [XmlElement("DriveNumber")]
  public int DriveNumber { get; set; }

  [XmlElement("RegionNumber")]
  public int RegionNumber { get; set; }

  [XmlElement("RegionId")]
  public int RegionId { get; set; }

  [XmlElement("FileSystem")]
  public string? FileSystem { get; set; }

  [XmlElement("IsSystemDrive")]
  public bool IsSystemDrive { get; set; }

  [XmlElement("IsActive")]
  public bool IsActive { get; set; }

  [XmlElement("IsPageFileDrive")]
  public bool IsPageFileDrive { get; set; }

  [XmlElement("SerialNumber")]
  public string? SerialNumber { get; set; }

  [XmlElement("DiskId")]
  public int DiskId { get; set; }

  [XmlElement("SupportsUnErase")]
  public bool SupportsUnErase { get; set; }

  [XmlElement("IsOnlyDestructableOffline")]
  public bool IsOnlyDestructableOffline { get; set; }

  [XmlIgnore]
  public DetectedOperatingSystem DetectedOperatingSystem { get; set; }

  [XmlElement("DiskName")]
  public string? DiskName { get; set; }

  [XmlElement("DiskType")]
  public XmlDiskType DiskType { get; set; }

  [XmlElement("BusType")]
  public XmlBusType BusType { get; set; }
  #endregion XmlProperties

  [XmlIgnore]
  public  DiskConnection? Connection { get; set; }

  [XmlIgnore]
  public  StorageDeviceInfo? Device { get; set; }

  [XmlIgnore]
  public override string TargetType => "Partition";

  [XmlIgnore]
  public override string DisplayName
  {
    get
    {
      // With both parts present the label combines them, e.g. VolumeName "Data" and VolumeLetter
      // "D:" give "Data (D:)".
      if (!string.IsNullOrEmpty(VolumeName) && !string.IsNullOrEmpty(VolumeLetter))
      {
        return $"{VolumeName} ({VolumeLetter})";
      }

      if (string.IsNullOrEmpty(VolumeLetter))
      {
        // Without a letter, the volume name is used, and with neither the base Path is shown.
        return (string.IsNullOrEmpty(VolumeName)) ? Path : VolumeName;
      }

      return VolumeLetter;
    }
  }

  [XmlIgnore]
  public override bool Exists => true;

  public PartitionTarget()
  {
  }

  public PartitionTarget(string volumeLetter, int driveNumber, int regionNumber)
  {
    VolumeLetter = volumeLetter;
    DriveNumber = driveNumber;
    RegionNumber = regionNumber;
    // Path mirrors the volume letter, so base members that read Path see the letter.
    Path = volumeLetter;
  }

  protected override bool EqualsCore(EraseTarget other)
  {
    var otherPartition = (PartitionTarget)other;
    var sameDisk = true;

    // The serial is compared only when this target has one, ignoring case. A null serial on this
    // side accepts any serial on the other, leaving StartCluster and DiskId to decide.
    if (SerialNumber != null)
    {
      sameDisk = string.Equals(SerialNumber, otherPartition.SerialNumber, StringComparison.OrdinalIgnoreCase);
    }

    return sameDisk && StartCluster == otherPartition.StartCluster && DiskId == otherPartition.DiskId;
  }

  /// <summary>
  /// The serial is upper-cased so that serials differing only in case, which EqualsCore treats as
  /// equal, also hash alike.
  /// </summary>
  public override int GetHashCode() => HashCode.Combine(GetType(), SerialNumber?.ToUpperInvariant(), StartCluster, DiskId);
}
