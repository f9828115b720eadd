using System.IO;
using System.Windows.Media.Imaging;

namespace MelsaRa.Shared.Lib.UI.Support.Icons;

public static class ImageConvert
{
    /// <summary>The image at a (pack) URI as a frame, e.g. for <c>Window.Icon</c>; null when it can't be loaded.</summary>
    public static BitmapFrame? PathToBitmapFrame(string uri)
    {
        try
        {
            return BitmapFrame.Create(new Uri(uri, UriKind.RelativeOrAbsolute));
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException or FileFormatException)
        {
            return null;
        }
    }

    /// <summary>The frame of an icon at a (pack) URI whose width comes nearest <paramref name="size"/>; null when it can't be loaded.</summary>
    public static BitmapSource? PathToIconSource(string uri, System.Drawing.Size size)
    {
        try
        {
            var decoder = BitmapDecoder.Create(new Uri(uri, UriKind.RelativeOrAbsolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            return decoder.Frames.OrderBy(frame => Math.Abs(frame.PixelWidth - size.Width)).FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException or FileFormatException)
        {
            return null;
        }
    }
}
