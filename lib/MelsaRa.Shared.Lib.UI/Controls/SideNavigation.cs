using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>
/// The program's shell: a navigation pane on the left (items, then <see cref="FooterContent"/>)
/// and the selected item's content on the right. Items of level 1 belong to the group item
/// (level 0) whose <see cref="SideNavigationTabItem.GroupKey"/> they name and show only while
/// that group or one of its items is selected. The pane can be collapsed.
/// </summary>
public class SideNavigationTabControl : TabControl
{
    public static readonly DependencyProperty FooterContentProperty = DependencyProperty.Register(nameof(FooterContent), typeof(object), typeof(SideNavigationTabControl));

    public static readonly DependencyProperty IsCollapsedProperty = DependencyProperty.Register(nameof(IsCollapsed), typeof(bool), typeof(SideNavigationTabControl),
        new PropertyMetadata(false, (d, _) => ((SideNavigationTabControl)d).IsCollapsedChanged?.Invoke(d, EventArgs.Empty)));

    public static readonly RoutedUICommand ToggleCollapsedCommand = new("Toggle", nameof(ToggleCollapsedCommand), typeof(SideNavigationTabControl));

    static SideNavigationTabControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SideNavigationTabControl), new FrameworkPropertyMetadata(typeof(SideNavigationTabControl)));
    }

    public SideNavigationTabControl()
    {
        CommandBindings.Add(new CommandBinding(ToggleCollapsedCommand, (_, _) => IsCollapsed = !IsCollapsed));
    }

    public event EventHandler? IsCollapsedChanged;

    public object? FooterContent
    {
        get => GetValue(FooterContentProperty);
        set => SetValue(FooterContentProperty, value);
    }

    public bool IsCollapsed
    {
        get => (bool)GetValue(IsCollapsedProperty);
        set => SetValue(IsCollapsedProperty, value);
    }

    protected override DependencyObject GetContainerForItemOverride() => new SideNavigationTabItem();

    protected override bool IsItemItsOwnContainerOverride(object item) => item is SideNavigationTabItem;

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        UpdateChildVisibility();
    }

    /// <summary>Shows the items of the selected group and hides those of the other groups.</summary>
    public void UpdateChildVisibility()
    {
        var items = Items.OfType<SideNavigationTabItem>().ToList();
        var selected = SelectedItem as SideNavigationTabItem;
        string? openGroup = selected == null ? null : selected.NavigationLevel == 0 ? selected.GroupKey : selected.ParentGroupKey;
        foreach (SideNavigationTabItem item in items.Where(i => i.NavigationLevel > 0 && !string.IsNullOrEmpty(i.ParentGroupKey)))
        {
            bool groupVisible = items.Any(g => g.NavigationLevel == 0 && g.GroupKey == item.ParentGroupKey && g.Visibility == Visibility.Visible);
            item.Visibility = groupVisible && item.ParentGroupKey == openGroup ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}

/// <summary>An item of the <see cref="SideNavigationTabControl"/>.</summary>
public class SideNavigationTabItem : TabItem
{
    static SideNavigationTabItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SideNavigationTabItem), new FrameworkPropertyMetadata(typeof(SideNavigationTabItem)));
    }

    /// <summary>The program's name for the page (its header while none is set).</summary>
    public string? NavKey { get; set; }

    /// <summary>Set on a group item (level 0): the key its items name as <see cref="ParentGroupKey"/>.</summary>
    public string? GroupKey { get; set; }

    public static readonly DependencyProperty NavigationLevelProperty = DependencyProperty.Register(nameof(NavigationLevel), typeof(int), typeof(SideNavigationTabItem));

    /// <summary>0 for a top item, 1 for an item of a group.</summary>
    public int NavigationLevel { get => (int)GetValue(NavigationLevelProperty); set => SetValue(NavigationLevelProperty, value); }

    public string? ParentGroupKey { get; set; }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        Header ??= NavKey;
    }
}

