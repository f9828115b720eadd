using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// What a path given on the command line is allowed to be. <see cref="ProtectedLocations"/>
/// is checked here as well.
/// </summary>
public static class CommandLinePaths
{
    public static bool IsUsable(string path)
    {
        // Path.IsPathFullyQualified refuses relative and drive-relative forms such as "C:temp"
        // before IsRoot calls GetFullPath.
        return !string.IsNullOrWhiteSpace(path)
               && path.IndexOf('"') < 0
               && Path.IsPathFullyQualified(path)
               && !IsDevicePath(path)
               && !IsRoot(path)
               && !ProtectedLocations.IsProtected(path);
    }

    /// <summary>
    /// \\.\PhysicalDrive0 and \\?\PhysicalDrive0 open the underlying device.
    /// \\?\C:\... and \\?\UNC\... are ordinary paths in another
    /// spelling and stay with IsRoot, GetPathRoot knows those.
    /// </summary>
    public static bool IsDevicePath(string path)
    {
        // Forward slashes are folded first, so //./PhysicalDrive0 is caught as well. \\?\C:\x and
        // \\?\UNC\server\share stay ordinary paths, and any other \\?\ form counts as a device.
        string normalized = path.Replace('/', '\\');
        if (normalized.StartsWith(@"\\.\", StringComparison.Ordinal) || normalized.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            return true;
        }

        if (!normalized.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return false;
        }

        string rest = normalized[4..];
        return !(rest.Length >= 3 && char.IsAsciiLetter(rest[0]) && rest[1] == ':' && rest[2] == '\\')
               && !rest.StartsWith(@"UNC\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Path.GetPathRoot handles the extended spellings of a drive root, so both
    /// "D:\" and "\\?\D:\" are refused instead of only the former.
    /// </summary>
    public static bool IsRoot(string path)
    {
        try
        {
            // Example: "C:\" and "\\server\share\" equal their root and are refused, while
            // "C:\Windows" is not a root.
            string full = Path.IsPathFullyQualified(path) ? Path.GetFullPath(path) : path;
            string? root = Path.GetPathRoot(full);
            return !string.IsNullOrEmpty(root)
                   && full.TrimEnd('\\', '/')
                          .Equals(root.TrimEnd('\\', '/'),
                                  StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // GetFullPath knows some names it cannot expand, refusing is the
            // right answer either way.
            return true;
        }
    }
}
