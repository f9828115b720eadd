using System.Runtime.InteropServices;
using System.Text;

namespace MelsaRa.SafeErase.Function.Utilities.FileSystem;

/// <summary>
/// Resolves where a path really lives: the volume that holds it.
/// </summary>
public static class FileSystemLinks
{
  /// <summary>
  /// The volume GUID path (\\?\Volume{…}\) of the volume holding the path, or null when it can't
  /// be resolved (or off Windows).
  /// </summary>
  public static string GetVolumeName(string path)
  {
    if (string.IsNullOrWhiteSpace(path) || !OperatingSystem.IsWindows())
      return null;

    var mountPoint = new StringBuilder(MaxPath);
    if (!GetVolumePathName(path, mountPoint, mountPoint.Capacity))
      return null;

    var volumeName = new StringBuilder(MaxPath);
    return GetVolumeNameForVolumeMountPoint(mountPoint.ToString(), volumeName, volumeName.Capacity)
      ? volumeName.ToString()
      : null;
  }

  private const int MaxPath = 1024;

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetVolumePathNameW")]
  private static extern bool GetVolumePathName(string lpszFileName, StringBuilder lpszVolumePathName, int cchBufferLength);

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetVolumeNameForVolumeMountPointW")]
  private static extern bool GetVolumeNameForVolumeMountPoint(string lpszVolumeMountPoint, StringBuilder lpszVolumeName, int cchBufferLength);
}
