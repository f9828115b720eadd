using System.Runtime.InteropServices;

namespace MelsaRa.SafeErase.Function.Utilities.FileSystem;

/// <summary>
/// A reparse point (a junction, volume mount point or symbolic link) and where it leads:
/// <see cref="ToString"/> gives the target.
/// </summary>
public class ReparsePointHelper
{
  public enum TagType
  {
    None,
    MountPoint,
    SymbolicLink,
    Other
  }

  private const uint IoReparseTagMountPoint = 0xA0000003;
  private const uint IoReparseTagSymlink = 0xA000000C;

  private readonly string _target;

  public ReparsePointHelper(string path)
  {
    var info = new DirectoryInfo(path);
    _target = info.ResolveLinkTarget(false)?.FullName ?? path;
    Tag = !info.Attributes.HasFlag(FileAttributes.ReparsePoint) ? TagType.None
        : !OperatingSystem.IsWindows() ? (info.LinkTarget != null ? TagType.SymbolicLink : TagType.Other)
        : ReadTag(info.FullName) switch
        {
          IoReparseTagMountPoint => TagType.MountPoint,
          IoReparseTagSymlink => TagType.SymbolicLink,
          _ => TagType.Other
        };
  }

  public TagType Tag { get; }

  public override string ToString() => _target;

  // FindFirstFile reports a reparse point's tag in dwReserved0.
  private static uint ReadTag(string path)
  {
    var handle = FindFirstFile(Path.TrimEndingDirectorySeparator(path), out var data);
    if (handle == new IntPtr(-1))
      return 0;
    FindClose(handle);
    return data.dwReserved0;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct WIN32_FIND_DATA
  {
    public uint dwFileAttributes;
    public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
    public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
    public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
    public uint nFileSizeHigh;
    public uint nFileSizeLow;
    public uint dwReserved0;
    public uint dwReserved1;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string cFileName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string cAlternateFileName;
  }

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "FindFirstFileW")]
  private static extern IntPtr FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

  [DllImport("kernel32.dll")]
  private static extern bool FindClose(IntPtr hFindFile);
}
