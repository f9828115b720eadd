using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>
/// Identifies this computer and its user for the licence: <see cref="MachineID"/> from the
/// Windows installation's machine GUID, <see cref="UserID"/> from the machine and the user account.
/// Both are hashes, computed once (the first call can take a moment, so callers start it early).
/// </summary>
public static class FingerPrint
{
    private static readonly Lazy<string> _machineId = new(() => Hash(ReadMachineGuid() ?? Environment.MachineName));
    private static string? _userId;

    public static string MachineID => _machineId.Value;

    /// <summary>
    /// The user's id on this machine, or the one handed to <see cref="UseUserID"/> (e.g. a
    /// remembered id where the account is a different one, as in Fortress Mode).
    /// </summary>
    public static string UserID => _userId ??= Hash(MachineID + "|" + Environment.UserDomainName + "\\" + Environment.UserName);

    /// <summary>Makes <see cref="UserID"/> return <paramref name="userId"/>; null or empty keeps the computed one.</summary>
    public static void UseUserID(string? userId)
    {
        if (!string.IsNullOrEmpty(userId))
            _userId = userId;
    }

    private static string? ReadMachineGuid()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
    }

    // 20 hex digits in groups of four: XXXX-XXXX-XXXX-XXXX-XXXX.
    private static string Hash(string text)
    {
        string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..20];
        return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }
}
