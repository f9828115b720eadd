using System.Runtime.InteropServices;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.UI.Support.Icons;

public static class IconHelper
{
    private const uint SIID_DRIVEFIXED = 8;

    /// <summary>The shell's icon for a folder or drive (e.g. "C:\").</summary>
    public static ImageSource? FindIconForFolder(string path, IconReader.IconSize size, bool linkOverlay)
        => string.IsNullOrEmpty(path) ? null : IconReader.GetFileIcon(path, size, linkOverlay);

    /// <summary>The shell's small icon of a fixed drive.</summary>
    public static ImageSource? GetDefaultDriveIcon()
    {
        var info = new IconReader.SHSTOCKICONINFO { cbSize = (uint)Marshal.SizeOf<IconReader.SHSTOCKICONINFO>() };
        if (IconReader.SHGetStockIconInfo(SIID_DRIVEFIXED, IconReader.SHGSI_ICON | IconReader.SHGSI_SMALLICON, ref info) != 0 || info.hIcon == 0)
            return null;
        return IconReader.ToImage(info.hIcon);
    }
}
