using System.Management;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// Snapshots of a volume, for the "delete the volume's shadow copies" cleanup option, over
/// Win32_ShadowCopy.
///
/// ONLY copies belonging to the target volume are listed and deleted, never "all of them".
/// </summary>
public sealed class VolumeShadowCopies : IVolumeShadowCopies
{
  public static VolumeShadowCopies Instance { get; } = new();

  private const string Namespace = @"\\.\root\cimv2";

  private VolumeShadowCopies() { }

  /// <summary>
  /// Oldest first; copies with no usable timestamp sort last. Throws ArgumentException when the
  /// path resolves to no volume.
  /// </summary>
  public IReadOnlyList<ShadowCopyInfo> List(string volumePath)
  {
    var shadowCopies = new List<ShadowCopyInfo>();
    using (var searcher = Search(volumePath))
    using (var results = searcher.Get())
    {
      foreach (ManagementBaseObject result in results)
      {
        // Each result is disposed once its ID and date are read.
        using (result)
        {
          shadowCopies.Add(new ShadowCopyInfo(
            result["ID"] as string ?? string.Empty,
            CreatedUtc(result["InstallDate"])));
        }
      }
      return shadowCopies
        .OrderBy(shadowCopy => shadowCopy.CreatedUtc ?? DateTime.MaxValue)
        .ToList();
    }
  }

  /// <summary>
  /// Runs the full query and builds the list just to count it.
  /// </summary>
  public int Count(string volumePath) => List(volumePath).Count;

  /// <summary>
  /// Deletes the volume's shadow copies and returns how many were deleted. A copy that cannot be
  /// removed is logged and skipped rather than failing the run.
  /// </summary>
  public int Delete(string volumePath)
  {
    int deleted = 0;
    using (var searcher = Search(volumePath))
    using (var results = searcher.Get())
    {
      foreach (ManagementBaseObject result in results)
      {
        using (result)
        {
          try
          {
            ((ManagementObject)result).Delete();
            deleted++;
          }
          catch (Exception ex) when (
            ex is ManagementException
            or System.Runtime.InteropServices.COMException
            or UnauthorizedAccessException)
          {
            // The ID is read while the result is still inside its using block.
            Internals.Log?.Warning(ex, "Volume {0}: shadow copy {1} not deleted",
              volumePath, result["ID"]);
          }
        }
      }
    }
    return deleted;
  }

  /// <summary>
  /// Win32_ShadowCopy.VolumeName is the volume device path ending in a backslash — the form
  /// VolumeReTrim.GetVolumeName returns.
  /// </summary>
  private static ManagementObjectSearcher Search(string volumePath)
  {
    // An unresolved path throws here, so List, Count and Delete throw instead of returning zero.
    string volumeName = VolumeReTrim.GetVolumeName(volumePath)
      ?? throw new ArgumentException($"no volume found for {volumePath}", nameof(volumePath));

    var scope = new ManagementScope(Namespace);
    scope.Connect();
    return new ManagementObjectSearcher(scope, new ObjectQuery(Query(volumeName)));
  }

  /// <summary>
  /// Same escaping as VolumeReTrim.Query. This exact match is what limits the results to the one
  /// volume.
  /// </summary>
  internal static string Query(string volumeName)
    => "SELECT * FROM Win32_ShadowCopy WHERE VolumeName = '" + volumeName.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

  /// <remarks>
  /// InstallDate is a CIM datetime string; a missing or out-of-range value yields null rather than
  /// an exception.
  /// </remarks>
  internal static DateTime? CreatedUtc(object installDate)
  {
    if (installDate is not string text || text.Length == 0)
      return null;
    try
    {
      // The converter returns local time, which is turned into UTC here.
      return ManagementDateTimeConverter.ToDateTime(text).ToUniversalTime();
    }
    catch (ArgumentOutOfRangeException)
    {
      return null;
    }
  }
}
