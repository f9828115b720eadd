namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// How long the reset takes: Windows is reinstalled, and on a hard disk the drive is first
/// overwritten once; an SSD is cleared in moments.
/// </summary>
public static class ResetForSaleDuration
{
    /// <summary>One pass over a hard disk at about 100 MB/s.</summary>
    private const double HddBytesPerHour = 100_000_000d * 3600;

    /// <summary>Reinstalling Windows.</summary>
    private const int ReinstallHours = 1;

    public static int EstimateHours(long windowsVolumeSizeBytes, bool isSsd)
        => ReinstallHours + (isSsd ? 0 : (int)Math.Ceiling(Math.Max(0, windowsVolumeSizeBytes) / HddBytesPerHour));
}
