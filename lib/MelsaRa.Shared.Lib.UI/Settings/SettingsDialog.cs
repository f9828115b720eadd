using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support.Help;

namespace MelsaRa.Shared.Lib.UI.Settings;

/// <summary>
/// Shows a <see cref="SettingsModel"/>: the pages listed on the left by section, the chosen page
/// on the right, OK and Cancel below. Every change runs the item's setter, raises
/// <see cref="SettingsModel.Changed"/> and reads all conditions and texts again.
/// </summary>
public sealed class SettingsDialog : Window, ISettingsDialogHost
{
    private readonly SettingsModel _model;
    private readonly ListBox _pageList = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent, Width = 220 };
    private readonly ContentControl _pageHost = new() { Focusable = false };
    private readonly Button _ok = new() { Content = UIRes.Button_OK, MinWidth = 96, IsDefault = true, Margin = new Thickness(8, 0, 0, 0) };
    private readonly List<Action> _refreshers = [];
    private bool _committed;

    private SettingsDialog(SettingsModel model, Window? owner)
    {
        _model = model;
        Title = model.Title;
        Width = model.Width;
        Height = model.Height;
        MinWidth = model.MinWidth;
        MinHeight = model.MinHeight;
        ShowInTaskbar = false;
        Owner = owner;
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");

        _ok.SetResourceReference(StyleProperty, "AppPrimaryButtonStyle");
        _ok.Click += (_, _) => Close(true);
        var cancel = new Button { Content = UIRes.Button_Cancel, MinWidth = 96, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        cancel.SetResourceReference(StyleProperty, "AppSecondaryButtonStyle");
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(16), Children = { _ok, cancel } };
        if (model.HelpID > 0)
        {
            var help = new Button { Content = UIRes.Settings_Help, MinWidth = 96 };
            help.SetResourceReference(StyleProperty, "AppSecondaryButtonStyle");
            help.Click += (_, _) => HelpProviderBase.ShowOnlineHelpCallback?.Invoke(model.HelpID);
            buttons.Children.Insert(0, help);
        }

        _pageList.SelectionChanged += (_, _) => ShowPage((_pageList.SelectedItem as ListBoxItem)?.Tag as SettingsPage);
        var root = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(_pageList, Dock.Left);
        root.Children.Add(buttons);
        root.Children.Add(_pageList);
        root.Children.Add(new ScrollViewer { Content = _pageHost, Padding = new Thickness(24, 16, 24, 16), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.F1 && model.HelpID > 0)
                HelpProviderBase.ShowOnlineHelpCallback?.Invoke(model.HelpID);
        };
        model.RefreshRequested += OnRefreshRequested;
        Closed += (_, _) => model.RefreshRequested -= OnRefreshRequested;

        BuildPageList();
        SettingsPage? initial = VisiblePages().FirstOrDefault(p => p.Key == model.InitialPageKey) ?? VisiblePages().FirstOrDefault();
        _pageList.SelectedItem = _pageList.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag == initial);
        RefreshAll();
    }

    /// <summary>Shows the dialog; true when closed with OK (after <see cref="SettingsModel.Committing"/>).</summary>
    public static bool Show(SettingsModel model, Window? owner)
    {
        var dialog = new SettingsDialog(model, owner);
        dialog.ShowDialog();
        if (dialog._committed)
            return true;
        model.OnCancelled();
        return false;
    }

    public void Close(bool ok)
    {
        if (ok)
        {
            if (_model.ConfirmEnabledWhen?.Invoke() == false)
                return;
            _committed = true;
            _model.OnCommitting();
        }
        Close();
    }

    private IEnumerable<SettingsPage> VisiblePages() => _model.Pages.Where(p => p.VisibleWhen?.Invoke() != false);

    private void BuildPageList()
    {
        _pageList.Items.Clear();
        string? section = null;
        foreach (SettingsPage page in VisiblePages())
        {
            if (!string.IsNullOrEmpty(page.Section) && page.Section != section)
            {
                var header = new ListBoxItem { Content = page.Section, IsEnabled = false, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) };
                _pageList.Items.Add(header);
            }
            section = page.Section;
            _pageList.Items.Add(new ListBoxItem
            {
                Tag = page,
                Padding = new Thickness(8, 6, 8, 6),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new TextBlock { Text = page.Glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), Margin = new Thickness(0, 2, 10, 0) },
                        new TextBlock { Text = page.Title },
                    },
                },
            });
        }
    }

    private void ShowPage(SettingsPage? page)
    {
        _refreshers.Clear();
        if (page == null)
        {
            _pageHost.Content = null;
            return;
        }
        var panel = new StackPanel();
        var title = new TextBlock { Text = page.Title, FontSize = 20, Margin = new Thickness(0, 0, 0, 12) };
        title.SetResourceReference(StyleProperty, "PageTitleTextStyle");
        panel.Children.Add(title);
        foreach (SettingsBlock block in page.Blocks)
        {
            FrameworkElement view = BuildBlock(block);
            panel.Children.Add(view);
            if (block.VisibleWhen != null)
                _refreshers.Add(() => view.Visibility = block.VisibleWhen() ? Visibility.Visible : Visibility.Collapsed);
        }
        // A content block is placed once; detach it from an earlier page view first.
        _pageHost.Content = panel;
        RefreshAll();
    }

    private FrameworkElement BuildBlock(SettingsBlock block)
    {
        switch (block)
        {
            case SettingsParagraph paragraph:
                return Secondary(new TextBlock { Text = paragraph.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            case SettingsGroup group:
            {
                var items = new StackPanel();
                if (!string.IsNullOrEmpty(group.Header))
                    items.Children.Add(new TextBlock { Text = group.Header, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
                foreach (SettingsItem item in group.Items)
                    items.Children.Add(BuildItem(item));
                return Card(items);
            }
            case SettingsContentBlock content:
            {
                if (content.Content.Parent is Panel oldPanel)
                    oldPanel.Children.Remove(content.Content);
                else if (content.Content.Parent is Decorator oldDecorator)
                    oldDecorator.Child = null;
                return content.AddBorder ? Card(content.Content) : new Border { Child = content.Content, Margin = new Thickness(0, 0, 0, 12) };
            }
            case SettingsNote note:
            {
                var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
                _refreshers.Add(() =>
                {
                    SettingsNoteState state = note.State();
                    text.Text = state.Text ?? string.Empty;
                    text.Visibility = string.IsNullOrEmpty(state.Text) ? Visibility.Collapsed : Visibility.Visible;
                    text.SetResourceReference(TextBlock.ForegroundProperty, state.IsWarning ? "TextBlockWarningBrush" : "TextSecondaryBrush");
                });
                return text;
            }
            default:
                return new Border();
        }
    }

    private FrameworkElement BuildItem(SettingsItem item)
    {
        var title = new TextBlock { Text = item.Title, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var description = Secondary(new TextBlock { Text = item.Description ?? string.Empty, TextWrapping = TextWrapping.Wrap, FontSize = 12 });
        if (string.IsNullOrEmpty(item.Description))
            description.Visibility = Visibility.Collapsed;
        var explain = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };
        explain.SetResourceReference(TextBlock.ForegroundProperty, "TextBlockWarningBrush");
        var texts = new StackPanel { Children = { title, description, explain } };

        FrameworkElement? control = null;
        switch (item)
        {
            case SettingsToggle toggle:
            {
                var box = new CheckBox { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 10, 0) };
                bool updating = false;
                box.Click += (_, _) =>
                {
                    if (updating) return;
                    toggle.Setter(box.IsChecked == true);
                    _model.OnChanged(toggle.Key);
                };
                _refreshers.Add(() =>
                {
                    updating = true;
                    box.IsChecked = toggle.Getter();
                    updating = false;
                });
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
                row.Children.Add(box);
                row.Children.Add(texts);
                title.MouseLeftButtonUp += (_, _) => { if (box.IsEnabled) { box.IsChecked = box.IsChecked != true; toggle.Setter(box.IsChecked == true); _model.OnChanged(toggle.Key); } };
                AddStateRefresher(item, row, explain);
                return row;
            }
            case SettingsTextBox textBox:
            {
                var box = new TextBox { MinWidth = 240, MaxLength = textBox.MaxLength, Margin = new Thickness(0, 4, 0, 0), ToolTip = textBox.Placeholder };
                bool updating = false;
                box.TextChanged += (_, _) =>
                {
                    if (updating || box.Text == (textBox.Getter() ?? string.Empty)) return;
                    textBox.Setter(box.Text);
                    _model.OnChanged(textBox.Key);
                };
                _refreshers.Add(() =>
                {
                    if (box.IsKeyboardFocused) return;
                    updating = true;
                    box.Text = textBox.Getter() ?? string.Empty;
                    updating = false;
                });
                texts.Children.Add(box);
                control = texts;
                break;
            }
            case SettingsChoice choice:
            {
                var combo = new ComboBox { MinWidth = 200, Margin = new Thickness(0, 4, 0, 0), DisplayMemberPath = "Text" };
                foreach (var option in choice.Options)
                    combo.Items.Add(new ChoiceOption(option.Value, option.Text));
                bool updating = false;
                combo.SelectionChanged += (_, _) =>
                {
                    if (updating || combo.SelectedItem is not ChoiceOption selected) return;
                    choice.Setter(selected.Value);
                    _model.OnChanged(choice.Key);
                };
                _refreshers.Add(() =>
                {
                    updating = true;
                    object? value = choice.Getter();
                    combo.SelectedItem = combo.Items.OfType<ChoiceOption>().FirstOrDefault(o => Equals(o.Value, value))
                        ?? combo.Items.OfType<ChoiceOption>().FirstOrDefault(o => Equals(o.Value, choice.FallbackValue));
                    updating = false;
                });
                texts.Children.Add(combo);
                control = texts;
                break;
            }
            case SettingsAction action:
            {
                var state = Secondary(new TextBlock { TextWrapping = TextWrapping.Wrap });
                var button = new Button { Content = action.ButtonText, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
                button.SetResourceReference(StyleProperty, "AppSecondaryButtonStyle");
                button.Click += (_, _) =>
                {
                    action.Invoke?.Invoke(this);
                    _model.OnChanged(action.Key);
                };
                _refreshers.Add(() => state.Text = action.Describe?.Invoke() ?? string.Empty);
                texts.Children.Insert(2, state);
                texts.Children.Add(button);
                control = texts;
                break;
            }
            case SettingsInfo info:
            {
                var value = new TextBox { IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent, TextWrapping = TextWrapping.Wrap };
                _refreshers.Add(() => value.Text = info.Describe?.Invoke() ?? string.Empty);
                texts.Children.Insert(2, value);
                control = texts;
                break;
            }
        }
        var holder = new Border { Child = control ?? texts, Margin = new Thickness(0, 0, 0, 10) };
        AddStateRefresher(item, holder, explain);
        return holder;
    }

    private void AddStateRefresher(SettingsItem item, FrameworkElement view, TextBlock explain) => _refreshers.Add(() =>
    {
        view.Visibility = item.VisibleWhen?.Invoke() == false ? Visibility.Collapsed : Visibility.Visible;
        view.IsEnabled = item.EnabledWhen?.Invoke() != false;
        string? text = item.Explain?.Invoke();
        explain.Text = text ?? string.Empty;
        explain.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    });

    private void OnRefreshRequested(object? sender, EventArgs e) => RefreshAll();

    private void RefreshAll()
    {
        foreach (Action refresh in _refreshers.ToList())
            refresh();
        _ok.IsEnabled = _model.ConfirmEnabledWhen?.Invoke() != false;
    }

    private static T Secondary<T>(T text) where T : TextBlock
    {
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        return text;
    }

    private static Border Card(UIElement child)
    {
        var card = new Border { Child = child, Padding = new Thickness(16, 12, 16, 4), Margin = new Thickness(0, 0, 0, 12), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4) };
        card.SetResourceReference(Border.BorderBrushProperty, "CardStrokeBrush");
        card.SetResourceReference(Border.BackgroundProperty, "CardBackgroundBrush");
        return card;
    }

    private sealed record ChoiceOption(object Value, string Text);
}
