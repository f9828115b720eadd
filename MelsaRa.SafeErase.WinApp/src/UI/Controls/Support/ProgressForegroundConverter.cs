/*
 * Picks the progress bar brush for a fill level given in percent, looking each brush up in the
 * main window's resources on every call. A level at or above the critical threshold gets the
 * critical brush, one at or above the warning threshold gets the warning brush, and anything lower
 * gets the OK brush.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace MelsaRa.SafeErase.WinApp.UI.Controls.Support
{
    public class ProgressForegroundConverter : IValueConverter
    {
        public double FillLevelForWarningInPercent { get; set; } = 85;
        public double FillLevelForCriticalInPercent { get; set; } = 90;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding must supply a boxed double; any other type makes this unboxing cast
            // throw.
            double fillLevel = (double)value;

            var mainWindow = Application.Current.MainWindow;
            var progressBarForeground = (SolidColorBrush)mainWindow.FindResource("SmallProgressBarOKForegroundBrush");

            // Critical is tested first, so with the defaults 92 gives critical, 87 gives warning,
            // exactly 85 gives warning, and 50 gives OK.
            if (fillLevel >= FillLevelForCriticalInPercent)
            {
                progressBarForeground = (SolidColorBrush)mainWindow.FindResource("SmallProgressBarCriticalForegroundBrush");
            }
            else if (fillLevel >= FillLevelForWarningInPercent)
            {
                progressBarForeground = (SolidColorBrush)mainWindow.FindResource("SmallProgressBarWarningForegroundBrush");
            }

            return progressBarForeground;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
