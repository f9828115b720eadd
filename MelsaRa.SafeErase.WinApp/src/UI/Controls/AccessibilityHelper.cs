/*
 * Gives a WPF Expander's header toggle an explicit UI Automation name and can tie its help text to
 * a TextBlock, and can raise a live-region announcement for a visible element. Template parts
 * exist only once the template is applied, so the header setup runs both now and on every Loaded.
 */
using MelsaRa.SafeErase.Resources.Properties;

using System.Windows.Controls;

namespace MelsaRa.SafeErase.WinApp.UI.Controls;

/// <summary>
/// Hilfsfunktionen für die Barrierefreiheit.
/// </summary>
static class AccessibilityHelper
    {
    /// <summary>
    /// Verleiht dem Expander-Kopf einen ausdrücklichen UIA-Namen und bindet seine Hilfe.
    /// </summary>
    public static void NameExpanderHeader(
        Expander expander,
        string name,
        System.Windows.Controls.TextBlock? help = null)
    {
        void Apply()
        {
            // Forcing the template here lets FindName reach "HeaderSite" before the first layout
            // pass.
            expander.ApplyTemplate();
            var header = expander.Template?.FindName("HeaderSite", expander)
                as System.Windows.Controls.Primitives.ToggleButton;
            // If the template has no ToggleButton under that name, nothing is set.
            if (header == null) return;

            System.Windows.Automation.AutomationProperties.SetName(header, name);
            // The binding makes later changes to the TextBlock's Text reach the help text.
            if (help != null)
                header.SetBinding(
                    System.Windows.Automation.AutomationProperties.HelpTextProperty,
                    new System.Windows.Data.Binding("Text") { Source = help
            });
        }

        expander.Loaded += (_, _) => Apply();
        // Loaded does not fire for an expander that is already loaded, so that case is applied at
        // once.
        if (expander.IsLoaded) Apply();
    }

    /// <summary>
    /// Meldet, dass der Inhalt des Elements neue Text-Anzeige hat.
    /// </summary>
    public static void AnnounceLiveRegion(System.Windows.FrameworkElement element)
    {
        if (!element.IsVisible) return;
        // The result can be null, hence the null-conditional call below.
        var peer = System.Windows.Automation.Peers.UIElementAutomationPeer
            .CreatePeerForElement(element);
        peer?.RaiseAutomationEvent(
            System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
    }
    }
