/*
 * Searches candidate install folders, in the given order, for a named executable and reports the
 * first folder that contains it along with the file's version. The file check, version reader and
 * environment expansion are delegates, which the public constructor binds to the real file system,
 * ReadFileVersion and environment variables. A failure on one candidate is logged and the search
 * moves on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.SafeErase.Function.Browser.Services;

/// <summary>
/// Locates a browser's executable in candidate install folders and reads its file version.
/// </summary>
public sealed class ProgramFileProbe
{
    private readonly Func<string, bool> _fileExists;
    private readonly Func<string, Version?> _fileVersion;
    private readonly Func<string, string> _expand;

    public ProgramFileProbe()
        : this(File.Exists, ReadFileVersion, Environment.ExpandEnvironmentVariables)
    {
    }

    /// <summary>
    /// A null expand falls back to environment variable expansion.
    /// </summary>
    internal ProgramFileProbe(
        Func<string, bool> fileExists, Func<string, Version?> fileVersion, Func<string, string>? expand = null)
    {
        _fileExists = fileExists;
        _fileVersion = fileVersion;
        _expand = expand ?? Environment.ExpandEnvironmentVariables;
    }

    /// <summary>
    /// Finds the first candidate folder containing <paramref name="executableName"/>. Folder
    /// candidates may use environment variables such as <c>%ProgramFiles%</c>; expanded values
    /// must be fully qualified. A candidate that cannot be expanded or qualified is ignored.
    /// </summary>
    public bool TryFind(IEnumerable<string> installFolders, string executableName,
        out string? installFolder, out Version? version)
    {
        installFolder = null;
        version = null;
        if (string.IsNullOrWhiteSpace(executableName)) return false;

        foreach (var folder in installFolders)
        {
            if (string.IsNullOrWhiteSpace(folder)) continue;
            try
            {
                // Trailing backslashes are removed, so "%ProgramFiles%\App\" becomes "C:\Program
                // Files\App" when ProgramFiles expands to "C:\Program Files".
                var folderName = _expand(folder.Trim()).TrimEnd('\\');
                // A leftover percent sign means a variable did not expand.
                if (folderName.Contains('%', StringComparison.Ordinal) ||
                    !Path.IsPathFullyQualified(folderName))
                {
                    continue;
                }

                var executablePath = Path.Combine(folderName, executableName);
                if (!_fileExists(executablePath)) continue;
                installFolder = folderName;
                // The result is still true when the version cannot be read and is null.
                version = _fileVersion(executablePath);
                return true;
            }
            catch (Exception e)
            {
                // An exception skips only this candidate.
                Log?.Error(e, $"Failed to look for {executableName} in {folder}");
            }
        }
        return false;
    }

    internal static Version? ReadFileVersion(string path)
    {
        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            // A zero major part falls back to parsing ProductVersion, so "1.2.3" gives 1.2.3 and
            // unparsable text gives null.
            if (info.FileMajorPart > 0)
                return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            return Version.TryParse(info.ProductVersion?.Trim(), out var version) ? version : null;
        }
        catch (Exception)
        {
            // An unreadable file yields null instead of throwing.
            return null;
        }
    }
}
