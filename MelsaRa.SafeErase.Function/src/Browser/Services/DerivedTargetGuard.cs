using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.SafeErase.Function.Browser.Services;

/// <summary>
/// Decides whether a path that was not passed to SafeErase directly may nonetheless be erased.
/// Paths derived from generated data must not be, or lie below, one of the user's data or system roots.
/// </summary>
public static class DerivedTargetGuard
{
    /// <summary>
    /// True when <paramref name="path"/> is a plausible erase target: it must be usable and must not
    /// be the same as, or lie below, one of the protected folders (Windows, Program Files, ProgramData,
    /// the profile root and its parent, Desktop, Documents, Pictures, Music, Videos, Downloads).
    /// The comparison uses <see cref="LinkTargetPolicy.IsSameOrBelow(string,string)"/>.
    /// </summary>
    public static bool IsPlausible(string path) => IsPlausible(path, ProtectedFolders());

    /// <summary>
    /// Null or empty entries, such as a special folder that does not exist on this machine, are
    /// skipped and protect nothing.
    /// </summary>
    internal static bool IsPlausible(string path, IEnumerable<string> protectedFolders)
    {
        if (!CommandLinePaths.IsUsable(path)) return false;
        // Normalising resolves ".." segments, so C:\Temp\..\Windows is compared as C:\Windows.
        var full = Path.GetFullPath(path);
        return !protectedFolders.Any(folder =>
            !string.IsNullOrEmpty(folder) && LinkTargetPolicy.IsSameOrBelow(folder, full));
    }

    /// <summary>
    /// Removes every implausible path from <paramref name="paths"/> in place and logs each
    /// rejection. Registry paths (starting with <c>HKEY_</c>) are kept. <paramref name="source"/>
    /// names the format for the log.
    /// </summary>
    public static void RemoveImplausible(List<string> paths, string source)
    {
        paths.RemoveAll(path =>
        {
            // Registry keys are not file paths, so they skip the folder check. The prefix test
            // ignores case. Entries must not be null.
            if (path.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase) || IsPlausible(path))
                return false;
            // Without a logger the path is still removed, only silently.
            Log?.Warning($"{source}: not erased, not a plausible target: '{path}'");
            return true;
        });
    }

    /// <summary>The user's data roots: never plausible targets in their own right.</summary>
    private static IEnumerable<string> ProtectedFolders()
    {
        // GetFolderPath returns an empty string for a folder that does not exist; IsPlausible
        // skips those.
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        yield return profile;
        if (!string.IsNullOrEmpty(profile))
        {
            // The parent of the profile folder (e.g. C:\Users).
            var users = Path.GetDirectoryName(profile);
            // A profile at a drive root has no parent and adds nothing here.
            if (users != null) yield return users;
        }
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        // SpecialFolder has no Downloads value, so the folder is built under the profile.
        if (!string.IsNullOrEmpty(profile)) yield return Path.Combine(profile, "Downloads");
    }
}
