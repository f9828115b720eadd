using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>An indeterminate busy indicator: a turning arc, running while visible.</summary>
public class ProgressRing : Viewbox
{
    private readonly RotateTransform _rotation = new();
    private readonly DoubleAnimation _spin = new(0, 360, new Duration(TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever };

    public ProgressRing()
    {
        Width = Height = 16;
        var arc = new Path
        {
            Data = Geometry.Parse("M 8,1 A 7,7 0 1 1 1,8"),
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            RenderTransform = _rotation,
            RenderTransformOrigin = new Point(0.5, 0.5),
            Width = 16,
            Height = 16,
        };
        arc.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
        Child = new Canvas { Width = 16, Height = 16, Children = { arc } };
        IsVisibleChanged += (_, _) => _rotation.BeginAnimation(RotateTransform.AngleProperty, IsVisible ? _spin : null);
    }
}
