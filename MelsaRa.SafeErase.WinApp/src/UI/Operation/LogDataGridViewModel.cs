using System.Collections.ObjectModel;
using System.Windows.Threading;
using static MelsaRa.SafeErase.Function.Orchestration.Controller.EngineProgressEventArgs;

namespace MelsaRa.SafeErase.WinApp.UI.Operation;

/// <summary>One line of the operation log.</summary>
public sealed class LogRow : INotifyPropertyChanged
{
    private string _message;
    private string _status;
    private LogEntryKind _kind;

    public LogRow(LogEntryKind kind, string message, string status = "")
    {
        _kind = kind;
        _message = message;
        _status = status;
    }

    public LogEntryKind Kind { get => _kind; set => Set(ref _kind, value, nameof(Kind)); }
    public string Message { get => _message; set => Set(ref _message, value, nameof(Message)); }
    public string Status { get => _status; set => Set(ref _status, value, nameof(Status)); }

    /// <summary>Warnings and errors: the rows the "problems only" filter keeps.</summary>
    public bool IsProblem => Kind is LogEntryKind.Warning or LogEntryKind.Error;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value, string name)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        if (name == nameof(Kind)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsProblem)));
    }
}

/// <summary>
/// The rows of the operation log, shared by the run view and the log window. Engine progress
/// arrives often; its rows are collected and put on <see cref="LogMessages"/> in batches on the UI
/// thread, and <see cref="FlushPendingUpdates"/> puts them there at once.
/// </summary>
public sealed class LogDataGridViewModel
{
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly List<(EngineProgress? Progress, LogRow? Row)> _pending = [];
    private bool _flushQueued;
    // The engine's DataGridNextRowIsNewRow tells about the row after its message: false lets the
    // next message replace this one (a running item's row by its outcome).
    private bool _nextRowIsNewRow = true;

    public ObservableCollection<LogRow> LogMessages { get; } = [];

    /// <summary>Adds an information line.</summary>
    public void AddRow(string message) => Enqueue(null, new LogRow(LogEntryKind.Info, message));

    /// <summary>Adds a line that reports success (Ok) or a problem (Error).</summary>
    public void UpdateLogDatagridRow(string message, bool success)
        => Enqueue(null, new LogRow(success ? LogEntryKind.Ok : LogEntryKind.Error, message));

    /// <summary>
    /// Adds the engine's log line, or updates the last line when the engine continues it
    /// (<see cref="EngineProgress.DataGridNextRowIsNewRow"/> false).
    /// </summary>
    public void UpdateLogDatagridRow(EngineProgress progress)
    {
        if (string.IsNullOrEmpty(progress.DataGridLogMessage)) return;
        Enqueue(progress, null);
    }

    public void FlushPendingUpdates()
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(FlushPendingUpdates);
            return;
        }

        List<(EngineProgress? Progress, LogRow? Row)> pending;
        lock (_pending)
        {
            pending = [.. _pending];
            _pending.Clear();
            _flushQueued = false;
        }

        foreach (var (progress, row) in pending)
        {
            if (row != null)
            {
                LogMessages.Add(row);
                // A row of its own is never replaced by the engine's next message.
                _nextRowIsNewRow = true;
                continue;
            }

            var kind = !progress!.Result ? LogEntryKind.Error : progress.IsWarning ? LogEntryKind.Warning : LogEntryKind.Ok;
            if (!_nextRowIsNewRow && LogMessages.Count > 0)
            {
                var last = LogMessages[^1];
                last.Message = progress.DataGridLogMessage;
                last.Status = progress.DataGridStatusMessage ?? string.Empty;
                last.Kind = kind;
            }
            else
            {
                LogMessages.Add(new LogRow(kind, progress.DataGridLogMessage, progress.DataGridStatusMessage ?? string.Empty));
            }
            _nextRowIsNewRow = progress.DataGridNextRowIsNewRow;
        }
    }

    private void Enqueue(EngineProgress? progress, LogRow? row)
    {
        lock (_pending)
        {
            _pending.Add((progress, row));
            if (_flushQueued) return;
            _flushQueued = true;
        }
        _dispatcher.BeginInvoke(FlushPendingUpdates, DispatcherPriority.Background);
    }
}
