using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>A tile on a dashboard: icon, title, description, and the command a click runs.</summary>
public class ActionCardViewModel : ObservableObject
{
    private ImageSource? _icon;
    private string _title = string.Empty;
    private string _description = string.Empty;
    private ICommand? _command;
    private bool _isEnabled = true;
    private bool _isTrialRestricted;
    private string? _toolTip;

    public ImageSource? Icon { get => _icon; set => SetProperty(ref _icon, value); }

    public string Title { get => _title; set => SetProperty(ref _title, value); }

    public string Description { get => _description; set => SetProperty(ref _description, value); }

    public ICommand? Command { get => _command; set => SetProperty(ref _command, value); }

    public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value); }

    /// <summary>Marks the tile as not part of the trial version (the click then explains that).</summary>
    public bool IsTrialRestricted { get => _isTrialRestricted; set => SetProperty(ref _isTrialRestricted, value); }

    public string? ToolTip { get => _toolTip; set => SetProperty(ref _toolTip, value); }
}
