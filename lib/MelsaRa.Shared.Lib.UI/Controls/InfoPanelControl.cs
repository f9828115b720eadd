using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.UI.Controls;

public enum InfoPanelStatus
{
    Info,
    Ok,
    Success,
    Warning,
    Error
}

/// <summary>A tinted notice: a status symbol, a text and optional content at its end (e.g. a button).</summary>
public class InfoPanelControl : Border
{
    public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(nameof(Status), typeof(InfoPanelStatus), typeof(InfoPanelControl),
        new PropertyMetadata(InfoPanelStatus.Info, (d, _) => ((InfoPanelControl)d).ApplyStatus()));

    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(InfoPanelControl),
        new PropertyMetadata(string.Empty, (d, e) => ((InfoPanelControl)d)._text.Text = e.NewValue as string ?? string.Empty));

    public static readonly DependencyProperty TrailingContentProperty = DependencyProperty.Register(nameof(TrailingContent), typeof(object), typeof(InfoPanelControl),
        new PropertyMetadata(null, (d, e) => ((InfoPanelControl)d)._trailing.Content = e.NewValue));

    private readonly TextBlock _symbol = new() { FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 16, Margin = new Thickness(0, 1, 10, 0), VerticalAlignment = VerticalAlignment.Top };
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl _trailing = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Focusable = false };

    public InfoPanelControl()
    {
        Padding = new Thickness(12, 8, 12, 8);
        CornerRadius = new CornerRadius(4);
        BorderThickness = new Thickness(1);
        _text.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        var row = new DockPanel();
        DockPanel.SetDock(_symbol, Dock.Left);
        DockPanel.SetDock(_trailing, Dock.Right);
        row.Children.Add(_symbol);
        row.Children.Add(_trailing);
        row.Children.Add(_text);
        Child = row;
        ApplyStatus();
    }

    public InfoPanelStatus Status
    {
        get => (InfoPanelStatus)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public object? TrailingContent
    {
        get => GetValue(TrailingContentProperty);
        set => SetValue(TrailingContentProperty, value);
    }

    private void ApplyStatus()
    {
        (string glyph, string tone) = Status switch
        {
            InfoPanelStatus.Ok or InfoPanelStatus.Success => ("\uE930", "Success"),
            InfoPanelStatus.Warning => ("\uE7BA", "Warning"),
            InfoPanelStatus.Error => ("\uEA39", "Error"),
            _ => ("\uE946", "Info"),
        };
        _symbol.Text = glyph;
        _symbol.SetResourceReference(TextBlock.ForegroundProperty, $"InfoPanel{tone}ForegroundBrush");
        SetResourceReference(BackgroundProperty, $"InfoPanel{tone}BackgroundBrush");
        SetResourceReference(BorderBrushProperty, $"InfoPanel{tone}BorderBrush");
    }
}
