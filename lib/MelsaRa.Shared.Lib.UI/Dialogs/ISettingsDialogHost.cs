namespace MelsaRa.Shared.Lib.UI.Dialogs;

/// <summary>The settings dialog as an item's action sees it.</summary>
public interface ISettingsDialogHost
{
    /// <summary>Closes the dialog; <paramref name="ok"/> commits the settings as the OK button does.</summary>
    void Close(bool ok);
}
