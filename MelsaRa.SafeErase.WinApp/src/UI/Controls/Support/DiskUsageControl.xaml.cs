/*
 * Holds a bindable long Value and an IsIndeterminate flag for its XAML to display disk usage, with
 * no logic beyond storing the two values.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.SafeErase.WinApp.UI.Controls.Support
{
    /// <summary>
    ///     Interaction logic for DiskUsageControl.xaml
    /// </summary>
    public partial class DiskUsageControl : UserControl
    {
        /// <summary>
        /// No metadata is given, so Value starts at 0 and IsIndeterminate at false.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(long), typeof(DiskUsageControl));

        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register("IsIndeterminate", typeof(bool), typeof(DiskUsageControl));

        public long Value
        {
            get => (long)GetValue(ValueProperty);

            set => SetValue(ValueProperty, value);
        }

        public bool IsIndeterminate
        {
            get => (bool)GetValue(IsIndeterminateProperty);

            set => SetValue(IsIndeterminateProperty, value);
        }

        public DiskUsageControl() => InitializeComponent();
    }
}
