using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>
/// A question or notice. <c>ShowDialog()</c> gives true for Yes/OK, false for No/Cancel and null
/// when the window was closed otherwise.
/// </summary>
public class CustomMessageWindow : DialogWindow
{
    /// <param name="message">The text.</param>
    /// <param name="setToYesNo">Yes/No buttons; otherwise OK (and Cancel).</param>
    /// <param name="showCancelButton">Offers the second button (No or Cancel); a notice has only OK.</param>
    public CustomMessageWindow(string message, bool setToYesNo = true, bool showCancelButton = true)
        : base(Application.Current?.MainWindow?.Title ?? string.Empty, message, showCancelButton ? MessageBoxImage.Question : MessageBoxImage.Information)
    {
        AddButton(setToYesNo ? UIRes.Button_Yes : UIRes.Button_OK, true, isDefault: true, isCancel: !showCancelButton);
        if (showCancelButton)
            AddButton(setToYesNo ? UIRes.Button_No : UIRes.Button_Cancel, false, isCancel: true);
    }
}
