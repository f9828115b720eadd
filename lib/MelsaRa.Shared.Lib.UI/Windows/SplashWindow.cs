using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.UI.Windows;

/// <summary>
/// The splash shown while the program starts: the image with a status text, centred on the
/// screen where the main window was last (from its saved placement list), else on the primary one.
/// </summary>
public class SplashWindow : Window
{
    /// <summary>How the splash looks: its image, size and the status text's place and colour.</summary>
    public class SplashWindowSettings
    {
        public string SplashScreenPath { get; set; } = string.Empty;

        public double Width { get; set; }

        public double Height { get; set; }

        public Brush Foreground { get; set; } = Brushes.White;

        public string Text { get; set; } = string.Empty;

        /// <summary>Where the text sits on the image.</summary>
        public Thickness Margin { get; set; }
    }

    public SplashWindow(SplashWindowSettings settings, string? windowPosition)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        Width = settings.Width;
        Height = settings.Height;

        var grid = new Grid();
        try
        {
            grid.Children.Add(new Image { Source = new BitmapImage(new Uri(settings.SplashScreenPath, UriKind.RelativeOrAbsolute)), Stretch = Stretch.Fill });
        }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException)
        {
            Background = Brushes.DimGray;
        }
        grid.Children.Add(new TextBlock
        {
            Text = settings.Text,
            Foreground = settings.Foreground,
            Margin = settings.Margin,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        });
        Content = grid;

        // Centre on the saved window's rectangle (device pixels, fine for choosing the place).
        if (WindowPlacement.TryParse(windowPosition, out WindowPlacement.WINDOWPLACEMENT placement))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            var r = placement.normalPosition;
            Left = (r.Left + r.Right) / 2.0 - Width / 2;
            Top = (r.Top + r.Bottom) / 2.0 - Height / 2;
        }
        else
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }
}
