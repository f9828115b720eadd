using System.Management;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.Function.Utilities;

/// <summary>
/// The asset tag an internal disk gets by default: the computer's own (SMBIOS, Win32_SystemEnclosure).
/// </summary>
public static class SystemAssetTag
{
    private static readonly Lazy<string?> Computer = new(Read);

    public static string? DefaultFor(DiskTarget disk) =>
        (disk.Connection ?? DiskConnection.Internal) == DiskConnection.Internal ? Computer.Value : null;

    private static string? Read()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SMBIOSAssetTag FROM Win32_SystemEnclosure");
            foreach (ManagementBaseObject enclosure in searcher.Get())
            {
                string? tag = (enclosure["SMBIOSAssetTag"] as string)?.Trim();
                // Firmware fills the field with placeholders when no tag was set.
                if (!string.IsNullOrEmpty(tag) && !tag.Contains("Asset", StringComparison.OrdinalIgnoreCase) && tag != "0")
                    return tag;
            }
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
        }
        return null;
    }
}
