using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.SafeErase.WinApp.UI.Privacy;

/// <summary>
/// A category row's view state: its wording, whether it is checked and enabled, and an optional status pill.
/// Rows without a <see cref="PrivacyCategory"/> carry their own <see cref="Title"/>/<see cref="Description"/>.
/// </summary>
public sealed class PrivacyRowViewModel : ObservableObject
{
    private bool _isChecked;
    private string _description;
    private PillTone _pillTone;
    /// <summary>
    /// A new row starts enabled, so callers only need to set this for rows that must be locked.
    /// </summary>
    private bool _isEnabled = true;
    /// <summary>
    /// The text starts empty rather than null, so HasPill and AccessibleHelp can read Length
    /// without a null check. For the same reason, a null must never be assigned to PillText.
    /// </summary>
    private string _pillText = string.Empty;

    public PrivacyRowViewModel(
        string title, string description, PrivacyCategory? category = null, string? browser = null)
    {
        Title = title;
        _description = description;
        // The category may be null for rows that carry only their own wording. IsRisky then reads
        // false, and Title and Description are used as given.
        Category = category;
        Browser = browser;
    }

    public PrivacyCategory? Category { get; }

    /// <summary>The browser this row is scoped to, or <c>null</c>.</summary>
    public string? Browser { get; }

    public string Title { get; }

    /// <summary>
    /// What this row does. Changing it also refreshes <see cref="AccessibleHelp"/>.
    /// </summary>
    public string Description
    {
        get => _description;
        set
        {
            // AccessibleHelp is derived from Description, so it must be re-announced whenever
            // Description actually changes. Otherwise assistive tools would keep reading the old
            // text. Setting the same value raises nothing.
            if (SetProperty(ref _description, value))
            {
                RaisePropertyChanged(nameof(AccessibleHelp));
            }
        }
    }

    /// <summary>
    /// Whether the row's <see cref="Category"/> is risky; false for a row without a category.
    /// </summary>
    public bool IsRisky => Category?.IsRisky ?? false;

    /// <summary>
    /// Whether the row is toggled on.
    /// </summary>
    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }

    /// <summary>Whether the row can be toggled; true by default.</summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }

    /// <summary>The row's pill text; empty when the row shows no pill.</summary>
    public string PillText
    {
        get => _pillText;
        set
        {
            // Both HasPill and AccessibleHelp depend on PillText, so each needs its own
            // notification. Setting the text to empty hides the pill and strips the " · " suffix
            // from AccessibleHelp.
            if (SetProperty(ref _pillText, value))
            {
                RaisePropertyChanged(nameof(HasPill));
                RaisePropertyChanged(nameof(AccessibleHelp));
            }
        }
    }

    public PillTone PillTone
    {
        get => _pillTone;
        // Changing the tone alone raises no HasPill or AccessibleHelp change, because neither
        // depends on it.
        set => SetProperty(ref _pillTone, value);
    }

    /// <summary>
    /// True iff the row carries a <see cref="PillText"/>.
    /// </summary>
    public bool HasPill => PillText.Length > 0;

    /// <summary>The description, followed by the pill text when there is one.</summary>
    public string AccessibleHelp => PillText.Length == 0 ? Description : $"{Description} · {PillText}";

    /// <summary>The row's title.</summary>
    public override string ToString()
        => Title;
}
