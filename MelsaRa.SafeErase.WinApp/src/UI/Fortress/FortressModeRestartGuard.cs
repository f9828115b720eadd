/*
 * Gates restart confirmations in the Fortress Mode dialogs behind a caller-supplied predicate,
 * using one class-wide Click handler for every Button. Arm stores the predicate and registers the
 * handler on its first call only; Disarm clears it, so the handler then ignores all clicks. In
 * FortressModeDialog only the button named OKButton is checked, and in ExclusiveMode only the
 * button whose content equals the restart-now resource string. A refused click is marked handled,
 * and in ExclusiveMode its window is also closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MelsaRa.Shared.FortressMode.Dialogs;
using MelsaRa.Shared.FortressMode.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Fortress
{
    /// <summary>
    /// Prevents the Fortress Mode dialog from confirming a restart when the main application
    /// window has an operation in progress.
    /// </summary>
    internal static class FortressModeRestartGuard
    {
        private static Func<bool>? _mayRestart;
        /// <summary>
        /// Class handlers cannot be unregistered, so this flag keeps repeated Arm calls from adding
        /// duplicate handlers.
        /// </summary>
        private static bool _registered;

        public static void Arm(Func<bool> mayRestart)
        {
            if (!_registered)
            {
                EventManager.RegisterClassHandler(typeof(Button), ButtonBase.ClickEvent, new RoutedEventHandler(OnButtonClick));
                _registered = true;
            }

            _mayRestart = mayRestart;
        }

        public static void Disarm() => _mayRestart = null;

        private static void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // Read once so the null check and the call use the same predicate.
            var mayRestart = _mayRestart;
            if (mayRestart == null || sender is not Button button)
                return;

            // In the exclusive mode dialog, a refused "Restart now" closes the dialog
            // instead of restarting.
            Window? window = Window.GetWindow(button);
            if (window is not FortressModeDialog and not ExclusiveMode)
                return;

            if (window is FortressModeDialog)
            {
                if (button.Name != "OKButton")
                    return;

                if (!mayRestart())
                {
                    // Class handlers run before instance handlers, so marking the event handled
                    // keeps the button's own Click handlers from running.
                    e.Handled = true;
                    return;
                }
            }
            else
            {
                if (!Equals(button.Content, MelsaRa.Shared.FortressMode.Properties.Resources.RestartSystemNow))
                    return;

                if (!mayRestart())
                {
                    e.Handled = true;
                    window.Close();
                }
            }
        }
    }
}
