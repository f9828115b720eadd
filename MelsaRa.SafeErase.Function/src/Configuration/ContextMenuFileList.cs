using MelsaRa.Shared.Lib.Base.Logging;
using System.IO.Enumeration;
using System.Security.Cryptography;
using System.Text;

namespace MelsaRa.SafeErase.Function.Configuration;

/// <summary>
/// The paths a context menu erase was started with, in a file.
/// </summary>
public static class ContextMenuFileList
{
    /// <summary>
    /// The path of the list file written by the shell extension.
    /// </summary>
    public const string ListPrefix = "/FILELIST:";

    /// <summary>
    /// SHA256 of the list file. A list is only read with a matching digest.
    /// </summary>
    public const string HashPrefix = "/FILELISTSHA256:";

    /// <summary>
    /// 64 MiB, that is 67,108,864 bytes, because the whole file is held in memory for hashing.
    /// </summary>
    internal const long MaxSize = 64 * 1024 * 1024;

    private const string NamePattern = "VelmeLio-*.lst";

    /// <summary>
    /// When set, <see cref="DeleteUsedList"/> leaves the list file in place.
    /// </summary>
    public static bool KeepOnExit { get; set; }

    public static bool IsListArgument(string arg) => arg.StartsWith(ListPrefix, StringComparison.OrdinalIgnoreCase);

    public static bool IsHashArgument(string arg) => arg.StartsWith(HashPrefix, StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<string> Read(string listPath, string? sha256Hex) => Read(listPath, sha256Hex, Path.GetTempPath());

    internal static IReadOnlyList<string> Read(string listPath, string? sha256Hex, string tempFolder)
    {
        if (!IsListLocation(listPath, tempFolder))
        {
            Internals.Log?.Warning("Context menu list refused, not a list of the shell extension: " + listPath);
            return [];
        }

        // A SHA-256 digest is 64 hex characters, and anything else is refused before the file is
        // opened. The comparison ignores case because Convert.ToHexString gives upper case.
        if (sha256Hex is not { Length: 64 })
        {
            Internals.Log?.Warning("Context menu list refused, no hash: " + listPath);
            return [];
        }

        try
        {
            // A link is refused before opening, so the name checked in the temp folder is the file
            // actually read.
            if (File.GetAttributes(listPath).HasFlag(FileAttributes.ReparsePoint))
            {
                Internals.Log?.Warning("Context menu list refused, it is a link: " + listPath);
                return [];
            }

            // No write sharing: while the stream is open the file cannot be written, and an open
            // writer makes this open fail. So the bytes hashed are the bytes parsed.
            using var stream = new FileStream(listPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);

            if (stream.Length > MaxSize)
            {
                Internals.Log?.Warning($"Context menu list refused, {stream.Length} bytes: {listPath}");
                return [];
            }

            // The whole file is read once. The same bytes are hashed and then decoded as UTF-16
            // little-endian, one path per line, with '\r' trimmed and empty lines dropped.
            byte[] bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), sha256Hex, StringComparison.OrdinalIgnoreCase))
            {
                Internals.Log?.Warning("Context menu list refused, it was changed after the shell extension wrote it: " + listPath);
                return [];
            }

            //One path per line
            return Encoding.Unicode.GetString(bytes)
                            .Split('\n')
                            .Select(line => line.TrimEnd('\r'))
                            .Where(line => line.Length > 0)
                            .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught. They give an empty list like every other
            // refusal.
            Internals.Log?.Warning("Context menu list could not be read: " + listPath + ": " + e.Message);
            return [];
        }
    }

    /// <summary>
    /// Only what the shell extension could have created: a file with the list name
    /// pattern directly in the temp folder, compared as fully qualified paths.
    /// </summary>
    internal static bool IsListLocation(string listPath, string tempFolder)
    {
        try
        {
            // GetFullPath resolves ".." first, so Temp\x\..\ with a matching name is accepted and
            // a file in a subfolder is not. The name is matched without regard to case.
            return Path.IsPathFullyQualified(listPath) &&
                   string.Equals(Path.GetDirectoryName(Path.GetFullPath(listPath))?.TrimEnd('\\'),
                                 Path.GetFullPath(tempFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) &&
                   FileSystemName.MatchesSimpleExpression(NamePattern, Path.GetFileName(listPath));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes the list file named on the command line once it has been used.
    /// </summary>
    public static void DeleteUsedList(IReadOnlyList<string> commandLineArgs)
    {
        if (KeepOnExit)
        {
            return;
        }

        // Index 0 is skipped and the last list argument is used, as in ParseArguments.
        string listArg = commandLineArgs.Skip(1).LastOrDefault(IsListArgument);
        string path = listArg?.Substring(ListPrefix.Length).Trim('"');
        // The same location check as Read, so only a matching file directly in the temp folder is
        // ever deleted.
        if (path == null || !IsListLocation(path, Path.GetTempPath()))
        {
            return;
        }

        try
        {
            // A file that is already gone is not an error for File.Delete.
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Internals.Log?.Info("Context menu list could not be deleted: " + path + ": " + e.Message);
        }
    }
}
