using System.Management;
using System.Runtime.Versioning;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;

namespace MelsaRa.SafeErase.Function.Core;

public static class VolumeReTrim
{
  /// <summary>
  /// Runs a volume optimization, which consists of defrag, retrim, and slab consolidation.
  /// In this case we are only running the retrim operation.
  /// That means that Windows is notified that certain contents has been removed and can be removed from
  /// internal tables. That makes the Windows filing system info more accurate and can help with some vulnerable
  /// file recovery tools.
  /// </summary>
  /// <param name="volumePath">The path of the volume, i.e. "c:\".</param>
  /// <returns>null on success, otherwise an error message</returns>
  public static string Run(string volumePath)
  {
    // A path that resolves to no volume yields a message, not an exception.
    string volumeName = GetVolumeName(volumePath);
    if (volumeName is null)
      return "no volume found for " + volumePath;

    // MSFT_Volume.Path is the volume device path ending in a backslash.
    var scope = new ManagementScope(StorageManagementApi.StorageNamespace);
    // Connect itself may throw; only lookup misses and a non-zero ReturnValue come back as
    // messages.
    scope.Connect();
    using (ManagementObject volume = StorageManagementApi.FindFirst(scope, Query(volumeName)))
    {
      if (volume is null)
        return "MSFT_Volume " + volumeName + " not found";

      // Only the retrim is requested, at normal priority.
      return StorageManagementApi.Invoke(volume, "Optimize", p =>
      {
        p["ReTrim"] = true;
        p["NormalPriority"] = true;
      });
    }
  }

  /// <summary>
  /// Backslashes and single quotes are escaped for the WQL literal, e.g. \\?\Volume{x}\ becomes
  /// \\\\?\\Volume{x}\\.
  /// </summary>
  internal static string Query(string volumeName)
    => "SELECT * FROM MSFT_Volume WHERE Path = '" + volumeName.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

  internal static string GetVolumeName(string volumePath)
  {
    if (string.IsNullOrWhiteSpace(volumePath)) return null;

    // A volume GUID path is kept as it is, with a trailing backslash added when missing, to match
    // MSFT_Volume.Path.
    if (volumePath.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase))
      return volumePath.EndsWith('\\') ? volumePath : volumePath + "\\";

    return FileSystemLinks.GetVolumeName(volumePath);
  }
}
