using System;
using System.Xml.Serialization;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

/// <summary>
/// Erase target for disk partitions (free space or full partition wiping).
/// </summary>
[XmlType(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
public class PartitionTarget : EraseTarget
{
    /// <summary>
    /// The amount of free space in bytes.
    /// </summary>
    [XmlElement("Freespace")]
    public long Freespace { get; set; }

    /// <summary>
    /// The volume label of the partition.
    /// </summary>
    [XmlElement("VolumeName")]
    public string? VolumeName { get; set; }

    /// <summary>
    /// The device name of the partition.
    /// </summary>
    [XmlElement("DeviceName")]
    public string? DeviceName { get; set; }

    /// <summary>
    /// The drive letter of the partition.
    /// </summary>
    [XmlElement("VolumeLetter")]
    public string? VolumeLetter { get; set; }

    /// <summary>
    /// The cluster where the region starts.
    /// </summary>
    [XmlElement("StartCluster")]
    public long StartCluster { get; set; }

    /// <summary>
    /// The physical drive number.
    /// </summary>
    [XmlElement("DriveNumber")]
    public int DriveNumber { get; set; }

    /// <summary>
    /// The region index within the partition.
    /// </summary>
    [XmlElement("RegionNumber")]
    public int RegionNumber { get; set; }

    /// <summary>
    /// The unique identifier of the region.
    /// </summary>
    [XmlElement("RegionId")]
    public int RegionId { get; set; }

    /// <summary>
    /// The file system of the partition.
    /// </summary>
    [XmlElement("FileSystem")]
    public string? FileSystem { get; set; }

    /// <summary>
    /// Indicates whether the volume is a system drive.
    /// </summary>
    [XmlElement("IsSystemDrive")]
    public bool IsSystemDrive { get; set; }

    /// <summary>
    /// Indicates whether the volume is active.
    /// </summary>
    [XmlElement("IsActive")]
    public bool IsActive { get; set; }

    /// <summary>
    /// Indicates whether the partition holds a pagefile.
    /// </summary>
    [XmlElement("IsPageFileDrive")]
    public bool IsPageFileDrive { get; set; }

    /// <summary>
    /// The serial number of the drive.
    /// </summary>
    [XmlElement("SerialNumber")]
    public string? SerialNumber { get; set; }

    /// <summary>
    /// The disk identifier.
    /// </summary>
    [XmlElement("DiskId")]
    public int DiskId { get; set; }

    /// <summary>
    /// Indicates whether the drive supports UnErase.
    /// </summary>
    [XmlElement("SupportsUnErase")]
    public bool SupportsUnErase { get; set; }

    /// <summary>
    /// Indicates whether the partition can only be erased offline.
    /// </summary>
    [XmlElement("IsOnlyDestructableOffline")]
    public bool IsOnlyDestructableOffline { get; set; }

    /// <summary>
    /// The model/product name of the drive.
    /// </summary>
    [XmlElement("DiskName")]
    public string? DiskName { get; set; }

    /// <summary>
    /// The disk type.
    /// </summary>
    [XmlElement("DiskType")]
    public XmlDiskType DiskType { get; set; }

    /// <summary>
    /// The bus type.
    /// </summary>
    [XmlElement("BusType")]
    public XmlBusType BusType { get; set; }

    /// <inheritdoc/>
    [XmlIgnore]
    public override string TargetType => "Partition";

    /// <inheritdoc/>
    [XmlIgnore]
    public override string DisplayName
    {
        get
        {
            // Both parts are needed for the combined form; a volume with a label but no letter, or
            // a letter but no label, falls through to the single-value fallback below.
            if (!string.IsNullOrEmpty(VolumeName) && !string.IsNullOrEmpty(VolumeLetter))
            {
                // For example, label "Data" and letter "D:" give "Data (D:)".
                return $"{VolumeName} ({VolumeLetter})";
            }
            // The letter wins over the label, and Path is used only when both are null. An empty
            // string is not null, so an empty letter is returned as is rather than falling back.
            return VolumeLetter ?? VolumeName ?? Path;
        }
    }

    /// <inheritdoc/>
    [XmlIgnore]
    public override bool Exists => true;

    /// <summary>
    /// Initializes a new instance of <see cref="PartitionTarget"/>.
    /// </summary>
    public PartitionTarget()
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="PartitionTarget"/> with the specified values.
    /// </summary>
    /// <param name="volumeLetter">The drive letter.</param>
    /// <param name="driveNumber">The drive number.</param>
    /// <param name="regionNumber">The region number.</param>
    public PartitionTarget(string volumeLetter, int driveNumber, int regionNumber)
    {
        // The drive letter also becomes Path, so DisplayName and any Path-based lookup show the
        // letter when no label is set.
        VolumeLetter = volumeLetter;
        DriveNumber = driveNumber;
        RegionNumber = regionNumber;
        Path = volumeLetter;
    }

    /// <inheritdoc/>
    protected override bool EqualsCore(EraseTarget other)
    {
        // The cast relies on the base Equals having already matched the runtime type, which the
        // GetHashCode below also mixes in through GetType().
        var partition = (PartitionTarget)other;
        
        // The serial number is only compared if it is known.
        bool serialEquals = true;
        // Only this instance's serial is checked for null. When it is null, any serial on the
        // other side is accepted and identity rests on StartCluster and DiskId alone.
        if (SerialNumber != null)
        {
            // Serials are compared without regard to case, which is why the hash below upper-cases
            // them first.
            serialEquals = string.Equals(SerialNumber, partition.SerialNumber, StringComparison.OrdinalIgnoreCase);
        }

        // DriveNumber, RegionNumber, VolumeLetter and the label take no part in equality. Two
        // targets on the same disk and start cluster count as the same region even if their
        // letters differ.
        return serialEquals &&
               StartCluster == partition.StartCluster &&
               DiskId == partition.DiskId;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // The fields hashed here must stay in step with EqualsCore. The serial is upper-cased with
        // the invariant culture so that serials differing only in case hash alike.
        return HashCode.Combine(
            GetType(),
            SerialNumber?.ToUpperInvariant(),
            StartCluster,
            DiskId);
    }
}
