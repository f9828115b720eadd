using System.Collections;
using System.Windows.Data;

namespace MelsaRa.SafeErase.WinApp.UI.Operation;

/// <summary>
/// The operation log as a grid (status, message), used by the run view and the log window.
/// <see cref="Attach"/> takes the live row list, so rows added later show up;
/// <see cref="ProblemsOnly"/> keeps only the warnings and errors.
/// </summary>
public class OperationLogPanel : UserControl
{
    private readonly DataGrid _grid = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        HeadersVisibility = DataGridHeadersVisibility.None,
        GridLinesVisibility = DataGridGridLinesVisibility.None,
        CanUserAddRows = false,
    };

    private ListCollectionView? _view;
    private bool _problemsOnly;

    public OperationLogPanel()
    {
        _grid.Columns.Add(new DataGridTextColumn { Binding = new Binding(nameof(LogRow.Kind)), Width = DataGridLength.Auto });
        _grid.Columns.Add(new DataGridTextColumn { Binding = new Binding(nameof(LogRow.Message)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Binding = new Binding(nameof(LogRow.Status)), Width = DataGridLength.Auto });
        Content = _grid;
    }

    public void Attach(IList rows)
    {
        _view = new ListCollectionView(rows) { IsLiveFiltering = true };
        _view.LiveFilteringProperties.Add(nameof(LogRow.IsProblem));
        ApplyFilter();
        _grid.ItemsSource = _view;
    }

    public bool ProblemsOnly
    {
        get => _problemsOnly;
        set
        {
            _problemsOnly = value;
            ApplyFilter();
        }
    }

    private void ApplyFilter()
    {
        if (_view != null)
            _view.Filter = _problemsOnly ? row => row is LogRow { IsProblem: true } : null;
    }
}
