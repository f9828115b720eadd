namespace MelsaRa.SafeErase.WinApp;

/// <summary>What kind of file-system object a job item refers to.</summary>
internal enum FileSystemObjectType
{
    /// <summary>
    /// File is 0, so an unset FileSystemObjectType reads as File.
    /// </summary>
    File,
    Folder
}
