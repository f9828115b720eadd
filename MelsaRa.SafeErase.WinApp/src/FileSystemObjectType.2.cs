namespace MelsaRa.SafeErase.WinApp;

/// <summary>Whether an entry to erase is a single file or a folder.</summary>
internal enum FileSystemObjectType
{
    /// <summary>
    /// File is the first member, so an unset FileSystemObjectType reads as File.
    /// </summary>
    File,
    Folder,
}
