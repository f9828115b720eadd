namespace MelsaRa.SafeErase.WinApp.UI.Files;

/// <summary>Which face the chosen-files page is on.</summary>
public enum FilesStep
{
    /// <summary>
    /// ReviewJob is the only member, so it is also the default FilesStep.
    /// </summary>
    ReviewJob,
}
