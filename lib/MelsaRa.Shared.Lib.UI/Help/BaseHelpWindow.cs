using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using MelsaRa.Shared.Lib.UI.Support.Help;

// A WPF window, so it lives in the UI library (the Base library has no UI) under the namespace its callers import.
namespace MelsaRa.Shared.Lib.Base.Help;

/// <summary>A window whose F1 opens the online help through <see cref="HelpProviderBase"/>.</summary>
public class BaseHelpWindow : Window
{
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            HelpProviderBase.ShowOnlineHelpWnd(new WindowInteropHelper(this).Handle);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }
}
