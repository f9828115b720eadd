namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// The free space that a free-space wipe leaves to Windows on its own volume, so that Windows keeps running while
/// the volume is filled (the report names it with Strings.FreeSpace_SystemReserve).
/// </summary>
public static class FreeSpaceReserve
{
  /// <summary>64 MB on the volume Windows runs from.</summary>
  public const long SystemVolumeBytes = 64L * 1024 * 1024;

  /// <summary>The bytes kept free on the volume with the given letter ("C" or "C:"); 0 on other volumes.</summary>
  public static long BytesFor(string volumeLetter)
  {
    string? systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
    if (string.IsNullOrEmpty(volumeLetter) || string.IsNullOrEmpty(systemDrive))
    {
      return 0;
    }

    return char.ToUpperInvariant(volumeLetter[0]) == char.ToUpperInvariant(systemDrive[0]) ? SystemVolumeBytes : 0;
  }
}
