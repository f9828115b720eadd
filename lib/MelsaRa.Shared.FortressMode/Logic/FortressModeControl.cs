using System.Windows;
using MelsaRa.Shared.FortressMode.Dialogs;

namespace MelsaRa.Shared.FortressMode.Logic;

/// <summary>
/// Entry point of the Fortress Mode dialog.
/// </summary>
public static class FortressModeControl
{
    /// <summary>
    /// Shows the dialog that sets up, rebuilds, removes and starts Fortress Mode.
    /// </summary>
    public static void ShowDialog(FortressModeParameters parameters)
    {
        var dialog = new FortressModeDialog(parameters);
        if (Application.Current?.MainWindow is { IsVisible: true } owner)
            dialog.Owner = owner;
        dialog.ShowDialog();
    }
}
