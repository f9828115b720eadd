using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Resources;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>
/// An icon in the taskbar's notification area (Shell_NotifyIcon), shown while
/// <see cref="Visibility"/> is Visible; clicks run <see cref="LeftClickCommand"/> and
/// <see cref="DoubleClickCommand"/>.
/// </summary>
public sealed class NativeNotifyIcon : IDisposable
{
    private const int WM_APP_NOTIFY = 0x8001, WM_LBUTTONUP = 0x0202, WM_LBUTTONDBLCLK = 0x0203;
    private const int NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    private const int NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateIconFromResourceEx(byte[] bits, int size, bool icon, int version, int cx, int cy, int flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    private readonly HwndSource _window;
    private readonly nint _icon;
    private string _toolTipText;
    private Visibility _visibility = Visibility.Collapsed;
    private bool _added;

    /// <param name="iconUri">Pack URI of an .ico file.</param>
    public NativeNotifyIcon(string iconUri, string toolTipText)
    {
        _toolTipText = toolTipText;
        _window = new HwndSource(new HwndSourceParameters("NativeNotifyIcon") { Width = 0, Height = 0, WindowStyle = 0 });
        _window.AddHook(WndProc);
        _icon = LoadIcon(iconUri);
    }

    public ICommand? LeftClickCommand { get; set; }

    public ICommand? DoubleClickCommand { get; set; }

    public string ToolTipText
    {
        get => _toolTipText;
        set
        {
            _toolTipText = value;
            if (_added)
                Notify(NIM_MODIFY);
        }
    }

    public Visibility Visibility
    {
        get => _visibility;
        set
        {
            _visibility = value;
            if (value == Visibility.Visible && !_added)
                _added = Notify(NIM_ADD);
            else if (value != Visibility.Visible && _added)
                _added = !Notify(NIM_DELETE);
        }
    }

    private bool Notify(int message)
    {
        var data = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = _window.Handle,
            uID = 1,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = WM_APP_NOTIFY,
            hIcon = _icon,
            szTip = _toolTipText.Length > 127 ? _toolTipText[..127] : _toolTipText,
            szInfo = string.Empty,
            szInfoTitle = string.Empty,
        };
        return Shell_NotifyIcon(message, ref data);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_APP_NOTIFY)
        {
            ICommand? command = (int)lParam switch
            {
                WM_LBUTTONUP => LeftClickCommand,
                WM_LBUTTONDBLCLK => DoubleClickCommand,
                _ => null,
            };
            if (command?.CanExecute(null) == true)
                command.Execute(null);
            handled = true;
        }
        return 0;
    }

    private static nint LoadIcon(string iconUri)
    {
        try
        {
            StreamResourceInfo? info = Application.GetResourceStream(new Uri(iconUri, UriKind.RelativeOrAbsolute));
            if (info == null)
                return 0;
            using var memory = new MemoryStream();
            info.Stream.CopyTo(memory);
            byte[] file = memory.ToArray();
            // An .ico file: 6-byte header, 16-byte entries (size at 8, offset at 12); the first image is used.
            if (file.Length < 22)
                return 0;
            int size = BitConverter.ToInt32(file, 14), offset = BitConverter.ToInt32(file, 18);
            if (offset <= 0 || size <= 0 || offset + size > file.Length)
                return 0;
            return CreateIconFromResourceEx(file[offset..(offset + size)], size, true, 0x30000, 16, 16, 0);
        }
        catch (IOException)
        {
            return 0;
        }
    }

    public void Dispose()
    {
        Visibility = Visibility.Collapsed;
        if (_icon != 0)
            DestroyIcon(_icon);
        _window.Dispose();
    }
}
