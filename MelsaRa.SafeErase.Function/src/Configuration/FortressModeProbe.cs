namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// One detection of the Fortress Mode integration on this computer.
/// </summary>
/// <param name="PayloadExists">The payload image is in its folder.</param>
/// <param name="BootEntryExists">The registered boot entry is in the boot configuration.</param>
/// <param name="Registered">This computer holds a registration.</param>
/// <param name="NeedsRebuild">It was built by another version, or without payload hashes.</param>
/// <param name="RecordedVersionKnown">The version it was built with is known.</param>
/// <param name="RecordedVersion">That version as text, when known.</param>
/// <param name="PayloadDirectory">The payload folder.</param>
/// <param name="WindowsReEnabled">Windows RE is enabled.</param>
public sealed record FortressModeProbe(
    bool PayloadExists,
    bool BootEntryExists,
    bool Registered,
    bool NeedsRebuild,
    bool RecordedVersionKnown,
    string? RecordedVersion,
    string PayloadDirectory,
    bool WindowsReEnabled);
