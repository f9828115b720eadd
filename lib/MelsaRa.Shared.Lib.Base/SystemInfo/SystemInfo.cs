using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Base.SystemInfo;

/// <summary>The Windows version as the registry's CurrentVersion key and the runtime give it.</summary>
public static class SystemInfo
{
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    private static string? ReadCurrentVersion(string name)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(CurrentVersionKey);
        return key?.GetValue(name)?.ToString();
    }

    /// <summary>The edition's name, e.g. "Windows 10 Pro" (Windows 11 still reports itself as 10 here).</summary>
    public static string ProductName => ReadCurrentVersion("ProductName") ?? RuntimeInformation.OSDescription;

    /// <summary>The release, e.g. "2009".</summary>
    public static string ReleaseId => ReadCurrentVersion("ReleaseId") ?? string.Empty;

    /// <summary>The release name, e.g. "23H2".</summary>
    public static string Codename => ReadCurrentVersion("DisplayVersion") ?? string.Empty;

    /// <summary>Build and revision, e.g. "22631.4317".</summary>
    public static string OSBuildText
    {
        get
        {
            string? build = ReadCurrentVersion("CurrentBuildNumber");
            string? ubr = ReadCurrentVersion("UBR");
            return build == null ? Environment.OSVersion.Version.ToString() : ubr == null ? build : build + "." + ubr;
        }
    }

    /// <summary>E.g. "64-bit operating system, x64-based processor".</summary>
    public static string SystemTypeText =>
        $"{(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit operating system, {RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()}-based processor";

    /// <summary>True on a Windows Server installation (InstallationType "Server" or "Server Core").</summary>
    public static bool IsWindowsServer =>
        ReadCurrentVersion("InstallationType")?.StartsWith("Server", StringComparison.OrdinalIgnoreCase) == true;
}
