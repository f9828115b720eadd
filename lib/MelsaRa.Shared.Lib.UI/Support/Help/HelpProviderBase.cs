namespace MelsaRa.Shared.Lib.UI.Support.Help;

/// <summary>
/// Where a window's help request (F1 or the registered help message) goes: the program sets
/// <see cref="ShowOnlineHelpCallback"/>, which opens the online help at a topic (a negative topic
/// meaning "the topic of what is shown now").
/// </summary>
public static class HelpProviderBase
{
    public static Action<int>? ShowOnlineHelpCallback { get; set; }

    /// <summary>Opens the help for the window <paramref name="hwnd"/> through the callback.</summary>
    public static void ShowOnlineHelpWnd(nint hwnd) => ShowOnlineHelpCallback?.Invoke(-1);
}
