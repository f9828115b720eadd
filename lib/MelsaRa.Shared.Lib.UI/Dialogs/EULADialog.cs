using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

/// <summary>Shows the licence agreement; without <see cref="EULAOptions.ShowEULAOnly"/> it asks to accept (DialogResult).</summary>
public class EULADialog : Window
{
    /// <summary>Which licence agreement to show and how.</summary>
    public class EULAOptions
    {
        public string AppName { get; set; } = string.Empty;

        /// <summary>The assembly holding the agreement as an embedded resource whose name ends in "EULA.txt".</summary>
        public Assembly? CallingAssembly { get; set; }

        /// <summary>Only shows the agreement (no accept/decline).</summary>
        public bool ShowEULAOnly { get; set; }
    }

    public EULADialog(EULAOptions options)
    {
        Title = UIRes.EULA_Title + (string.IsNullOrEmpty(options.AppName) ? string.Empty : " - " + options.AppName);
        Width = 640;
        Height = 560;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");

        var text = new TextBox
        {
            Text = ReadText(options.CallingAssembly) ?? UIRes.EULA_NotFound,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        if (options.ShowEULAOnly)
            buttons.Children.Add(NewButton(UIRes.Button_Close, null, isDefault: true, isCancel: true));
        else
        {
            buttons.Children.Add(NewButton(UIRes.Button_OK, true, isDefault: true, isCancel: false));
            buttons.Children.Add(NewButton(UIRes.Button_Cancel, false, isDefault: false, isCancel: true));
        }
        var dock = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        dock.Children.Add(buttons);
        dock.Children.Add(text);
        Content = dock;
    }

    private Button NewButton(string text, bool? result, bool isDefault, bool isCancel)
    {
        var button = new Button { Content = text, MinWidth = 88, Margin = new Thickness(8, 0, 0, 0), IsDefault = isDefault, IsCancel = isCancel };
        button.SetResourceReference(StyleProperty, isDefault ? "AppPrimaryButtonStyle" : "AppSecondaryButtonStyle");
        button.Click += (_, _) =>
        {
            if (result.HasValue)
                DialogResult = result;
            else
                Close();
        };
        return button;
    }

    private static string? ReadText(Assembly? assembly)
    {
        string? name = assembly?.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("EULA.txt", StringComparison.OrdinalIgnoreCase));
        if (name == null)
            return null;
        using var reader = new System.IO.StreamReader(assembly!.GetManifestResourceStream(name)!);
        return reader.ReadToEnd();
    }
}
