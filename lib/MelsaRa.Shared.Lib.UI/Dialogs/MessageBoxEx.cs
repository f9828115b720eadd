using System.Windows;

using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

/// <summary>
/// Message boxes in the program's look, in front of the active window, optionally with button
/// texts of their own (<see cref="MessageBoxButtonOverride"/>).
/// </summary>
public static class MessageBoxEx
{
    /// <summary>Up to three buttons with texts of their own; a button without text is not shown.</summary>
    public sealed class MessageBoxButtonOverride
    {
        public enum Button
        {
            Button1,
            Button2,
            Button3
        }

        /// <summary>Answers <see cref="MessageBoxResult.OK"/>.</summary>
        public string? Button1 { get; init; }

        /// <summary>Answers <see cref="MessageBoxResult.Yes"/>.</summary>
        public string? Button2 { get; init; }

        /// <summary>Answers <see cref="MessageBoxResult.No"/>.</summary>
        public string? Button3 { get; init; }

        public Button DefaultButton { get; init; } = Button.Button1;

        /// <summary>The button Escape and closing the window stand for.</summary>
        public Button CancelButton { get; init; } = Button.Button3;

        internal static MessageBoxResult ResultOf(Button button) => button switch
        {
            Button.Button1 => MessageBoxResult.OK,
            Button.Button2 => MessageBoxResult.Yes,
            _ => MessageBoxResult.No,
        };
    }

    private sealed class Box : DialogWindow
    {
        public MessageBoxResult Result { get; private set; }

        public Box(string text, string caption, MessageBoxImage icon, IEnumerable<(string Text, MessageBoxResult Result, bool IsDefault, bool IsCancel)> buttons, MessageBoxResult closedResult, bool ownedByActiveWindow)
            : base(caption, text, icon)
        {
            if (!ownedByActiveWindow)
            {
                Owner = null;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                Topmost = true;
            }
            Result = closedResult;
            foreach (var button in buttons)
            {
                var result = button.Result;
                AddButton(button.Text, true, button.IsDefault, button.IsCancel, () => Result = result);
            }
        }
    }

    /// <param name="ownedByActiveWindow">
    /// False shows the box on its own, in front of all windows (e.g. while another dialog is
    /// being closed).
    /// </param>
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None, bool ownedByActiveWindow = true)
    {
        var buttons = button switch
        {
            MessageBoxButton.OKCancel => new[] { (UIRes.Button_OK, MessageBoxResult.OK, true, false), (UIRes.Button_Cancel, MessageBoxResult.Cancel, false, true) },
            MessageBoxButton.YesNo => new[] { (UIRes.Button_Yes, MessageBoxResult.Yes, true, false), (UIRes.Button_No, MessageBoxResult.No, false, false) },
            MessageBoxButton.YesNoCancel => new[] { (UIRes.Button_Yes, MessageBoxResult.Yes, true, false), (UIRes.Button_No, MessageBoxResult.No, false, false), (UIRes.Button_Cancel, MessageBoxResult.Cancel, false, true) },
            _ => new[] { (UIRes.Button_OK, MessageBoxResult.OK, true, true) },
        };
        // Closing the window answers like Cancel, No, or OK (as the Windows message box does).
        MessageBoxResult closed = button switch
        {
            MessageBoxButton.OK => MessageBoxResult.OK,
            MessageBoxButton.YesNo => MessageBoxResult.No,
            _ => MessageBoxResult.Cancel,
        };
        var box = new Box(text, caption, icon, buttons, closed, ownedByActiveWindow);
        box.ShowDialog();
        return box.Result;
    }

    /// <summary>Shows the override's buttons; gives the answer and the button that was pressed.</summary>
    public static (MessageBoxResult, MessageBoxButtonOverride.Button) Show(string text, string caption, MessageBoxButtonOverride buttons, MessageBoxImage icon = MessageBoxImage.None)
    {
        var list = new List<(string, MessageBoxResult, bool, bool)>();
        var pressed = buttons.CancelButton;
        foreach (var (label, which) in new[] { (buttons.Button1, MessageBoxButtonOverride.Button.Button1), (buttons.Button2, MessageBoxButtonOverride.Button.Button2), (buttons.Button3, MessageBoxButtonOverride.Button.Button3) })
        {
            if (!string.IsNullOrEmpty(label))
                list.Add((label, MessageBoxButtonOverride.ResultOf(which), which == buttons.DefaultButton, which == buttons.CancelButton));
        }
        var box = new Box(text, caption, icon, list, MessageBoxButtonOverride.ResultOf(buttons.CancelButton), true);
        box.ShowDialog();
        foreach (MessageBoxButtonOverride.Button which in Enum.GetValues<MessageBoxButtonOverride.Button>())
            if (MessageBoxButtonOverride.ResultOf(which) == box.Result)
                pressed = which;
        return (box.Result, pressed);
    }
}
