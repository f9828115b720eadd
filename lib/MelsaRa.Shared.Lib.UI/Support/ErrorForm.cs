using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>Shows an error message with an OK button.</summary>
public class ErrorForm : DialogWindow
{
    public ErrorForm(string message)
        : base(Application.Current?.MainWindow?.Title is { Length: > 0 } title ? title : UIRes.Error_Title, message, MessageBoxImage.Error)
    {
        AddButton(UIRes.Button_OK, true, isDefault: true, isCancel: true);
    }
}
