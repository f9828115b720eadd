using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>A check box that raises one <see cref="CheckBoxChanged"/> event when it is checked or unchecked.</summary>
public class CheckBoxControl : CheckBox
{
    public static readonly RoutedEvent CheckBoxChangedEvent = EventManager.RegisterRoutedEvent(nameof(CheckBoxChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CheckBoxControl));

    public event RoutedEventHandler CheckBoxChanged
    {
        add => AddHandler(CheckBoxChangedEvent, value);
        remove => RemoveHandler(CheckBoxChangedEvent, value);
    }

    protected override void OnChecked(RoutedEventArgs e)
    {
        base.OnChecked(e);
        RaiseEvent(new RoutedEventArgs(CheckBoxChangedEvent, this));
    }

    protected override void OnUnchecked(RoutedEventArgs e)
    {
        base.OnUnchecked(e);
        RaiseEvent(new RoutedEventArgs(CheckBoxChangedEvent, this));
    }
}
