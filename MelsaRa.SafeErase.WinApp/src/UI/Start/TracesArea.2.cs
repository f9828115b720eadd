namespace MelsaRa.SafeErase.WinApp.UI.Start;

/// <summary>The areas in which traces can remain.</summary>
internal enum TracesArea
{
    /// <summary>
    /// The first two members share their names with PrivacySection's members.
    /// </summary>
    BrowserData,
    WindowsData,
    RecycleBin,
    FreeSpace,
}
