using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace MelsaRa.SafeErase.WinApp.UI.Files;

/// <summary>
/// One file or folder on the deletion list: its name, the folder it is in, its size and, for a
/// folder, the number of files below it.
/// </summary>
internal sealed class FileSystemObjectDataGridViewRow
{
    public FileSystemObjectDataGridViewRow(string fullName, FileSystemObjectType type, long size, long fileCount)
    {
        FullName = fullName;
        FileSystemObjectType = type;
        FileSystemObjectSize = size;
        FileCount = fileCount;
    }

    /// <summary>The full path that is handed to the erase task.</summary>
    public string FullName { get; }

    public string FileSystemObjectName => Path.GetFileName(Path.TrimEndingDirectorySeparator(FullName));

    /// <summary>The folder the object is in; null for a drive root.</summary>
    public string? FileSystemObjectPath => Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(FullName)) ?? FullName;

    public FileSystemObjectType FileSystemObjectType { get; }

    /// <summary>Bytes of the file, or of all files below the folder that could be read.</summary>
    public long FileSystemObjectSize { get; }

    /// <summary>1 for a file; the files below a folder; -1 when the folder could not be read.</summary>
    public long FileCount { get; }
}

/// <summary>
/// The deletion list of the Files &amp; Folders page and the quick-erase window. The add methods
/// read the file system on the caller's thread and put the row on the list on the UI thread, so
/// they can be called from a worker; a path already on the list is not added twice.
/// </summary>
internal sealed class FilesCollectionViewModel
{
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

    public ObservableCollection<FileSystemObjectDataGridViewRow> Files { get; } = [];

    public void AddFileToList(string path)
    {
        var info = new FileInfo(path);
        long size = info.Exists ? info.Length : 0;
        Add(new FileSystemObjectDataGridViewRow(info.FullName, FileSystemObjectType.File, size, 1));
    }

    public void AddFolderToList(string path)
    {
        var folder = new DirectoryInfo(path);
        long size = 0, count = 0;
        try
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
            foreach (var file in folder.EnumerateFiles("*", options))
            {
                size += file.Length;
                count++;
            }
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            count = -1;
        }
        Add(new FileSystemObjectDataGridViewRow(folder.FullName, FileSystemObjectType.Folder, size, count));
    }

    private void Add(FileSystemObjectDataGridViewRow row) => _dispatcher.Invoke(() =>
    {
        if (!Files.Any(existing => string.Equals(existing.FullName, row.FullName, StringComparison.OrdinalIgnoreCase)))
            Files.Add(row);
    });
}
