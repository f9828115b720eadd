namespace MelsaRa.SafeErase.WinApp;

/// <summary>
/// Implemented by content pages that participate in hosted page navigation.
/// </summary>
public interface INavigationPage
{
    /// <summary>Help topic identifier for this page.</summary>
    int HelpTopicId { get; }

    /// <summary>Called immediately before the host switches to this page.</summary>
    void OnNavigatedTo(object? parameter = null);

    /// <summary>Lets the page veto leaving it (for example a running erase).</summary>
    bool CanNavigateAway();
}
