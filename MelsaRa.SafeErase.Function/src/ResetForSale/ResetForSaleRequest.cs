using Newtonsoft.Json;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// Where the reset's log is written: an external drive's volume, or a network share with the
/// account that may write to it. The dialog sends the same request to the check and to prepare.
/// </summary>
public class ResetForSaleRequest
{
    public string? VolumePath { get; set; }
    public string? SharePath { get; set; }
    public string? ShareUser { get; set; }
    public string? SharePassword { get; set; }

    [JsonIgnore]
    public bool IsShare => !string.IsNullOrWhiteSpace(SharePath);

    /// <summary>The folder the log goes to: the share when one is given, otherwise the volume.</summary>
    [JsonIgnore]
    public string? Target => IsShare ? SharePath : VolumePath;
}

/// <summary>
/// The conditions under which this computer may be reset for sale.
/// </summary>
public enum ResetPreconditionId
{
    FeatureEnabled,
    PolicyAllows,
    InstalledWindows,
    ModuleInstalled,
    RecoveryEnvironmentEnabled,
    RemoteWipeAvailable,
    OnAcPower,
    EnoughFreeSpace,
    TargetReachable,
    /// <summary>Only listed for a share; without a password the share is reached with the service's account.</summary>
    SharePasswordProvided,
}

public class ResetPrecondition
{
    public ResetPreconditionId Id { get; set; }
    public bool Met { get; set; }
}

/// <summary>
/// What the check found: each precondition with its state, the facts the dialog warns about, and
/// after a successful prepare the id of the prepared reset.
/// </summary>
public class ResetForSaleCheck
{
    public List<ResetPrecondition> Preconditions { get; set; } = new();

    /// <summary>Size of the volume Windows is installed on; 0 when unknown.</summary>
    public long WindowsVolumeSizeBytes { get; set; }

    /// <summary>Whether Windows' disk is an SSD; null when it could not be read.</summary>
    public bool? IsSsd { get; set; }

    /// <summary>Whether BitLocker protects Windows' volume; null when it could not be read.</summary>
    public bool? BitLockerOn { get; set; }

    /// <summary>Whether the manufacturer added its own steps to the Windows reset (push-button reset configuration).</summary>
    public bool ManufacturerScript { get; set; }

    /// <summary>The prepared reset; null unless prepare accepted the request.</summary>
    public string? JobId { get; set; }

    [JsonIgnore]
    public bool AllMet => Preconditions.All(p => p.Met);

    [JsonIgnore]
    public IEnumerable<ResetPreconditionId> Unmet => Preconditions.Where(p => !p.Met).Select(p => p.Id);

    /// <summary>
    /// Whether the reset may be prepared: every precondition but the share password, which the
    /// dialog does not ask for either.
    /// </summary>
    [JsonIgnore]
    public bool CanPrepare => Unmet.All(id => id == ResetPreconditionId.SharePasswordProvided);
}
