namespace MelsaRa.SafeErase.WinApp;

/// <summary>
/// Contract a navigable page can implement.
/// </summary>
public interface INavigationPage
{
    /// <summary>Help topic id for this page. Return 0 when the page has no dedicated
    /// help section.</summary>
    int HelpTopicId { get; }

    /// <summary>
    /// The parameter arrives as object, so a page must check its type before use.
    /// </summary>
    void OnNavigatedTo(object parameter);

    /// <summary>Return false to cancel navigation away (e.g. during an active erase).</summary>
    bool CanNavigateAway();
}
