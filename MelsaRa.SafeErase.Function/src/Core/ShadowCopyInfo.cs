namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// One volume snapshot (Win32_ShadowCopy). The creation time is null when the provider reports no
/// usable timestamp.
/// </summary>
public readonly record struct ShadowCopyInfo(string Id, DateTime? CreatedUtc);

/// <summary>
/// How many snapshots one volume holds, and the oldest one's creation time.
/// </summary>
public sealed record ShadowCopySummary(int Count, DateTime? OldestUtc)
{
  /// <summary>
  /// Min over nullable times skips nulls, so an empty list or one with no timestamps gives
  /// OldestUtc null.
  /// </summary>
  public static ShadowCopySummary Of(IReadOnlyCollection<ShadowCopyInfo> shadowCopies)
    => new(shadowCopies.Count, shadowCopies.Min(shadowCopy => shadowCopy.CreatedUtc));
}
