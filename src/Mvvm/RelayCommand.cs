using System.Windows.Input;

namespace Lanvonex.Setup.Mvvm;

// WPF command that wraps a delegate to execute and an optional delegate that decides whether it
// can execute. Re-evaluation of CanExecute is tied to the CommandManager's requery cycle.
public sealed class RelayCommand(System.Action Execute, System.Func<bool>? CanExecute = null) : ICommand {
    private readonly System.Action _execute = Execute;
    private readonly System.Func<bool>? _canExecute = CanExecute;

    /// <summary>
    /// Handlers go on the global RequerySuggested event, so CanExecute is re-queried on WPF's input
    /// and focus changes and not on changes made elsewhere.
    /// </summary>
    public event System.EventHandler? CanExecuteChanged {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no predicate, the command is always enabled.
    /// </summary>
    public bool CanExecute(object? Parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? Parameter) => _execute();

    /// <summary>
    /// Call this after state changes outside user input so bound buttons update their enabled
    /// state.
    /// </summary>
    public static void Refresh() => CommandManager.InvalidateRequerySuggested();
}
