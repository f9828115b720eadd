using System.Windows;
using MelsaRa.Shared.FortressMode.Dialogs;

namespace MelsaRa.Shared.FortressMode.Logic;

/// <summary>
/// Leaving Fortress Mode: the offline environment ends only with a restart or a shutdown.
/// </summary>
public static class FortressModeExit
{
    public enum ExitAction
    {
        /// <summary>
        /// The user stays in the program.
        /// </summary>
        None,
        Restart,
        Shutdown
    }

    /// <summary>
    /// Asks whether to restart or shut down the computer.
    /// </summary>
    public static ExitAction AskUserForRestartOrShutdown()
    {
        var dialog = new ExclusiveMode();
        if (Application.Current?.MainWindow is { IsVisible: true } owner)
            dialog.Owner = owner;
        dialog.ShowDialog();
        return dialog.Action;
    }
}
