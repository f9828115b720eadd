using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>The status card; its DataContext is a <see cref="StatusCardViewModel"/>.</summary>
public partial class StatusCardControl : UserControl
{
    public StatusCardControl()
    {
        InitializeComponent();
    }
}

/// <summary>The card's small conversions, chosen by the converter parameter.</summary>
public sealed class StatusCardConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        switch (parameter as string)
        {
            case "NotNull": return value == null ? Visibility.Collapsed : Visibility.Visible;
            case "NotEmpty": return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
            case "NotZero": return value is int count && count > 0 ? Visibility.Visible : Visibility.Collapsed;
            case "NotNone": return value is StatusCardSymbol.None ? Visibility.Collapsed : Visibility.Visible;
            case "Glyph":
                return value switch
                {
                    StatusCardSymbol.Running => "\uE895",
                    StatusCardSymbol.Success => "\uE930",
                    StatusCardSymbol.Warning => "\uE7BA",
                    StatusCardSymbol.Error => "\uEA39",
                    StatusCardSymbol.Cancelled => "\uE711",
                    _ => string.Empty,
                };
            case "Brush":
                return Find(value switch
                {
                    StatusCardSymbol.Success => "IconSuccessBrush",
                    StatusCardSymbol.Warning => "TextBlockWarningBrush",
                    StatusCardSymbol.Error => "StatusErrorDarkBrush",
                    StatusCardSymbol.Running => "AccentBrush",
                    _ => "TextSecondaryBrush",
                });
            case "PillBackground": return Find($"Pill{value}BackgroundBrush");
            case "PillForeground": return Find($"Pill{value}ForegroundBrush");
            case "PrimaryStyle": return Find(value is true ? "AppSecondaryButtonStyle" : "AppPrimaryButtonStyle");
            default: return value;
        }
    }

    private static object? Find(string key) => Application.Current?.TryFindResource(key);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
