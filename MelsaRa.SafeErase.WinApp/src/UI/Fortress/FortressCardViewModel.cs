/*
 * A view model for one card: the icon, the title and up to three commands are fixed at
 * construction, and the text, pill, details, action state, busy flag and hint raise change
 * notifications when set. HasDetails, HasSecondary and HasTertiary have no fields of their own.
 * They are re-raised by hand whenever the property they depend on actually changes.
 */
using System.Windows.Input;
using System.Windows.Media;

using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.SafeErase.WinApp.UI.Fortress;

/// <summary>
/// ToString joins the pair as "Label: Value". For example, ("Disks", "3") gives "Disks: 3".
/// </summary>
public sealed record FortressDetail(string Label, string Value)
{
	public override string ToString() => Label + ": " + Value;
}

public sealed class FortressCardViewModel : ObservableObject
{
	private string _text;
	private string _pillText = string.Empty;
	private PillTone _pillTone;
	/// <summary>
	/// Starts as an empty array, so HasDetails is false before any details are assigned.
	/// </summary>
	private IReadOnlyList<FortressDetail> _details = Array.Empty<FortressDetail>();
	private string _actionText = string.Empty;
	private FortressActionKind _actionKind;
	private bool _isActionEnabled = true;
	/// <summary>
	/// Starts as null. HasSecondary treats null and empty text alike.
	/// </summary>
	private string _secondaryText;
	private bool _isBusy;
	private string _hint = string.Empty;
	private string _tertiaryText;

	public FortressCardViewModel(
		string icon,
		string title,
		string text,
		ICommand action,
		ICommand secondaryAction = null,
		ICommand tertiaryAction = null)
	{
		// The icon is resolved once from its key and is get-only, so a different icon needs a new
		// card.
		Icon = UiIcons.Get(icon);
		Title = title;
		_text = text;
		Action = action;
		SecondaryAction = secondaryAction;
		TertiaryAction = tertiaryAction;
	}

	public ImageSource Icon { get; }

	public string Title { get; }

	public string Text
	{
		get => _text;
		set => SetProperty(ref _text, value);
	}

	public ICommand Action { get; }

	public ICommand SecondaryAction { get; }

	public ICommand TertiaryAction { get; }

	public string PillText
	{
		get => _pillText;
		set => SetProperty(ref _pillText, value);
	}

	public PillTone PillTone
	{
		get => _pillTone;
		set => SetProperty(ref _pillTone, value);
	}

	public IReadOnlyList<FortressDetail> Details
	{
		get => _details;
		set
		{
			// HasDetails is computed, so its notification is raised here, and only when
			// SetProperty reports a real change.
			if (SetProperty(ref _details, value))
				RaisePropertyChanged(nameof(HasDetails));
		}
	}

	public bool HasDetails => Details.Count > 0;

	public string ActionText
	{
		get => _actionText;
		set => SetProperty(ref _actionText, value);
	}

	public FortressActionKind ActionKind
	{
		get => _actionKind;
		set => SetProperty(ref _actionKind, value);
	}

	public bool IsActionEnabled
	{
		get => _isActionEnabled;
		set => SetProperty(ref _isActionEnabled, value);
	}

	public string SecondaryText
	{
		get => _secondaryText;
		set
		{
			if (SetProperty(ref _secondaryText, value))
				RaisePropertyChanged(nameof(HasSecondary));
		}
	}

	/// <summary>
	/// Both a label and a command are required. Because SecondaryAction is fixed in the
	/// constructor, a card built without one never shows a secondary action, whatever its text.
	/// </summary>
	public bool HasSecondary => !string.IsNullOrEmpty(SecondaryText) && SecondaryAction != null;

	public string TertiaryText
	{
		get => _tertiaryText;
		set
		{
			if (SetProperty(ref _tertiaryText, value))
				RaisePropertyChanged(nameof(HasTertiary));
		}
	}

	public bool HasTertiary => !string.IsNullOrEmpty(TertiaryText) && TertiaryAction != null;

	public string Hint
	{
		get => _hint;
		set => SetProperty(ref _hint, value);
	}

	public bool IsBusy
	{
		get => _isBusy;
		set => SetProperty(ref _isBusy, value);
	}

	/// <summary>
	/// For example, Title "Logs" and PillText "Saved" give "Logs, Saved". An empty pill gives just
	/// "Logs".
	/// </summary>
	public override string ToString() => PillText.Length > 0 ? $"{Title}, {PillText}" : Title;
}
