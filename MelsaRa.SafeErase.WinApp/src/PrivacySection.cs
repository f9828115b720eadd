namespace MelsaRa.SafeErase.WinApp;

/// <summary>Which section of the Privacy catalog a navigation parameter refers to.</summary>
public enum PrivacySection
{
    /// <summary>
    /// BrowserData is 0, so a default PrivacySection selects the browser section.
    /// </summary>
    BrowserData,
    WindowsData
}
