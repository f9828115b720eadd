namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// Locations a user-chosen path must never be: the system's and the programs' folders and
/// anything below them, this program's own folder, and the roots that hold every user's data
/// (ProgramData, the user profile and the folder of all profiles) themselves.
/// </summary>
public static class ProtectedLocations
{
    public static bool IsProtected(string path)
    {
        string full;
        try
        {
            full = Normalize(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return true; // a path that cannot be read cannot be checked
        }

        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] sameOrBelow =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            AppContext.BaseDirectory
        ];
        string[] exactly =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            profile,
            string.IsNullOrEmpty(profile) ? string.Empty : Path.GetDirectoryName(profile) ?? string.Empty
        ];

        // A special folder that does not exist on this machine is empty and protects nothing.
        return sameOrBelow.Where(folder => folder.Length > 0).Select(Normalize)
                          .Any(folder => full.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
                                         full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
               || exactly.Where(folder => folder.Length > 0).Select(Normalize)
                         .Any(folder => full.Equals(folder, StringComparison.OrdinalIgnoreCase));
    }

    private static string Normalize(string folder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
}
