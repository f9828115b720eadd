/*
 * Holds a volume's path, serial, size, free space, cluster geometry, label and file-system type.
 * ToString formats the byte counts with group separators.
 */
namespace MelsaRa.SafeErase.Function.Core;

public class VolumeInfo
{
  public string VolumePath { get; set; }
  public string VolumeSerialNumber { get; set; }
  public long TotalBytes { get; set; }
  public long FreeBytes { get; set; }
  public uint BytesPerSector { get; set; }
  public uint SectorsPerCluster { get; set; }
  public uint TotalClusters { get; set; }
  public uint FreeClusters { get; set; }
  public string Label { get; set; }
  public string FileSystemType { get; set; } = "";

  public long StartingOffset { get; set; }

  public override string ToString()
    => $"{VolumePath} ({FileSystemType}) - {FreeBytes:N0} bytes free of {TotalBytes:N0}";
}
