namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// Rules for where a path that was reached indirectly (through a link or derived from data) may
/// lead.
/// </summary>
public static class LinkTargetPolicy
{
  /// <summary>
  /// True when <paramref name="path"/> is <paramref name="folder"/> itself or lies below it. Both
  /// are compared as full paths without trailing separators, ignoring case on Windows.
  /// </summary>
  public static bool IsSameOrBelow(string folder, string path)
  {
    var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
    var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    return full.Equals(root, comparison)
           || full.StartsWith(root + Path.DirectorySeparatorChar, comparison)
           || (root.EndsWith(Path.DirectorySeparatorChar) && full.StartsWith(root, comparison));
  }
}
