namespace MelsaRa.SafeErase.WinApp.UI.Start;

/// <summary>Which of the four Traces cards a check applies to.</summary>
internal enum TracesArea
{
    /// <summary>
    /// One member per Traces card, numbered 0 to 3 in order.
    /// </summary>
    BrowserData,
    WindowsData,
    RecycleBin,
    FreeSpace
}
