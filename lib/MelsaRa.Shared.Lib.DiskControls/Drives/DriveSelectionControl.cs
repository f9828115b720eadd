using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MelsaRa.Shared.Lib.DiskControls.Drives;

/// <summary>
/// The drives and partitions to choose from (<see cref="IDriveRow"/>s): a list with check boxes,
/// sizes and free space, a usage bar per row while <see cref="ShowPartitionMap"/>, or tiles of
/// the choosable rows in the simple view. <see cref="CheckedChanged"/> follows every check.
/// </summary>
public class DriveSelectionControl : UserControl
{
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(DriveSelectionControl),
        new PropertyMetadata(null, (d, _) => ((DriveSelectionControl)d).Rebuild()));

    public static readonly DependencyProperty IsSimpleViewProperty = DependencyProperty.Register(nameof(IsSimpleView), typeof(bool), typeof(DriveSelectionControl),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((DriveSelectionControl)d).Rebuild()));

    public static readonly DependencyProperty ShowPartitionMapProperty = DependencyProperty.Register(nameof(ShowPartitionMap), typeof(bool), typeof(DriveSelectionControl),
        new PropertyMetadata(false, (d, _) => ((DriveSelectionControl)d).Rebuild()));

    public event EventHandler? CheckedChanged;

    public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

    public bool IsSimpleView { get => (bool)GetValue(IsSimpleViewProperty); set => SetValue(IsSimpleViewProperty, value); }

    public bool ShowPartitionMap { get => (bool)GetValue(ShowPartitionMapProperty); set => SetValue(ShowPartitionMapProperty, value); }

    /// <summary>Which rows the simple view shows as tiles; by default every choosable row.</summary>
    public Predicate<IDriveRow>? TileFilter { get; set; }

    private void Rebuild()
    {
        if (IsSimpleView)
        {
            var tiles = new ListBox { ItemsSource = ItemsSource, BorderThickness = new Thickness(0), ItemTemplate = TileTemplate() };
            ScrollViewer.SetHorizontalScrollBarVisibility(tiles, ScrollBarVisibility.Disabled);
            tiles.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
            tiles.Items.Filter = row => row is IDriveRow r && !r.IsHidden && (TileFilter?.Invoke(r) ?? r.HasCheckBox && !r.IsEmptyRegion);
            Content = tiles;
            return;
        }

        var view = new GridView();
        view.Columns.Add(new GridViewColumn { Width = 36, CellTemplate = CheckTemplate() });
        view.Columns.Add(new GridViewColumn { Header = "Name", Width = 280, CellTemplate = NameTemplate() });
        view.Columns.Add(Column("Volume", nameof(IDriveRow.VolumeLetter), 70));
        view.Columns.Add(Column("File system", nameof(IDriveRow.FileSystem), 90));
        view.Columns.Add(new GridViewColumn { Header = "Size", Width = 90, DisplayMemberBinding = new Binding(nameof(IDriveRow.Size)) { Converter = SizeConverter.Instance } });
        view.Columns.Add(new GridViewColumn { Header = "Free", Width = 90, DisplayMemberBinding = new Binding(nameof(IDriveRow.Free)) { Converter = SizeConverter.Instance } });
        if (ShowPartitionMap)
            view.Columns.Add(new GridViewColumn { Header = "Used", Width = 140, CellTemplate = UsageTemplate() });
        var list = new ListView { ItemsSource = ItemsSource, View = view };
        list.Items.Filter = row => row is IDriveRow r && !r.IsHidden;
        Content = list;
    }

    private static GridViewColumn Column(string header, string path, double width) => new() { Header = header, Width = width, DisplayMemberBinding = new Binding(path) };

    private DataTemplate CheckTemplate()
    {
        var box = new FrameworkElementFactory(typeof(CheckBox));
        box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(IDriveRow.Selected)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        box.SetBinding(IsEnabledProperty, new Binding(nameof(IDriveRow.IsSelectable)));
        box.SetBinding(VisibilityProperty, new Binding(nameof(IDriveRow.HasCheckBox)) { Converter = new BooleanToVisibilityConverter() });
        box.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) => CheckedChanged?.Invoke(this, EventArgs.Empty)));
        return new DataTemplate { VisualTree = box };
    }

    private static DataTemplate NameTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetBinding(MarginProperty, new Binding(nameof(IDriveRow.IsIndented)) { Converter = IndentConverter.Instance });
        var icon = new FrameworkElementFactory(typeof(Image));
        icon.SetValue(WidthProperty, 16.0);
        icon.SetValue(HeightProperty, 16.0);
        icon.SetValue(MarginProperty, new Thickness(0, 0, 6, 0));
        icon.SetBinding(Image.SourceProperty, new Binding(nameof(IDriveRow.Icon)));
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(IDriveRow.DisplayName)));
        panel.AppendChild(icon);
        panel.AppendChild(name);
        return new DataTemplate { VisualTree = panel };
    }

    private static DataTemplate UsageTemplate()
    {
        var bar = new FrameworkElementFactory(typeof(ProgressBar));
        bar.SetValue(HeightProperty, 8.0);
        bar.SetValue(WidthProperty, 120.0);
        bar.SetValue(RangeBase.MaximumProperty, 100.0);
        bar.SetBinding(RangeBase.ValueProperty, new Binding { Converter = UsageConverter.Instance });
        return new DataTemplate { VisualTree = bar };
    }

    private DataTemplate TileTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(WidthProperty, 180.0);
        panel.SetValue(MarginProperty, new Thickness(6));
        var box = new FrameworkElementFactory(typeof(CheckBox));
        box.SetBinding(ContentProperty, new Binding(nameof(IDriveRow.DisplayName)));
        box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(IDriveRow.Selected)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        box.SetBinding(IsEnabledProperty, new Binding(nameof(IDriveRow.IsSelectable)));
        box.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) => CheckedChanged?.Invoke(this, EventArgs.Empty)));
        var size = new FrameworkElementFactory(typeof(TextBlock));
        size.SetBinding(TextBlock.TextProperty, new Binding(nameof(IDriveRow.Size)) { Converter = SizeConverter.Instance });
        panel.AppendChild(box);
        panel.AppendChild(size);
        return new DataTemplate { VisualTree = panel };
    }

    private sealed class SizeConverter : IValueConverter
    {
        public static readonly SizeConverter Instance = new();
        private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not ulong bytes)
                return string.Empty;
            double size = bytes;
            int unit = 0;
            while (size >= 1024 && unit < Units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return size.ToString(unit == 0 ? "0" : "0.0", culture) + " " + Units[unit];
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    private sealed class IndentConverter : IValueConverter
    {
        public static readonly IndentConverter Instance = new();

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => new Thickness(value is true ? 20 : 0, 0, 0, 0);

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    private sealed class UsageConverter : IValueConverter
    {
        public static readonly UsageConverter Instance = new();

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is IDriveRow { Size: > 0 } row && row.UsedSpace is { } used ? used * 100.0 / row.Size : 0.0;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
