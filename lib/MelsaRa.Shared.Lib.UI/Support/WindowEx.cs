using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Support;

public static class WindowEx
{
    /// <summary>Centres the window on its owner, or on the screen's work area without one.</summary>
    public static void CenterWindow(Window window)
    {
        window.WindowStartupLocation = window.Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        if (window.IsLoaded && !double.IsNaN(window.ActualWidth))
        {
            Rect area = window.Owner != null
                ? new Rect(window.Owner.Left, window.Owner.Top, window.Owner.ActualWidth, window.Owner.ActualHeight)
                : SystemParameters.WorkArea;
            window.Left = area.Left + (area.Width - window.ActualWidth) / 2;
            window.Top = area.Top + (area.Height - window.ActualHeight) / 2;
        }
    }
}
