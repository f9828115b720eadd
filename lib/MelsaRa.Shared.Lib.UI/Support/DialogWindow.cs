using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>The plain message window the library's message boxes are built on.</summary>
public class DialogWindow : Window
{
    private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };

    protected DialogWindow(string title, string message, MessageBoxImage icon = MessageBoxImage.None)
    {
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        MaxWidth = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Owner = OwnerCandidate();
        if (Owner == null)
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");

        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        var row = new DockPanel();
        string? symbol = icon switch
        {
            MessageBoxImage.Error => "\uE783",
            MessageBoxImage.Warning => "\uE7BA",
            MessageBoxImage.Question => "\uE9CE",
            MessageBoxImage.Information => "\uE946",
            _ => null,
        };
        if (symbol != null)
        {
            var glyph = new TextBlock { Text = symbol, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 28, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top };
            glyph.SetResourceReference(TextBlock.ForegroundProperty, icon == MessageBoxImage.Error ? "StatusErrorDarkBrush" : icon == MessageBoxImage.Warning ? "TextBlockWarningBrush" : "AccentBrush");
            row.Children.Add(glyph);
        }
        row.Children.Add(text);
        Content = new StackPanel { Margin = new Thickness(24), Children = { row, _buttons } };
    }

    /// <summary>The active window of the application, to stay in front of it.</summary>
    protected static Window? OwnerCandidate() =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible);

    /// <summary>Adds a button that closes the window with <paramref name="result"/>.</summary>
    protected Button AddButton(string text, bool? result, bool isDefault = false, bool isCancel = false, Action? clicked = null)
    {
        var button = new Button { Content = text, MinWidth = 88, Margin = new Thickness(8, 0, 0, 0), IsDefault = isDefault, IsCancel = isCancel };
        button.SetResourceReference(StyleProperty, isDefault ? "AppPrimaryButtonStyle" : "AppSecondaryButtonStyle");
        button.Click += (_, _) =>
        {
            clicked?.Invoke();
            try
            {
                // Setting DialogResult closes a window shown with ShowDialog.
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                // Shown with Show.
                Close();
            }
        };
        _buttons.Children.Add(button);
        return button;
    }
}
