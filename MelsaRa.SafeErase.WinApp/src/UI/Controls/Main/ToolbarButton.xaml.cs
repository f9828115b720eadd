/*
 * Toolbar button control whose text, icon template, separator flag, text-hiding flag and image
 * string are dependency properties, so its XAML and callers can bind and style them. Its Click
 * event has no storage of its own: subscriptions are passed to the inner element named Button, and
 * the standard button click routed event is reused so that clicks on that element reach
 * subscribers of this control.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace MelsaRa.SafeErase.WinApp.UI.Controls.Main
{
    /// <summary>
    ///     Interaction logic for ToolbarButton.xaml
    /// </summary>
    public partial class ToolbarButton
    {
        /// <summary>
        /// Text and Image are registered without metadata, so they default to null.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(ToolbarButton));

        public static readonly DependencyProperty IconPathProperty =
            DependencyProperty.Register("IconPath", typeof(DataTemplate), typeof(ToolbarButton));

        /// <summary>
        /// HasSeparator and HideText both default to false.
        /// </summary>
        public static readonly DependencyProperty HasSeparatorProperty =
            DependencyProperty.Register("HasSeparator", typeof(bool), typeof(ToolbarButton), new PropertyMetadata(false));

        public static readonly DependencyProperty HideTextProperty =
            DependencyProperty.Register("HideText", typeof(bool), typeof(ToolbarButton), new PropertyMetadata(false));

        public static readonly DependencyProperty ImageProperty =
            DependencyProperty.Register("Image", typeof(string), typeof(ToolbarButton));

        /// <summary>
        /// AddOwner reuses the identity of ButtonBase.ClickEvent instead of registering a new
        /// event, so a handler attached to the inner Button under this key runs whenever that
        /// button raises its click.
        /// </summary>
        public static readonly RoutedEvent ClickEvent =
            ButtonBase.ClickEvent.AddOwner(typeof(ToolbarButton));

        public string Text
        {
            get => (string)GetValue(TextProperty);

            set => SetValue(TextProperty, value);
        }

        public DataTemplate IconPath
        {
            get => (DataTemplate)GetValue(IconPathProperty);

            set => SetValue(IconPathProperty, value);
        }

        public bool HasSeparator
        {
            get => (bool)GetValue(HasSeparatorProperty);

            set => SetValue(HasSeparatorProperty, value);
        }

        public bool HideText
        {
            get => (bool)GetValue(HideTextProperty);

            set => SetValue(HideTextProperty, value);
        }

        public string Image
        {
            get => (string)GetValue(ImageProperty);

            set => SetValue(ImageProperty, value);
        }

        /// <summary>
        /// Add and remove both target the inner Button, so a handler is detached from the same
        /// element it was attached to.
        /// </summary>
        public event RoutedEventHandler Click
        {
            add => Button.AddHandler(ClickEvent, value);

            remove => Button.RemoveHandler(ClickEvent, value);
        }

        public ToolbarButton() => InitializeComponent();
    }
}
