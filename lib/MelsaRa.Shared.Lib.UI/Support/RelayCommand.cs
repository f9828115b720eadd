using System.Windows.Input;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>A command that runs an action, enabled while the optional condition holds.</summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute())
    {
    }

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}

/// <summary>A command whose action takes the command parameter as <typeparamref name="T"/>.</summary>
public class RelayCommand<T> : RelayCommand
{
    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
        : base(p => execute(p is T t ? t : default), canExecute == null ? null : p => canExecute(p is T t ? t : default))
    {
    }
}
