/*
 * Applies the user's view mode to the window styles by switching between the shared UI library's
 * full dictionary set and the product's own dictionaries through one resource switch.
 */
using System.Windows;
using MelsaRa.SafeErase.Function.Configuration;

namespace MelsaRa.SafeErase.WinApp
{
    /// <summary>
    /// Switches the style dictionaries to the user's app view mode.
    /// </summary>
    internal static class AppTheme
    {
        private const string ProductDictionariesPath = "pack://application:,,,/;component/Dictionaries/";
        private static readonly List<string> StyleDictionaries = ["pack://application:,,,/MelsaRa.Shared.Lib.UI;component/ResDict/_Full/", ProductDictionariesPath];
        private static Shared.Lib.UI.Support.ResDictSwitch? _switch;

        public static void Apply(Window window)
        {
            try
            {
                // The switch is created once and bound to the first window passed in; later calls
                // reuse it, so their window argument is ignored.
                _switch ??= new Shared.Lib.UI.Support.ResDictSwitch(window, StyleDictionaries);
                _switch.ToggleResourceSheme(SharedConfig.UserSettings.AppViewMode);
            }
            catch {}
        }
    }
}
