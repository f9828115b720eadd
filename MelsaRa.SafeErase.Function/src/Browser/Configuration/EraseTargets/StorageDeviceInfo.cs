using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

/// <param name="Manufacturer">The manufacturer name</param>
/// <param name="Model">The product model</param>
/// <param name="SerialNumber">The serial number</param>
/// <param name="Firmware">The firmware revision</param>
/// <param name="StorageBusType">The storage bus type (USB, SATA, NVMe, etc.)</param>
/// <param name="CapacityBytes">The total capacity in bytes</param>
/// <param name="LogicalSectorSize">The logical sector size in bytes</param>
/// <param name="UniqueId">Optional Windows Storage Management unique ID</param>
/// <param name="LayoutId">Optional Windows Storage Management layout ID</param>
public sealed record StorageDeviceInfo(string? Manufacturer, string? Model, string? SerialNumber, string? Firmware, int StorageBusType, long CapacityBytes, int LogicalSectorSize, string? UniqueId = null, string? LayoutId = null)
{
  /// <summary>
  /// Initializes from a DriveProperty.
  /// </summary>
  public static StorageDeviceInfo From(DriveProperty drive)
      => new
      (
NullIfEmpty(drive.Manufacturer), NullIfEmpty(drive.Model), NullIfEmpty(drive.SerialNumber), NullIfEmpty(drive.Revision), drive.StorageBusType, drive.Size, drive.LogicalSectorSize, NullIfEmpty(drive.UniqueId), NullIfEmpty(drive.LayoutId)
      );

  /// <summary>
  /// Blank or whitespace-only text becomes null, and other text is trimmed. For example, "  X1 "
  /// becomes "X1" and "   " becomes null, so an absent value has only one form.
  /// </summary>
  private static string? NullIfEmpty(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
