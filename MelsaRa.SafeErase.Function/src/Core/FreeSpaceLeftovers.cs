using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// The files a free-space wipe fills a volume with (<see cref="FreeSpaceWiper"/>: ".qualerio_*.tmp"
/// in the volume's root and the ".qualerio_fsrecords_*" folder) are deleted when the wipe ends;
/// a run that was killed leaves them behind and the volume full. They are removed here.
/// </summary>
public static class FreeSpaceLeftovers
{
    private const string Prefix = ".qualerio_";

    /// <summary>Removes the leftovers from the root of every ready local fixed volume.</summary>
    public static void RemoveFromLocalVolumes()
    {
        foreach (var drive in System.IO.DriveInfo.GetDrives())
        {
            try
            {
                if (drive.IsReady && drive.DriveType == System.IO.DriveType.Fixed)
                    RemoveFrom(drive.RootDirectory.FullName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Logging.Internals.Log?.Warning(ex, "Free-space leftovers not removed from {0}", drive.Name);
            }
        }
    }

    public static void RemoveFrom(string volumeRoot)
    {
        foreach (string file in Directory.EnumerateFiles(volumeRoot, Prefix + "*.tmp"))
            File.Delete(file);
        foreach (string folder in Directory.EnumerateDirectories(volumeRoot, Prefix + "fsrecords_*"))
            Directory.Delete(folder, true);
    }
}
