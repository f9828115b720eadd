/*
 * Formats a used-space percentage for display. The value must be a boxed long, and zero or less
 * gives the DiskUsageControl_PercentUsed_Less1 text instead of a number.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Controls.Support
{
    public class PercentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (long)value <= 0 ? Strings.DiskUsageControl_PercentUsed_Less1 : 
                string.Format(Strings.DiskUsageControl_PercentUsed, value);

        /// <summary>
        /// One-way only: converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
