namespace MelsaRa.SafeErase.Function.Agent.Executors;

/// <summary>
/// Represents a deleted file found by UnErase scanning.
/// </summary>
public class UnEraseFileInfo
{
    /// <summary>Full path to the deleted file.</summary>
    public string FullPath { get; set; } = string.Empty;

    /// <summary>File size in bytes.</summary>
    public ulong Size { get; set; }

    /// <summary>Last write time.</summary>
    public ulong WriteTime { get; set; }

    /// <summary>True if this is a directory.</summary>
    public bool IsDirectory { get; set; }

    /// <summary>True if this file/folder has been deleted.</summary>
    public bool IsDeleted { get; set; }

    /// <summary>
    /// Known prefixes of SafeErase internal UnErase engine files (FileSystemRecords, MFT, lock files).
    /// </summary>
    private static readonly string[] QualerioInternalPrefixes =
        [".qualerio_fsrecords_", ".qualerio_mft_", ".qualerio_lock_"];

    /// <summary>
    /// Returns true if any component in <paramref name="fullPath"/> is an QUALERIO internal file.
    /// </summary>
    public static bool IsQualerioInternalFile(string fullPath)
    {
        // An empty or null path is never treated as internal, so such entries are not hidden.
        if (string.IsNullOrEmpty(fullPath)) return false;
        // Both separator styles are split, so a component is matched whether the agent reports
        // backslash or forward-slash paths. For example, in "C:\data\.QUALERIO_MFT_1\x.txt" the third
        // component matches regardless of case.
        var parts = fullPath.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            foreach (var prefix in QualerioInternalPrefixes)
            {
                // A prefix match on any component hides the file and everything beneath a matching
                // folder, not only files whose own name matches.
                if (part.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }
}
