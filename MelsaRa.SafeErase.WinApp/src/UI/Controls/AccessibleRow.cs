/*
 * A Border that UI Automation exposes as an invokable list item. Its private peer reports the
 * ListItem control type, answers requests for the Invoke pattern with itself, and forwards an
 * Invoke from an assistive tool to the row's Invoked event.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using ControlType = System.Windows.Automation.Peers.AutomationControlType;

namespace MelsaRa.SafeErase.WinApp.UI.Controls;

/// <summary>
/// Zeile, die Hilfsgeräten als aufrufbares Listenelement erscheint.
/// </summary>
public sealed class AccessibleRow : Border
{
    /// <summary>
    /// Das Hilfsgerät fordert die Hauptaktion dieser Zeile an.
    /// </summary>
    public event EventHandler? Invoked;

    protected override AutomationPeer OnCreateAutomationPeer() => new AccessibleRowAutomationPeer(this);

    private void RaiseInvoked() => Invoked?.Invoke(this, EventArgs.Empty);

    private sealed class AccessibleRowAutomationPeer(AccessibleRow owner)
        : FrameworkElementAutomationPeer(owner), IInvokeProvider
    {
        protected override ControlType GetAutomationControlTypeCore() => ControlType.ListItem;
        protected override string GetClassNameCore() => nameof(AccessibleRow);
        /// <summary>
        /// Returning true for both control and content puts the row in both the control and the
        /// content views of the automation tree.
        /// </summary>
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;

        /// <summary>
        /// Only Invoke is served by this peer; every other pattern goes to the base peer.
        /// </summary>
        public override object GetPattern(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Invoke ? this : base.GetPattern(patternInterface);

        void IInvokeProvider.Invoke()
        {
            // A disabled row throws instead of raising Invoked, as UI Automation expects for an
            // element that is not enabled.
            if (!IsEnabled()) throw new ElementNotEnabledException();
            ((AccessibleRow)Owner).RaiseInvoked();
        }
    }
}
