using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>The About and Settings buttons at the foot of the side navigation.</summary>
public class NavigationFooterButtons : StackPanel
{
    public event EventHandler? AboutClicked;

    public event EventHandler? SettingsClicked;

    public NavigationFooterButtons()
    {
        Children.Add(CreateButton("nav-about.png", UIRes.Navigation_About, (s, e) => AboutClicked?.Invoke(s, e)));
        Children.Add(CreateButton("nav-settings.png", UIRes.Navigation_Settings, (s, e) => SettingsClicked?.Invoke(s, e)));
    }

    private static Button CreateButton(string image, string text, RoutedEventHandler click)
    {
        var icon = new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/MelsaRa.Shared.Lib.UI;component/Resources/" + image)),
            Width = 20,
            Height = 20,
            Margin = new Thickness(0, 0, 12, 0),
        };
        var button = new Button
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { icon, new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center } } },
            HorizontalContentAlignment = HorizontalAlignment.Left,
            ToolTip = text,
        };
        button.SetResourceReference(StyleProperty, "NavigationButtonStyle");
        button.Click += click;
        return button;
    }
}
