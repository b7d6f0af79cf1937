using System;
using System.Windows.Input;

namespace NexJot;

/// <summary>
/// Minimal ICommand implementation that always allows execution.
/// </summary>
internal class RelayCommand : ICommand
{
    private readonly Action _execute;
    public RelayCommand(Action execute) => _execute = execute;
    /// <summary>
    /// CanExecute never changes, so there is nothing to raise. Subscriptions are dropped rather
    /// than stored.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? _) => true;
    public void Execute(object? _) => _execute();
}
