using System.Windows;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

/// <summary>Tells the user a function is not part of the trial version and offers to buy the program.</summary>
public class NotAvailableInTrialDialog : DialogWindow
{
    /// <param name="buyNowCallback">Opens the shop; the "Buy now" button is missing while null.</param>
    /// <param name="featureName">The function, named in the text.</param>
    /// <param name="message">A text of the caller's own instead of the standard one.</param>
    /// <param name="owner">The window to stay in front of; the active one while null.</param>
    public NotAvailableInTrialDialog(Action? buyNowCallback, string? featureName = null, string? message = null, Window? owner = null)
        : base(UIRes.NotAvailableInTrial_Title,
               message ?? (featureName == null ? UIRes.NotAvailableInTrial_TextGeneral : string.Format(UIRes.NotAvailableInTrial_Text, featureName)),
               MessageBoxImage.Information)
    {
        if (owner != null)
            Owner = owner;
        if (buyNowCallback != null)
            AddButton(UIRes.NotAvailableInTrial_BuyNow, true, isDefault: true, clicked: buyNowCallback);
        AddButton(UIRes.Button_Close, false, isDefault: buyNowCallback == null, isCancel: true);
    }
}
