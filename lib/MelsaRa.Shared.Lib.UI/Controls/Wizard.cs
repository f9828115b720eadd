using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>How a wizard step wants the footer's buttons, applied with <see cref="WizardNavigation.UpdateWizardButtons"/>.</summary>
public class WizardStepButtons
{
    public bool PreviousVisible { get; set; }

    /// <summary>The previous button reads "Cancel" (the first step) instead of "Back".</summary>
    public bool PreviousCancel { get; set; }

    public bool NextVisible { get; set; }

    public bool NextEnabled { get; set; } = true;

    /// <summary>Content shown left of the buttons (e.g. a hint).</summary>
    public object? WizardActions { get; set; }
}

/// <summary>A wizard's footer: step content on the left, Back/Cancel and Next on the right.</summary>
public class WizardNavigation : DockPanel
{
    private readonly Button _previous = new() { MinWidth = 96, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button _next = new() { MinWidth = 96 };
    private readonly ContentControl _actions = new() { Focusable = false, VerticalAlignment = VerticalAlignment.Center };
    private string? _nextText;
    private bool _isNextDanger;

    public WizardNavigation()
    {
        LastChildFill = true;
        Margin = new Thickness(0, 12, 0, 0);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { _previous, _next } };
        SetDock(buttons, Dock.Right);
        Children.Add(buttons);
        Children.Add(_actions);
        _previous.SetResourceReference(StyleProperty, "AppSecondaryButtonStyle");
        _previous.Content = UIRes.Button_Back;
        _previous.Click += (_, _) => MovePreviousCallback?.Invoke();
        _next.Click += (_, _) => MoveNextCallback?.Invoke();
        ApplyNext();
    }

    public Action? MovePreviousCallback { get; set; }

    public Action? MoveNextCallback { get; set; }

    /// <summary>The next button's text; "Next" while null.</summary>
    public string? NextText
    {
        get => _nextText;
        set
        {
            _nextText = value;
            ApplyNext();
        }
    }

    /// <summary>Shows the next button as a dangerous action (e.g. erasing drives).</summary>
    public bool IsNextDanger
    {
        get => _isNextDanger;
        set
        {
            _isNextDanger = value;
            ApplyNext();
        }
    }

    public void UpdateWizardButtons(WizardStepButtons buttons)
    {
        _previous.Visibility = buttons.PreviousVisible ? Visibility.Visible : Visibility.Collapsed;
        _previous.Content = buttons.PreviousCancel ? UIRes.Button_Cancel : UIRes.Button_Back;
        _next.Visibility = buttons.NextVisible ? Visibility.Visible : Visibility.Collapsed;
        _next.IsEnabled = buttons.NextEnabled;
        _actions.Content = buttons.WizardActions;
    }

    private void ApplyNext()
    {
        _next.Content = _nextText ?? UIRes.Button_Next;
        _next.SetResourceReference(StyleProperty, _isNextDanger ? "AppDangerButtonStyle" : "AppPrimaryButtonStyle");
    }
}

/// <summary>The steps of a wizard in a row, the current one marked.</summary>
public class WizardStepIndicator : StackPanel
{
    private IReadOnlyList<string> _steps = [];
    private int _currentIndex;

    public WizardStepIndicator()
    {
        Orientation = Orientation.Horizontal;
    }

    public IReadOnlyList<string> Steps
    {
        get => _steps;
        set
        {
            _steps = value ?? [];
            Rebuild();
        }
    }

    public int CurrentIndex
    {
        get => _currentIndex;
        set
        {
            _currentIndex = value;
            Rebuild();
        }
    }

    private void Rebuild()
    {
        Children.Clear();
        for (int i = 0; i < _steps.Count; i++)
        {
            bool current = i == _currentIndex, done = i < _currentIndex;
            var number = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Margin = new Thickness(0, 0, 6, 0),
                Child = new TextBlock { Text = done ? "\u2713" : (i + 1).ToString(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White },
            };
            number.SetResourceReference(Border.BackgroundProperty, current || done ? "AccentBrush" : "CardStrokeBrush");
            var text = new TextBlock { Text = _steps[i], VerticalAlignment = VerticalAlignment.Center, FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 0, 16, 0) };
            text.SetResourceReference(TextBlock.ForegroundProperty, current ? "TextPrimaryBrush" : "TextSecondaryBrush");
            Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { number, text } });
        }
    }
}
