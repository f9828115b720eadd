using System.Management;
using System.Runtime.Versioning;
using MelsaRa.SafeErase.Function.Agent;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.WinRE;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// Reads the preconditions of Reset for sale from this computer and starts the reset: Windows'
/// own reset through the MDM RemoteWipe node (WMI bridge), which removes all data, fully cleans
/// the drive and reinstalls Windows. A fact that cannot be read counts as not met.
/// </summary>
internal static class ResetForSaleMachine
{
    /// <summary>The disk space 64-bit Windows requires.</summary>
    internal const long RequiredFreeBytes = 20L * 1024 * 1024 * 1024;

    private const string MdmNamespace = @"root\cimv2\mdm\dmmap";
    private const string WipeMethod = "doWipeProtectedMethod";

    /// <summary>The root of the volume Windows runs from; null where there is no Windows.</summary>
    private static string? WindowsRoot => Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) is { Length: > 0 } root ? root : null;

    public static ResetForSaleCheck Check(ResetForSaleRequest request)
    {
        var check = new ResetForSaleCheck();
        void Add(ResetPreconditionId id, Func<bool> met) => check.Preconditions.Add(new ResetPrecondition { Id = id, Met = Read(id.ToString(), met, false) });

        string? root = WindowsRoot;
        var windowsDrive = root == null ? null : new System.IO.DriveInfo(root);

        Add(ResetPreconditionId.FeatureEnabled, () => ResetForSaleSwitch.IsEnabled);
        Add(ResetPreconditionId.PolicyAllows, () => OperatingSystem.IsWindows() && SharedConfig.GlobalSettings.Policy_AllowResetForSale);
        Add(ResetPreconditionId.InstalledWindows, () => OperatingSystem.IsWindows() && !RecoveryEnvironment.AmIPE);
        Add(ResetPreconditionId.ModuleInstalled, AgentStatusChecker.IsServiceEnabled);
        Add(ResetPreconditionId.RecoveryEnvironmentEnabled, IsRecoveryEnvironmentEnabled);
        Add(ResetPreconditionId.RemoteWipeAvailable, () => OperatingSystem.IsWindows() && RemoteWipeNode() is { } node && Dispose(node));
        Add(ResetPreconditionId.OnAcPower, () => OperatingSystem.IsWindows() && IsOnAcPower());
        Add(ResetPreconditionId.EnoughFreeSpace, () => windowsDrive != null && windowsDrive.AvailableFreeSpace >= RequiredFreeBytes);
        // A share is reached with the request's account, as the agent's own account has no access to it.
        Add(ResetPreconditionId.TargetReachable, () => request.IsShare
            ? Dispose(ConnectShare(request).Session)
            : !string.IsNullOrWhiteSpace(request.Target) && Directory.Exists(request.Target));
        if (request.IsShare)
            Add(ResetPreconditionId.SharePasswordProvided, () => !string.IsNullOrEmpty(request.SharePassword));

        check.WindowsVolumeSizeBytes = Read<long>("volume size", () => windowsDrive?.TotalSize ?? 0, 0);
        if (OperatingSystem.IsWindows() && root != null)
        {
            check.IsSsd = Read<bool?>("SSD", () => DiskManagement.IsSolidStateDrive((int)WindowsDiskNumber(root[0])), null);
            check.BitLockerOn = Read<bool?>("BitLocker", () => IsBitLockerOn(root[0]), null);
            check.ManufacturerScript = Read("manufacturer script", () => File.Exists(Path.Combine(root, "Recovery", "OEM", "ResetConfig.xml")), false);
        }
        return check;
    }

    /// <summary>
    /// Writes the reset's log to the request's target, then hands the reset to Windows.
    /// </summary>
    /// <returns>null when Windows took the reset; otherwise why not.</returns>
    public static string? Start(ResetForSaleRequest request, ResetForSaleCheck check)
    {
        if (!OperatingSystem.IsWindows())
            return "Reset for sale needs Windows";

        try
        {
            using var share = request.IsShare ? ConnectShare(request).Session : null;
            if (request.IsShare && share == null)
                return "The share could not be reached";
            WriteLog(request.Target!, check);
            using var node = RemoteWipeNode();
            if (node == null)
                return "This Windows cannot reset itself";

            using var parameters = node.GetMethodParameters(WipeMethod);
            parameters["param"] = string.Empty;
            node.InvokeMethod(WipeMethod, parameters, null);
            Internals.Log?.Info("Reset for sale handed to Windows");
            return null;
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "Reset for sale could not be started");
            return ex.Message;
        }
    }

    private static void WriteLog(string target, ResetForSaleCheck check)
    {
        var lines = new List<string>
        {
            $"{SharedGlobals.ApplicationName}: Reset for sale",
            $"Computer: {Environment.MachineName}",
            $"Started (UTC): {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}",
            $"Windows volume: {check.WindowsVolumeSizeBytes} bytes, SSD: {check.IsSsd?.ToString() ?? "unknown"}, BitLocker: {check.BitLockerOn?.ToString() ?? "unknown"}",
            "Reset: Windows reset, all data removed, drive cleaned (MDM RemoteWipe " + WipeMethod + ")",
        };
        lines.AddRange(check.Preconditions.Select(p => $"{p.Id}: {(p.Met ? "met" : "not met")}"));
        File.WriteAllLines(Path.Combine(target, $"ResetForSale_{Environment.MachineName}_{DateTime.Now:yyyyMMdd_HHmmss}.log"), lines);
    }

    private static T Read<T>(string what, Func<T> read, T unavailable)
    {
        try
        {
            return read();
        }
        catch (Exception ex)
        {
            Internals.Log?.Warning($"Reset for sale: {what} could not be read", ex);
            return unavailable;
        }
    }

    /// <summary>Disposes the object; false when there is none.</summary>
    private static bool Dispose(IDisposable? node)
    {
        node?.Dispose();
        return node != null;
    }

    /// <summary>Connects the request's share with its user and password.</summary>
    private static NetworkLogConnectResult ConnectShare(ResetForSaleRequest request)
    {
        using var password = new System.Security.SecureString();
        foreach (char c in request.SharePassword ?? string.Empty)
            password.AppendChar(c);
        return NetworkLogSession.Connect(request.SharePath!, request.ShareUser ?? string.Empty, password, NetworkShareConnector.Instance);
    }

    /// <summary>Whether Windows RE is enabled, as reagentc reports it.</summary>
    private static bool IsRecoveryEnvironmentEnabled()
    {
        ulong offset = 0;
        var guid = Guid.Empty;
        uint index = 0;
        string? path = null;
        return OperatingSystem.IsWindows() && WinRE.GetReParameter(ref offset, ref guid, ref index, ref path);
    }

    /// <summary>The RemoteWipe node of the MDM WMI bridge; only a SYSTEM process sees it.</summary>
    [SupportedOSPlatform("windows")]
    private static ManagementObject? RemoteWipeNode()
    {
        using var searcher = new ManagementObjectSearcher(MdmNamespace, "SELECT * FROM MDM_RemoteWipe WHERE ParentID='./Vendor/MSFT' AND InstanceID='RemoteWipe'");
        return searcher.Get().Cast<ManagementObject>().FirstOrDefault();
    }

    /// <summary>On mains power: no battery at all, or a battery that reports AC (2) or charging (6 to 9).</summary>
    [SupportedOSPlatform("windows")]
    private static bool IsOnAcPower()
    {
        using var searcher = new ManagementObjectSearcher("SELECT BatteryStatus FROM Win32_Battery");
        var statuses = searcher.Get().Cast<ManagementObject>().Select(b => Convert.ToInt32(b["BatteryStatus"] ?? 0)).ToList();
        return statuses.Count == 0 || statuses.Any(s => s == 2 || s is >= 6 and <= 9);
    }

    [SupportedOSPlatform("windows")]
    private static uint WindowsDiskNumber(char driveLetter)
        => Shared.Lib.WMI.Partition.GetInstances().First(p => char.ToUpperInvariant(p.DriveLetter) == char.ToUpperInvariant(driveLetter)).DiskNumber;

    /// <summary>ProtectionStatus 1: the volume is encrypted and its protectors are on.</summary>
    [SupportedOSPlatform("windows")]
    private static bool IsBitLockerOn(char driveLetter)
    {
        using var searcher = new ManagementObjectSearcher(@"root\cimv2\Security\MicrosoftVolumeEncryption",
            $"SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter='{driveLetter}:'");
        return searcher.Get().Cast<ManagementObject>().Any(v => Convert.ToInt32(v["ProtectionStatus"] ?? 0) == 1);
    }
}
