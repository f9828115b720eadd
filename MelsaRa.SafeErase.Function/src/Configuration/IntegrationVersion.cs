using System.Text.RegularExpressions;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The product version an integration (Fortress Mode) was built with, recorded as the product's
/// assembly name ("Name, Version=1.2.3.4, …") or as a plain version.
/// </summary>
public static partial class IntegrationVersion
{
    [GeneratedRegex(@"(?:^|Version=)(\d+(?:\.\d+){1,3})(?:,|$)")]
    private static partial Regex VersionPattern();

    /// <summary>
    /// Reads the version from a recorded text.
    /// </summary>
    public static bool TryGetVersion(string? recorded, out Version version)
    {
        version = new Version();
        if (string.IsNullOrWhiteSpace(recorded))
            return false;

        var match = VersionPattern().Match(recorded.Trim());
        return match.Success && Version.TryParse(match.Groups[1].Value, out version!);
    }

    /// <summary>
    /// The recorded version as text, or null when none can be read.
    /// </summary>
    public static string? GetVersionText(string? recorded) => TryGetVersion(recorded, out var version) ? version.ToString() : null;

    /// <summary>
    /// A rebuild is recommended when the recorded version can't be read or differs from the running one.
    /// </summary>
    public static bool IsRebuildRecommended(string? recorded, string current)
        => !TryGetVersion(recorded, out var built) || !TryGetVersion(current, out var running) || built != running;
}
