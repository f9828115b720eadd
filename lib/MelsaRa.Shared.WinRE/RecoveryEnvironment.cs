using Microsoft.Win32;

namespace MelsaRa.Shared.WinRE;

/// <summary>
/// Which environment the process runs in.
/// </summary>
public static class RecoveryEnvironment
{
    /// <summary>
    /// <c>true</c> in Windows PE (and so in Windows RE), which marks itself with the MiniNT key.
    /// </summary>
    public static bool AmIPE { get; } = OperatingSystem.IsWindows()
        && Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT") is { } key && Dispose(key);

    private static bool Dispose(RegistryKey key)
    {
        key.Dispose();
        return true;
    }
}
