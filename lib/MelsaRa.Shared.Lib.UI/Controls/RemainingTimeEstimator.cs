namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>
/// Estimates the time left of a run from its elapsed time and percentage, smoothed so the shown
/// value does not jump with every progress step. No estimate until the run has made progress
/// for a few seconds.
/// </summary>
public class RemainingTimeEstimator
{
    private static readonly TimeSpan MinimumElapsed = TimeSpan.FromSeconds(5);
    private const double Smoothing = 0.2;

    private double? _seconds;

    /// <summary>The remaining time at <paramref name="percent"/> (0-100) after <paramref name="elapsed"/>; null while unknown.</summary>
    public TimeSpan? Update(TimeSpan elapsed, int percent)
    {
        if (percent >= 100)
            return TimeSpan.Zero;
        if (percent <= 0 || elapsed < MinimumElapsed)
            return null;
        double raw = elapsed.TotalSeconds * (100 - percent) / percent;
        _seconds = _seconds is { } last ? last + Smoothing * (raw - last) : raw;
        return TimeSpan.FromSeconds(Math.Round(_seconds.Value));
    }
}
