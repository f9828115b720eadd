using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.UI.Windows;

/// <summary>
/// The frame Windows draws around this process's windows (title bar, border) follows the
/// system's light or dark setting, like the content the style dictionaries switch. Enable once
/// at start; every window shown afterwards gets it.
/// </summary>
public static class SystemFrame
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private static bool _enabled;

    public static void Enable()
    {
        if (_enabled)
            return;
        _enabled = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(Window_Loaded));
    }

    private static void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window)
            return;
        nint handle = new WindowInteropHelper(window).Handle;
        if (handle == 0)
            return;
        int dark = ResDictSwitch.IsDarkModeOnSystemEnabled ? 1 : 0;
        // Windows before 10 20H1 do not know the attribute; the frame then stays as it is.
        _ = DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
}
