namespace MelsaRa.SafeErase.WinApp.UI.Files;

/// <summary>Which sub-step of the Files &amp; Folders workspace is showing.</summary>
public enum FilesStep
{
    /// <summary>
    /// ReviewJob is the only member, so it is also the default.
    /// </summary>
    ReviewJob
}
