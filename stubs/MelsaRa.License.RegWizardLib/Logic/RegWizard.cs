// Stand-in for RegWizard of the maker's registration wizard library (MelsaRa.License.RegWizardLib),
// which can't be had, nor the licence server it registers with. The stand-in shows one window that
// says registration cannot be done in this build and offers the product's buy and home page links;
// it takes no serial, makes and accepts no key, and so the licence stays as it was. Only the
// members its callers use.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MelsaRa.License.RegWizardLib.Properties;

namespace MelsaRa.License.RegWizardLib.Logic;

/// <summary>
/// The registration wizard.
/// </summary>
public class RegWizard
{
    public RegWizard()
    {
    }

    /// <param name="regWizardInfo">What the wizard shows and works with.</param>
    /// <param name="closeCallback">Called when the wizard closes.</param>
    public RegWizard(RegWizardInfo regWizardInfo, Action? closeCallback)
    {
        RegWizardInfo = regWizardInfo;
        CloseCallback = closeCallback;
    }

    public RegWizardInfo? RegWizardInfo { get; set; }

    /// <summary>
    /// Called when the wizard closes, so the caller can refresh its licence state.
    /// </summary>
    public Action? CloseCallback { get; set; }

    /// <summary>
    /// Shows the wizard modally.
    /// </summary>
    /// <param name="hideMainForm">True to hide the application's main window while the wizard is open.</param>
    public void ShowDialog(bool hideMainForm = true)
    {
        var mainWindow = Application.Current?.MainWindow;
        var info = RegWizardInfo ?? new RegWizardInfo();
        var window = CreateWindow(info, mainWindow);

        if (hideMainForm)
            mainWindow?.Hide();
        try
        {
            window.ShowDialog();
        }
        finally
        {
            if (hideMainForm)
                mainWindow?.Show();
            CloseCallback?.Invoke();
        }
    }

    private static Window CreateWindow(RegWizardInfo info, Window? owner)
    {
        var window = new Window
        {
            Title = info.ProductName ?? string.Empty,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is { IsVisible: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Owner = owner is { IsVisible: true } ? owner : null
        };

        var panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 420 };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        var icon = info.ProductImage ?? LoadIcon(info.ProductIcon);
        if (icon is not null)
            header.Children.Add(new Image { Source = icon, Width = 48, Height = 48, Margin = new Thickness(0, 0, 12, 0) });
        header.Children.Add(new TextBlock
        {
            Text = string.Join(" ", new[] { info.ProductName, info.ProductVersion }.Where(s => !string.IsNullOrEmpty(s))),
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(header);
        panel.Children.Add(new TextBlock { Text = Resources.RegWizard_NotAvailable_Text, TextWrapping = TextWrapping.Wrap });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        if (info.BuyNowCallback is { } buyNow)
            buttons.Children.Add(CreateButton(Resources.RegWizard_BuyNow, buyNow));
        if (info.OpenHomePageCallback is { } openHomePage)
            buttons.Children.Add(CreateButton(Resources.RegWizard_HomePage, openHomePage));
        var close = CreateButton(Resources.RegWizard_Close, window.Close);
        close.IsCancel = close.IsDefault = true;
        buttons.Children.Add(close);
        panel.Children.Add(buttons);

        window.Content = panel;
        return window;
    }

    private static Button CreateButton(string text, Action action)
    {
        var button = new Button { Content = text, MinWidth = 88, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += (_, _) => action();
        return button;
    }

    private static BitmapFrame? LoadIcon(string? packUri)
    {
        if (string.IsNullOrEmpty(packUri))
            return null;

        try
        {
            return BitmapFrame.Create(new Uri(packUri, UriKind.RelativeOrAbsolute));
        }
        catch (Exception)
        {
            // A missing icon leaves the header without an image.
            return null;
        }
    }
}
