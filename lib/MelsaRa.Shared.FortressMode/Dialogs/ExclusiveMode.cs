using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.FortressMode.Logic;
using Res = MelsaRa.Shared.FortressMode.Properties.Resources;

namespace MelsaRa.Shared.FortressMode.Dialogs;

/// <summary>
/// Asks how to leave Fortress Mode: restart or shut down the computer.
/// </summary>
public class ExclusiveMode : Window
{
    public ExclusiveMode()
    {
        Title = string.Empty;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        buttons.Children.Add(DialogButton(Res.RestartSystemNow, FortressModeExit.ExitAction.Restart));
        buttons.Children.Add(DialogButton(Res.ShutDownSystemNow, FortressModeExit.ExitAction.Shutdown));
        var cancel = DialogButton(Res.Cancel, FortressModeExit.ExitAction.None);
        cancel.IsCancel = true;
        buttons.Children.Add(cancel);

        var panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 480 };
        panel.Children.Add(new TextBlock { Text = Res.Exit_Text, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(buttons);
        Content = panel;
    }

    /// <summary>
    /// What the user chose; <see cref="FortressModeExit.ExitAction.None"/> when the dialog was closed.
    /// </summary>
    public FortressModeExit.ExitAction Action { get; private set; }

    private Button DialogButton(string text, FortressModeExit.ExitAction action)
    {
        var button = new Button { Content = text, MinWidth = 100, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += (_, _) =>
        {
            Action = action;
            Close();
        };
        return button;
    }
}
