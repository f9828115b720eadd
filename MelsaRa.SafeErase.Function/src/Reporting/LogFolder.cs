namespace MelsaRa.SafeErase.Function.Reporting;

/// <summary>What copying logs to a folder came to: files copied, the sources that failed, and where.</summary>
public sealed record LogCopyResult(string Folder, int Copied, IReadOnlyList<string> Failed)
{
    /// <summary>Something was copied, and every source was; a copy of nothing is no success.</summary>
    public bool Success => Copied > 0 && Failed.Count == 0;
}

/// <summary>
/// The folders logs are kept and saved in: one per run, named after the computer and the start
/// time, below a log target (a drive, a share or the RAM disk).
/// </summary>
public static class LogFolder
{
    /// <summary>Creates &lt;root&gt;\&lt;computer&gt;_&lt;yyyy-MM-dd_HH-mm-ss&gt; (with a number if it exists) and returns it.</summary>
    public static string Create(string root, string machineName, DateTime started)
    {
        string name = $"{machineName}_{started:yyyy-MM-dd_HH-mm-ss}";
        string folder = Path.Combine(root, name);
        for (int i = 2; Directory.Exists(folder); i++)
            folder = Path.Combine(root, $"{name}_{i}");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Copies each source file into <paramref name="target"/> and each source folder with its
    /// content below it, overwriting; a source that can't be read or written is listed as failed.
    /// </summary>
    public static LogCopyResult Copy(IEnumerable<string> sources, string target)
    {
        int copied = 0;
        var failed = new List<string>();
        foreach (string source in sources)
        {
            try
            {
                if (Directory.Exists(source))
                {
                    string folder = Path.Combine(target, Path.GetFileName(Path.TrimEndingDirectorySeparator(source)));
                    foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                    {
                        string destination = Path.Combine(folder, Path.GetRelativePath(source, file));
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        File.Copy(file, destination, true);
                        copied++;
                    }
                }
                else
                {
                    Directory.CreateDirectory(target);
                    File.Copy(source, Path.Combine(target, Path.GetFileName(source)), true);
                    copied++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed.Add(source);
            }
        }
        return new LogCopyResult(target, copied, failed);
    }
}
