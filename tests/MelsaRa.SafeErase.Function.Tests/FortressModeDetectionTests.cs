using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Configuration.Settings;

namespace MelsaRa.SafeErase.Function.Tests;

/// <summary>
/// The main program's Fortress Mode card shows the state that detection stores: the probe the
/// program takes (011 FortressModeService.Probe) goes through FortressModeDetection.Apply.
/// </summary>
public class FortressModeDetectionTests
{
    private const string Running = "MelsaRa.SafeErase.WinApp, Version=3.2.1.0, Culture=neutral, PublicKeyToken=null";

    private static FortressModeProbe Probe(string? recorded, bool registered = true, bool bootEntry = true, bool payload = true) => new(
        PayloadExists: payload,
        BootEntryExists: bootEntry,
        Registered: registered,
        NeedsRebuild: IntegrationVersion.IsRebuildRecommended(recorded, Running),
        RecordedVersionKnown: IntegrationVersion.TryGetVersion(recorded, out _),
        RecordedVersion: IntegrationVersion.GetVersionText(recorded),
        PayloadDirectory: @"C:\QUALERIO",
        WindowsReEnabled: true);

    [Fact]
    public void ProbeOfTheCurrentIntegrationIsStoredAsReady()
    {
        var state = new FortressModeState();

        Assert.True(FortressModeDetection.Apply(state, Probe(Running)));
        Assert.Equal(FortressModeStatus.Ready, state.Status);
        Assert.Equal(FortressModeStatus.Activated, state.Status);
        Assert.Equal(("3.2.1.0", @"C:\QUALERIO", true), (state.Version, state.InstallPath, state.WindowsReEnabled));
        // The same result again changes nothing, so the settings are not rewritten.
        Assert.False(FortressModeDetection.Apply(state, Probe(Running)));
    }

    [Theory]
    [InlineData("3.1.0.0", true, true, FortressModeStatus.UpdateRecommended, FortressModeUpdateReason.Outdated)]
    [InlineData(null, true, true, FortressModeStatus.UpdateRecommended, FortressModeUpdateReason.VersionUnknown)]
    [InlineData(Running, true, false, FortressModeStatus.NotConfigured, FortressModeUpdateReason.None)]
    [InlineData(Running, false, true, FortressModeStatus.NotConfigured, FortressModeUpdateReason.None)]
    public void ProbeDecidesStatusAndReason(string? recorded, bool registered, bool bootEntry, FortressModeStatus status, FortressModeUpdateReason reason)
    {
        var state = new FortressModeState { Status = FortressModeStatus.Ready, Version = "3.2.1.0", InstallPath = @"C:\QUALERIO" };

        FortressModeDetection.Apply(state, Probe(recorded, registered, bootEntry));

        Assert.Equal((status, reason), (state.Status, state.UpdateReason));
        if (status == FortressModeStatus.NotConfigured)
            Assert.Equal((null, null), (state.Version, state.InstallPath));
    }

    [Fact]
    public void RecordedVersionIsReadFromAssemblyNameOrPlainText()
    {
        Assert.False(IntegrationVersion.IsRebuildRecommended("3.2.1.0", Running));
        Assert.True(IntegrationVersion.IsRebuildRecommended("MelsaRa.SafeErase.WinApp, Version=3.2.0.0, Culture=neutral", Running));
        Assert.True(IntegrationVersion.IsRebuildRecommended("", Running));
        Assert.Null(IntegrationVersion.GetVersionText("not a version"));
    }
}
