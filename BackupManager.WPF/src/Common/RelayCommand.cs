/*
 * Two ICommand implementations over delegates for WPF bindings. Both hook CanExecuteChanged to
 * CommandManager.RequerySuggested, so bound controls refresh when WPF requeries or
 * RaiseCanExecuteChanged is called. The parameterless constructors wrap into the parameter-taking
 * ones. The async command marks itself running for the whole await, so a second click is refused
 * until the task ends.
 */
using System.Windows.Input;

namespace BackupManager.WPF.Common;

/// <summary>A command over delegates; CanExecute is re-queried through CommandManager.</summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    /// <summary>
    /// The command parameter is ignored by both wrapped delegates.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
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

    /// <summary>Asks every command to re-query CanExecute.</summary>
    public static void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();

    /// <summary>
    /// With no predicate, the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}

/// <summary>A command over an async delegate; it cannot run again while a run is in progress.</summary>
public class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private bool _running;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// While a run is in progress, the predicate is not even asked.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke(parameter) ?? true);

    /// <summary>
    /// Being async void, an exception from the delegate is raised on the calling context after
    /// finally has cleared the running flag.
    /// </summary>
    public async void Execute(object? parameter)
    {
        // Checked again because Execute can be called without CanExecute being asked first.
        if (!CanExecute(parameter)) return;
        _running = true;
        // Makes bound controls re-query now, so they disable for the duration of the run.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute(parameter);
        }
        finally
        {
            _running = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
