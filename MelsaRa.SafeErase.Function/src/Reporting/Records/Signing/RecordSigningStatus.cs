// The signing state of the erasure records: the key that signs them, where it is kept, and how
// they are timestamped.
namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>Where the key that signs the records is kept.</summary>
public enum RecordSigningKeyStorage
{
    /// <summary>A key made for this process only; nobody can reproduce it later.</summary>
    Ephemeral,
    /// <summary>A key kept per machine in the program's data.</summary>
    MachineKeyStore,
    TpmKeyProtector,
    /// <summary>A certificate of the organization, chosen by thumbprint.</summary>
    EnterpriseCertificate,
    BsiHmac128Builtin
}

/// <summary>Why a key is ephemeral.</summary>
public enum EphemeralKeyReason { None, ServiceUnavailable, RescueEnvironment }

public enum RecordTimestampState
{
    /// <summary>Timestamping was off when the record was completed.</summary>
    NotRequested,
    /// <summary>Waiting for the timestamp authority, until StampPendingErasureRecords.</summary>
    Pending,
    /// <summary>The authority answered no.</summary>
    Unavailable,
    /// <summary>A token is there but does not check out against the record.</summary>
    Unverified,
    Verified
}

/// <summary>Who signs: the key's fingerprint and where it is kept.</summary>
public class RecordSigningInfo
{
    public RecordSigningKeyStorage Storage { get; set; }
    /// <summary>SHA-256 of the public key (or the certificate's thumbprint), in hex.</summary>
    public string? Fingerprint { get; set; }
    public string? Subject { get; set; }
    public EphemeralKeyReason EphemeralReason { get; set; }

    public EphemeralKeyReason GetEphemeralReason() =>
        Storage == RecordSigningKeyStorage.Ephemeral ? EphemeralReason : EphemeralKeyReason.None;
}

/// <summary>A record's trusted time.</summary>
public class RecordTimestamp
{
    public RecordTimestampState State { get; set; }
    public DateTime? TimeUtc { get; set; }
    /// <summary>Stamped by StampPendingErasureRecords, not when the record was completed.</summary>
    public bool AddedLater { get; set; }
}

/// <summary>The one who took over the signing settings.</summary>
public class RecordSigningOwner
{
    public string? Email { get; set; }
}

/// <summary>The signing state as the settings and the reports show it.</summary>
public class RecordSigningStatus
{
    public RecordSigningInfo? Signer { get; set; }
    public string? Note { get; set; }
    public RecordSigningOwner? Owner { get; set; }
    /// <summary>Thumbprint of the enterprise certificate set, empty when none.</summary>
    public string? CompanyCertificate { get; set; }
    public bool CompanyCertificateByPolicy { get; set; }
    public bool TimestampEnabled { get; set; }
    public string? TimestampUrl { get; set; }
    public bool TimestampByPolicy { get; set; }
}
