using MelsaRa.SafeErase.Function.Configuration.Legacy;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The administrator's policies on what may be erased, read from the policies key like
/// GlobalSettings.Policy_AllowFreeSpaceWiping: a missing value allows.
/// </summary>
public static class ErasePolicy
{
    public enum Kind { Disk, FreeSpace }

    /// <summary>Whether the policy allows this kind of erasure (of the target, when one is named).</summary>
    public static bool IsAllowed(Kind kind, string? target) => kind switch
    {
        Kind.FreeSpace => SharedConfig.GlobalSettings.Policy_AllowFreeSpaceWiping,
        _ => ReadAllow(SharedGlobals.Policy_Allow_DriveEraseRegKeyName) && ReadAllow(SharedGlobals.Policy_Allow_TotalEraseRegKeyName),
    };

    private static bool ReadAllow(string valueName)
    {
        string value = SettingClass_Legacy.ReadFromRegistry(string.Empty, valueName, true);
        return string.IsNullOrEmpty(value) || (bool.TryParse(value, out bool allowed) && allowed);
    }
}
