using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;

/// <summary>Window hooks the programs' windows install once their handle exists (OnSourceInitialized).</summary>
public static class WindowExtensions
{
    private const int WM_GETMINMAXINFO = 0x0024, WM_NCHITTEST = 0x0084, HTMAXBUTTON = 9;
    private const int MONITOR_DEFAULTTONEAREST = 2;

    /// <summary>The message a second instance sends to bring the first one to the front.</summary>
    public const string ActivateMessageName = "MelsaRa.SingleInstance.Activate";

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO { public POINT Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private class MONITORINFO
    {
        public int cbSize = Marshal.SizeOf<MONITORINFO>();
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags;
    }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, int flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint monitor, [In, Out] MONITORINFO info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string name);

    /// <summary>A maximized window fills the work area of its monitor and leaves the taskbar visible.</summary>
    public static void InitMaximizeWindow(this Window window) => AddHook(window, (nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) =>
    {
        if (msg != WM_GETMINMAXINFO)
            return 0;
        var info = new MONITORINFO();
        nint monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        if (monitor == 0 || !GetMonitorInfo(monitor, info))
            return 0;
        var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        mmi.MaxPosition = new POINT { X = info.rcWork.Left - info.rcMonitor.Left, Y = info.rcWork.Top - info.rcMonitor.Top };
        mmi.MaxSize = new POINT { X = info.rcWork.Right - info.rcWork.Left, Y = info.rcWork.Bottom - info.rcWork.Top };
        Marshal.StructureToPtr(mmi, lParam, false);
        return 0;
    });

    /// <summary>
    /// Windows 11's snap layouts on the window's own maximize button (a template part named
    /// "PART_MaximizeButton"): the button is reported to Windows as the maximize box.
    /// </summary>
    public static void InitSnapLayout(this Window window) => AddHook(window, (nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) =>
    {
        if (msg != WM_NCHITTEST || window.Template?.FindName("PART_MaximizeButton", window) is not FrameworkElement button || !button.IsVisible)
            return 0;
        var screen = new Point((short)(lParam.ToInt64() & 0xFFFF), (short)((lParam.ToInt64() >> 16) & 0xFFFF));
        Point local = button.PointFromScreen(screen);
        if (local.X < 0 || local.Y < 0 || local.X > button.ActualWidth || local.Y > button.ActualHeight)
            return 0;
        handled = true;
        return HTMAXBUTTON;
    });

    /// <summary>Brings the window to the front (restored if minimized or hidden) when another instance asks for it.</summary>
    public static void InitSingleInstance(this Window window)
    {
        int activate = RegisterWindowMessage(ActivateMessageName);
        AddHook(window, (nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) =>
        {
            if (msg != activate || activate == 0)
                return 0;
            if (!window.IsVisible)
                window.Show();
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
            handled = true;
            return 0;
        });
    }

    private static void AddHook(Window window, HwndSourceHook hook) =>
        (PresentationSource.FromVisual(window) as HwndSource ?? HwndSource.FromHwnd(new WindowInteropHelper(window).EnsureHandle()))?.AddHook(hook);
}
