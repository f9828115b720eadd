using MelsaRa.SafeErase.Function.Configuration.Settings;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// Turns a <see cref="FortressModeProbe"/> into the stored <see cref="FortressModeState"/>.
/// </summary>
public static class FortressModeDetection
{
    /// <summary>
    /// Stores what the probe found.
    /// </summary>
    /// <returns><c>true</c> if the state changed and should be saved.</returns>
    public static bool Apply(FortressModeState state, FortressModeProbe probe)
    {
        // Set up means all three: a registration, its boot entry and the payload.
        var configured = probe.Registered && probe.BootEntryExists && probe.PayloadExists;
        var status = !configured ? FortressModeStatus.NotConfigured
            : probe.NeedsRebuild ? FortressModeStatus.UpdateRecommended
            : FortressModeStatus.Ready;
        var reason = status != FortressModeStatus.UpdateRecommended ? FortressModeUpdateReason.None
            : probe.RecordedVersionKnown ? FortressModeUpdateReason.Outdated
            : FortressModeUpdateReason.VersionUnknown;
        var version = configured && probe.RecordedVersionKnown ? probe.RecordedVersion : null;
        var installPath = configured ? probe.PayloadDirectory : null;

        if (state.Status == status && state.UpdateReason == reason && state.Version == version
            && state.InstallPath == installPath && state.WindowsReEnabled == probe.WindowsReEnabled)
        {
            return false;
        }

        state.Status = status;
        state.UpdateReason = reason;
        state.Version = version;
        state.InstallPath = installPath;
        state.WindowsReEnabled = probe.WindowsReEnabled;
        return true;
    }

    /// <summary>
    /// Forgets the detected state, so the next detection starts afresh. The registration itself
    /// is kept: it still names a boot entry that a failed removal may have left behind.
    /// </summary>
    public static void Forget(GlobalSettings settings) => settings.FortressMode = new FortressModeState();
}
