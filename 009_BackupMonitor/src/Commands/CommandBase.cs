using System;
using System.Windows.Input;

/// <summary>
/// Base of the menu and tree-browser commands (009 Commands, 008 TreeBrowser.Commands): an
/// ICommand whose Execute and CanExecute each command overrides. Declared once, in the global
/// namespace, so both programs compile the same copy.
/// </summary>
public abstract class CommandBase<T> : ICommand
{
    public event EventHandler CanExecuteChanged
    {
        add { CommandManager.RequerySuggested += value; }
        remove { CommandManager.RequerySuggested -= value; }
    }

    public abstract void Execute(object parameter);

    public abstract bool CanExecute(object parameter);
}
