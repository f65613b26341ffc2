/*
 * Adapts delegates to WPF's ICommand. CanExecute combines an optional PermissionCheck with the
 * constructor's predicate, Execute re-checks it before running, and CanExecuteChanged forwards to
 * CommandManager.RequerySuggested. A set PreviewAction takes the place of the main delegate.
 */
using System;
using System.Windows.Input;

namespace Almefen.Desktop.Commands;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> execute;
    private readonly Predicate<object?>? canExecute;

    public Predicate<object?>? PermissionCheck { get; set; }

    public Action<object?>? PreviewAction { get; set; }

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        this.canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
    {
        // PermissionCheck always applies, but a set PreviewAction bypasses canExecute, so a
        // command disabled by its own predicate still runs its preview.
        return (PermissionCheck == null || PermissionCheck(parameter))
                                                   && (PreviewAction != null || canExecute == null || canExecute(parameter));
    }

    public void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        // The preview replaces execute rather than running before it.
        if (PreviewAction != null)
        {
            PreviewAction(parameter);
            return;
        }

        execute(parameter);
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
