using System.Globalization;
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>
/// Saves and restores a window's position as a placement list: the Windows WINDOWPLACEMENT of
/// the window as ten numbers "showCmd,minX,minY,maxX,maxY,left,top,right,bottom,flags". No
/// WPF types are used, so the list logic runs anywhere.
/// </summary>
public static partial class WindowPlacement
{
    private const int SW_SHOWNORMAL = 1;
    private const int SW_SHOWMINIMIZED = 2;
    private const int SW_SHOWMAXIMIZED = 3;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public POINT minPosition;
        public POINT maxPosition;
        public RECT normalPosition;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPlacement(nint hWnd, ref WINDOWPLACEMENT placement);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowPlacement(nint hWnd, ref WINDOWPLACEMENT placement);

    /// <summary>The placement as a list; null when the window has no handle or the call failed.</summary>
    public static string? GetPlacementList(nint hwnd)
    {
        var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        if (hwnd == 0 || !GetWindowPlacement(hwnd, ref placement))
            return null;
        return ToList(placement);
    }

    /// <summary>
    /// Puts the window where the list says. A window saved minimized comes back normal unless
    /// <paramref name="minimizeWindow"/>. An unreadable list changes nothing.
    /// </summary>
    public static bool SetPlacementList(nint hwnd, string placementList, bool minimizeWindow)
    {
        if (hwnd == 0 || !TryParse(placementList, out WINDOWPLACEMENT placement))
            return false;
        placement = ForRestore(placement, minimizeWindow);
        return SetWindowPlacement(hwnd, ref placement);
    }

    public static string ToList(WINDOWPLACEMENT p) => string.Join(",",
        new[] { p.showCmd, p.minPosition.X, p.minPosition.Y, p.maxPosition.X, p.maxPosition.Y,
                p.normalPosition.Left, p.normalPosition.Top, p.normalPosition.Right, p.normalPosition.Bottom, p.flags }
            .Select(v => v.ToString(CultureInfo.InvariantCulture)));

    /// <summary>Reads a list written by <see cref="ToList"/>; false for anything else or an empty rectangle.</summary>
    public static bool TryParse(string? placementList, out WINDOWPLACEMENT placement)
    {
        placement = default;
        string[] parts = (placementList ?? string.Empty).Split(',');
        var values = new int[10];
        if (parts.Length != values.Length)
            return false;
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i]))
                return false;
        placement = new WINDOWPLACEMENT
        {
            length = Marshal.SizeOf<WINDOWPLACEMENT>(),
            showCmd = values[0],
            minPosition = new POINT { X = values[1], Y = values[2] },
            maxPosition = new POINT { X = values[3], Y = values[4] },
            normalPosition = new RECT { Left = values[5], Top = values[6], Right = values[7], Bottom = values[8] },
            flags = values[9],
        };
        return placement.normalPosition.Right > placement.normalPosition.Left
            && placement.normalPosition.Bottom > placement.normalPosition.Top;
    }

    /// <summary>The placement to restore: minimized only when asked, maximized stays, all else normal.</summary>
    public static WINDOWPLACEMENT ForRestore(WINDOWPLACEMENT placement, bool minimizeWindow)
    {
        placement.flags = 0;
        placement.showCmd = minimizeWindow ? SW_SHOWMINIMIZED
            : placement.showCmd == SW_SHOWMAXIMIZED ? SW_SHOWMAXIMIZED : SW_SHOWNORMAL;
        return placement;
    }
}
