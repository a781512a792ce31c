using System.Windows.Input;

namespace FiniteSuite.Core;

/// <summary>
/// Always executable, so CanExecuteChanged is never raised.
/// </summary>
public sealed class RelayCommand(Action execute) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute();
}
