using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Support;

public static partial class WindowPlacement
{
    /// <summary>Shrinks the window to the primary work area where it is larger and moves it fully onto it.</summary>
    public static void FitToWorkArea(Window window)
    {
        Rect area = SystemParameters.WorkArea;
        if (window.Width > area.Width)
            window.Width = area.Width;
        if (window.Height > area.Height)
            window.Height = area.Height;
        if (window.WindowStartupLocation != WindowStartupLocation.Manual || double.IsNaN(window.Left) || double.IsNaN(window.Top))
            return;
        window.Left = Math.Min(Math.Max(window.Left, area.Left), area.Right - window.Width);
        window.Top = Math.Min(Math.Max(window.Top, area.Top), area.Bottom - window.Height);
    }
}
