/*
 * Represents one recency bucket of report rows as a collapsible group, labelled with the bucket's
 * name and its row count. Setting IsCollapsed raises notifications for itself and for IsExpanded,
 * then passes this group to the optional callback so the owner can react to the new state.
 */
using MelsaRa.Shared.Lib.UI.Grouping;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.SafeErase.WinApp.UI.Reports;

public sealed class ReportGroupViewModel : ObservableObject
{
    private readonly Action<ReportGroupViewModel>? _collapsedChanged;
    private bool _isCollapsed;

    public ReportGroupViewModel(RecencyBucket bucket, IReadOnlyList<ReportRowViewModel> rows,
        bool isCollapsed, Action<ReportGroupViewModel>? collapsedChanged)
    {
        Bucket = bucket;
        Rows = rows;
        _isCollapsed = isCollapsed;
        _collapsedChanged = collapsedChanged;
    }

    public RecencyBucket Bucket { get; }
    public string Header => RecencyGrouping.Label(Bucket);
    public IReadOnlyList<ReportRowViewModel> Rows { get; }
    public int Count => Rows.Count;

    public bool IsCollapsed
    {
        get => _isCollapsed;
        set
        {
            // When SetProperty reports no change, return early so IsExpanded is not raised again
            // and the callback does not run for a repeated value.
            if (!SetProperty(ref _isCollapsed, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(IsExpanded));
            _collapsedChanged?.Invoke(this);
        }
    }

    public bool IsExpanded => !IsCollapsed;
    public string AccessibleName => $"{Header} ({Count})";
    public override string ToString() => AccessibleName;
}
