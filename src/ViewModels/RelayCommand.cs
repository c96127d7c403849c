/*
 * Wraps delegates as a WPF ICommand; with no predicate it is always executable, and
 * CanExecuteChanged fires only when the owner calls RaiseCanExecuteChanged.
 */
using System.Windows.Input;

namespace FenroNor.PlantToolsLogWatcher.App.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public event EventHandler? CanExecuteChanged;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        if (execute is null) throw new ArgumentNullException(nameof(execute));
        // The parameterless delegates are adapted by discarding the command parameter.
        _execute = _ => execute();
        _canExecute = canExecute is null ? null : _ => canExecute();
    }

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    /// <summary>
    /// Runs the action without checking CanExecute itself.
    /// </summary>
    public void Execute(object? parameter) => _execute(parameter);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
