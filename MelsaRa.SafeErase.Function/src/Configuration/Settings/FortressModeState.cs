namespace MelsaRa.SafeErase.Function.Configuration.Settings;

/// <summary>
/// Where the Fortress Mode integration of this computer stands.
/// </summary>
public enum FortressModeStatus
{
    /// <summary>
    /// Not detected yet.
    /// </summary>
    Unknown,
    NotConfigured,
    /// <summary>
    /// Set up for the running version and ready to restart into.
    /// </summary>
    Ready,
    /// <summary>
    /// Set up, but built by another or an unknown version.
    /// </summary>
    UpdateRecommended,
    /// <summary>
    /// The status a restart into Fortress Mode needs: the same as <see cref="Ready"/>.
    /// </summary>
    Activated = Ready,
}

/// <summary>
/// Why a rebuild is recommended.
/// </summary>
public enum FortressModeUpdateReason
{
    None,
    /// <summary>
    /// Built by an older or newer version of the product.
    /// </summary>
    Outdated,
    /// <summary>
    /// The version it was built with was not recorded.
    /// </summary>
    VersionUnknown,
}

/// <summary>
/// The last detected Fortress Mode state, kept in the global settings so that the program never
/// has to wait for detection to show it.
/// </summary>
public class FortressModeState
{
    public FortressModeStatus Status { get; set; }

    public FortressModeUpdateReason UpdateReason { get; set; }

    /// <summary>
    /// Version of the product it was built with, when known.
    /// </summary>
    public string? Version { get; set; }

    /// <summary>
    /// Folder of the payload, while it is set up.
    /// </summary>
    public string? InstallPath { get; set; }

    /// <summary>
    /// When the user last set it up, rebuilt or removed it.
    /// </summary>
    public DateTime? LastUpdatedUtc { get; set; }

    public bool WindowsReEnabled { get; set; }
}
