/*
 * Provides a WPF value converter that adds the numeric binding parameter to the bound value.
 * Because ProvideValue returns the instance itself, XAML can create it inline as a markup
 * extension with no resource entry.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace MelsaRa.SafeErase.WinApp.UI.Controls.Support;
public class AddConverter : MarkupExtension, IValueConverter
{
    public double Value { get; set; }
        
    public object Convert(object baseValue, Type targetType,
        object parameter, CultureInfo culture)
    {
        var baseDouble = System.Convert.ToDouble(baseValue);
        var paramDouble = System.Convert.ToDouble(parameter);
        return baseDouble + paramDouble;
    }

    public object ConvertBack(object baseValue, Type targetType,
        object parameter, CultureInfo culture)
    {
        return null;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return this;
    }
}
