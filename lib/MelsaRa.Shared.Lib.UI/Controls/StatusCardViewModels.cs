using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>The symbol beside a status card's headline.</summary>
public enum StatusCardSymbol
{
    None,
    Running,
    Success,
    Warning,
    Error,
    Cancelled
}

/// <summary>
/// What a <see cref="StatusCardControl"/> shows: headline with symbol, lead and body text,
/// rows with pills, progress with facts, a primary action with alternatives, and a meta line.
/// </summary>
public class StatusCardViewModel : ObservableObject
{
    private StatusCardSymbol _symbol;
    private string _symbolToolTip = string.Empty;
    private string _headline = string.Empty;
    private string _leadText = string.Empty;
    private string _bodyText = string.Empty;
    private string _bodyActionText = string.Empty;
    private ICommand? _bodyCommand;
    private ImageSource? _illustration;
    private IReadOnlyList<StatusCardRowViewModel> _rows = [];
    private IReadOnlyList<StatusCardFactViewModel> _facts = [];
    private bool _showProgress;
    private bool _isProgressIndeterminate;
    private double _progressValue;
    private string _progressText = string.Empty;
    private string _primaryActionText = string.Empty;
    private ICommand? _primaryCommand;
    private bool _isPrimaryActionQuiet;
    private IReadOnlyList<StatusCardActionViewModel> _alternatives = [];
    private IReadOnlyList<StatusCardMenuItemViewModel> _moreActions = [];
    private object? _extraActionContent;
    private string _metaText = string.Empty;

    public StatusCardSymbol Symbol { get => _symbol; set => SetProperty(ref _symbol, value); }

    public string SymbolToolTip { get => _symbolToolTip; set => SetProperty(ref _symbolToolTip, value); }

    public string Headline { get => _headline; set => SetProperty(ref _headline, value); }

    public string LeadText { get => _leadText; set => SetProperty(ref _leadText, value); }

    public string BodyText
    {
        get => _bodyText;
        set
        {
            if (SetProperty(ref _bodyText, value ?? string.Empty))
                RaisePropertyChanged(nameof(HasBodyText));
        }
    }

    public bool HasBodyText => !string.IsNullOrEmpty(_bodyText);

    /// <summary>The link after the body text; hidden when empty.</summary>
    public string BodyActionText { get => _bodyActionText; set => SetProperty(ref _bodyActionText, value); }

    public ICommand? BodyCommand { get => _bodyCommand; set => SetProperty(ref _bodyCommand, value); }

    public ImageSource? Illustration { get => _illustration; set => SetProperty(ref _illustration, value); }

    public IReadOnlyList<StatusCardRowViewModel> Rows { get => _rows; set => SetProperty(ref _rows, value ?? []); }

    public IReadOnlyList<StatusCardFactViewModel> Facts { get => _facts; set => SetProperty(ref _facts, value ?? []); }

    public bool ShowProgress { get => _showProgress; set => SetProperty(ref _showProgress, value); }

    public bool IsProgressIndeterminate { get => _isProgressIndeterminate; set => SetProperty(ref _isProgressIndeterminate, value); }

    /// <summary>0 to 100.</summary>
    public double ProgressValue { get => _progressValue; set => SetProperty(ref _progressValue, value); }

    public string ProgressText { get => _progressText; set => SetProperty(ref _progressText, value); }

    public string PrimaryActionText { get => _primaryActionText; set => SetProperty(ref _primaryActionText, value); }

    public ICommand? PrimaryCommand { get => _primaryCommand; set => SetProperty(ref _primaryCommand, value); }

    /// <summary>Shows the primary action as a secondary button (nothing urgent to do).</summary>
    public bool IsPrimaryActionQuiet { get => _isPrimaryActionQuiet; set => SetProperty(ref _isPrimaryActionQuiet, value); }

    /// <summary>Further actions as buttons beside the primary one.</summary>
    public IReadOnlyList<StatusCardActionViewModel> Alternatives { get => _alternatives; set => SetProperty(ref _alternatives, value ?? []); }

    /// <summary>Actions in the card's "more" menu; the menu button is hidden while empty.</summary>
    public IReadOnlyList<StatusCardMenuItemViewModel> MoreActions { get => _moreActions; set => SetProperty(ref _moreActions, value ?? []); }

    /// <summary>Content shown after the actions (e.g. a switch).</summary>
    public object? ExtraActionContent { get => _extraActionContent; set => SetProperty(ref _extraActionContent, value); }

    public string MetaText { get => _metaText; set => SetProperty(ref _metaText, value); }
}

/// <summary>A labelled row with a tinted pill and a detail line.</summary>
public class StatusCardRowViewModel : ObservableObject
{
    private string _label = string.Empty;
    private string _pillText = string.Empty;
    private PillTone _tone;
    private string _detailText = string.Empty;

    public string Label { get => _label; set => SetProperty(ref _label, value); }

    public string PillText { get => _pillText; set => SetProperty(ref _pillText, value); }

    public PillTone Tone { get => _tone; set => SetProperty(ref _tone, value); }

    public string DetailText { get => _detailText; set => SetProperty(ref _detailText, value); }
}

/// <summary>A label and its value under the progress bar, e.g. "Elapsed 0:42".</summary>
public class StatusCardFactViewModel : ObservableObject
{
    private string _label = string.Empty;
    private string _value = string.Empty;

    public string Label { get => _label; set => SetProperty(ref _label, value); }

    public string Value { get => _value; set => SetProperty(ref _value, value); }
}

/// <summary>A button of the card.</summary>
public class StatusCardActionViewModel : ObservableObject
{
    private string _text = string.Empty;
    private ICommand? _command;

    public string Text { get => _text; set => SetProperty(ref _text, value); }

    public ICommand? Command { get => _command; set => SetProperty(ref _command, value); }
}

/// <summary>An entry of the card's "more" menu.</summary>
public class StatusCardMenuItemViewModel : StatusCardActionViewModel
{
}
