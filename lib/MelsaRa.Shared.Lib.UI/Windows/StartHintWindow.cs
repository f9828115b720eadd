using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.Shared.Lib.UI.Windows;

/// <summary>
/// A small hint at the bottom right of the screen ("… is starting") while a program started
/// from Explorer loads; shown before the program's styles exist, so it brings its own colours.
/// One at a time; <see cref="Close"/> removes it.
/// </summary>
public sealed class StartHintWindow : Window
{
    public enum Theme
    {
        Light,
        Dark,
        HighContrast
    }

    private static StartHintWindow? _current;

    private StartHintWindow(string text, Theme theme)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        (Brush back, Brush fore) = theme switch
        {
            Theme.Dark => ((Brush)new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B)), (Brush)Brushes.White),
            Theme.HighContrast => (SystemColors.WindowBrush, SystemColors.WindowTextBrush),
            _ => (Brushes.White, new SolidColorBrush(Color.FromRgb(0x1B, 0x1B, 0x1B))),
        };
        Background = back;
        BorderBrush = theme == Theme.HighContrast ? SystemColors.WindowTextBrush : Brushes.Gray;
        BorderThickness = new Thickness(1);
        Content = new TextBlock { Text = text, Foreground = fore, Margin = new Thickness(20, 14, 20, 14), MaxWidth = 360, TextWrapping = TextWrapping.Wrap };
        Loaded += (_, _) =>
        {
            Rect area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 16;
            Top = area.Bottom - ActualHeight - 16;
        };
    }

    /// <summary>The hint's colours for the program's view mode.</summary>
    public static Theme ThemeFor(SettingsBase.AppViewModeEnum mode, bool highContrast, bool systemDark)
    {
        if (highContrast)
            return Theme.HighContrast;
        return mode == SettingsBase.AppViewModeEnum.Dark || (mode == SettingsBase.AppViewModeEnum.System && systemDark) ? Theme.Dark : Theme.Light;
    }

    public static void Show(string text, Theme theme)
    {
        Close();
        _current = new StartHintWindow(text, theme);
        _current.Show();
    }

    public static new void Close()
    {
        StartHintWindow? current = _current;
        _current = null;
        current?.Dispatcher.Invoke(((Window)current).Close);
    }
}
