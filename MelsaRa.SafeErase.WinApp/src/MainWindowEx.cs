/*
 * Saves and restores a WPF window's placement as a text list by passing the window's native handle
 * to the shared placement helper.
 */
using System.Windows;
using System.Windows.Interop;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.SafeErase.WinApp
{
    public static class MainWindowEx
    {
        public static void SetPlacement(this Window window, string placementList, bool minimizeWindow)
            => WindowPlacement.SetPlacementList(new WindowInteropHelper(window).Handle, placementList, minimizeWindow);

        /// <summary>
        /// A null list comes back as an empty string.
        /// </summary>
        public static string GetPlacement(this Window window)
            => WindowPlacement.GetPlacementList(new WindowInteropHelper(window).Handle) ?? string.Empty;
    }
}
