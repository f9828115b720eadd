/*
 * Turns a byte count into display text for one-way bindings. The single-value Convert wraps its
 * value in a one-element array and hands it to the multi-value Convert, so both paths share one
 * rule: null gives an empty string, and otherwise only the first element is converted. Any failure
 * is traced and returns UnsetValue. Both ConvertBack methods only trace an error.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.SafeErase.WinApp.UI.Controls.Support;

[ValueConversion(typeof(object), typeof(string))]
public class BytesConverterWithZero : IValueConverter, IMultiValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Convert(new object[] { value }, targetType, parameter, culture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        Trace.TraceError("BytesConverterWithZero: does not support TwoWay or OneWayToSource bindings.");
        return DependencyProperty.UnsetValue;
    }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            if (values == null || values[0] == null)
            {
                return "";
            }
            // ToInt64 accepts numeric types and numeric strings. Anything else throws and lands in
            // the catch, as does an empty array, because values[0] is out of range.
            return Converter.ConvertBytes(System.Convert.ToInt64(values[0]), 2, false);
        }
        catch (Exception ex)
        {
            Trace.TraceError($"BytesConverterWithZero({parameter}): {ex.Message}");
            return DependencyProperty.UnsetValue;
        }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        Trace.TraceError("BytesConverterWithZero: does not support TwoWay or OneWayToSource bindings.");
        // The multi-value ConvertBack returns null, whereas the single-value one returns
        // UnsetValue.
        return null;
    }
}