/// <summary>
/// A page in the shell: a header with back button, title, optional description, corner content
/// and the toolbar; the page below.
/// </summary>
public class TabItemContentControl : ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(TabItemContentControl));
    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(nameof(Description), typeof(string), typeof(TabItemContentControl));
    public static readonly DependencyProperty ShowDescriptionProperty = DependencyProperty.Register(nameof(ShowDescription), typeof(bool), typeof(TabItemContentControl), new PropertyMetadata(true));
    public static readonly DependencyProperty BackCommandProperty = DependencyProperty.Register(nameof(BackCommand), typeof(ICommand), typeof(TabItemContentControl));
    public static readonly DependencyProperty HeaderCornerContentProperty = DependencyProperty.Register(nameof(HeaderCornerContent), typeof(object), typeof(TabItemContentControl));
    public static readonly DependencyProperty ToolbarContentProperty = DependencyProperty.Register(nameof(ToolbarContent), typeof(object), typeof(TabItemContentControl));

    static TabItemContentControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TabItemContentControl), new FrameworkPropertyMetadata(typeof(TabItemContentControl)));
    }

    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string? Description { get => (string?)GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }

    public bool ShowDescription { get => (bool)GetValue(ShowDescriptionProperty); set => SetValue(ShowDescriptionProperty, value); }

    /// <summary>The header's back button runs it; hidden while null.</summary>
    public ICommand? BackCommand { get => (ICommand?)GetValue(BackCommandProperty); set => SetValue(BackCommandProperty, value); }

    /// <summary>Content at the header's right end, e.g. a banner.</summary>
    public object? HeaderCornerContent { get => GetValue(HeaderCornerContentProperty); set => SetValue(HeaderCornerContentProperty, value); }

    /// <summary>The page's own actions (e.g. a row of toolbar buttons), in the header before the corner content.</summary>
    public object? ToolbarContent { get => GetValue(ToolbarContentProperty); set => SetValue(ToolbarContentProperty, value); }
}

/// <summary>
/// The toolbar at the top of each page: the company logo (a DataTemplate looked up by
/// <see cref="CompanyLogoTemplateKey"/>) and a corner for content such as the trial bar.
/// </summary>
public class AppToolbarControl : Control
{
    public static readonly DependencyProperty CornerContentProperty = DependencyProperty.Register(nameof(CornerContent), typeof(object), typeof(AppToolbarControl));

    public static readonly RoutedUICommand CompanyLogoCommand = new("Company", nameof(CompanyLogoCommand), typeof(AppToolbarControl));

    static AppToolbarControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(AppToolbarControl), new FrameworkPropertyMetadata(typeof(AppToolbarControl)));
    }

    public AppToolbarControl()
    {
        CommandBindings.Add(new CommandBinding(CompanyLogoCommand, (_, e) => CompanyLogoClicked?.Invoke(this, e)));
    }

    /// <summary>Resource key of the logo's DataTemplate, for every toolbar.</summary>
    public static string? CompanyLogoTemplateKey { get; set; }

    public static event EventHandler? CompanyLogoClicked;

    /// <summary>Raised by every toolbar once its template is applied (sender: the toolbar).</summary>
    public static event EventHandler? TemplateApplied;

    public object? CornerContent { get => GetValue(CornerContentProperty); set => SetValue(CornerContentProperty, value); }

    public DataTemplate? CompanyLogoTemplate => CompanyLogoTemplateKey == null ? null : TryFindResource(CompanyLogoTemplateKey) as DataTemplate;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Logo") is ContentControl logo)
            logo.ContentTemplate = CompanyLogoTemplate;
        TemplateApplied?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Buttons for a page's toolbar: a glyph (Segoe MDL2 Assets) with a text.</summary>
public static class AppToolbarActions
{
    public static Button CreateButton(string glyph, string text)
    {
        var button = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
                },
            },
            Margin = new Thickness(4, 0, 0, 0),
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "AppToolbarButtonStyle");
        return button;
    }

    public static FrameworkElement CreateRow(params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (Button button in buttons)
            row.Children.Add(button);
        return row;
    }
}
