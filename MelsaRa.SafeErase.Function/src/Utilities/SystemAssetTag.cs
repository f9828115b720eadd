using System.Management;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

namespace MelsaRa.SafeErase.Function.Utilities;

/// <summary>
/// The inventory tag the computer's firmware carries (SMBIOS, Win32_SystemEnclosure), offered as
/// the asset tag of the computer's disks in the erasure details.
/// </summary>
public static class SystemAssetTag
{
    private static readonly Lazy<string?> _tag = new(Read);
    private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase) { "Default string", "No Asset Tag", "To Be Filled By O.E.M.", "None" };

    /// <summary>The computer's tag for a disk built into it; null for external disks or without a tag.</summary>
    public static string? DefaultFor(DiskTarget disk)
        => disk.BusType is Browser.Configuration.Models.XmlBusType.ebtBusTypeUsb or Browser.Configuration.Models.XmlBusType.ebtBusTypeSd or Browser.Configuration.Models.XmlBusType.ebtBusTypeMmc ? null : _tag.Value;

    private static string? Read()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SMBIOSAssetTag FROM Win32_SystemEnclosure");
            foreach (ManagementBaseObject enclosure in searcher.Get())
            {
                string? tag = (enclosure["SMBIOSAssetTag"] as string)?.Trim();
                // Boards without a tag report a placeholder.
                if (!string.IsNullOrEmpty(tag) && !Placeholders.Contains(tag))
                    return tag;
            }
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            Helper.LogException(ex);
        }
        return null;
    }
}
