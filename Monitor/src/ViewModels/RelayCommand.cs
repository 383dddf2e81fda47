/*
 * Adapts a typed delegate to WPF's ICommand. Without a predicate the command can always execute,
 * and CanExecuteChanged is forwarded to CommandManager.RequerySuggested, so WPF re-queries
 * whenever that fires.
 */
using System;
using System.Windows.Input;

namespace Monitor.ViewModels
{
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T> _canExecute;

        public RelayCommand(Action<T> execute) : this(execute, null)
        {
        }

        public RelayCommand(Action<T> execute, Predicate<T> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute((T) parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public void Execute(object parameter)
        {
            // The parameter is cast straight to T, so a parameter of any other type throws
            // InvalidCastException.
            _execute((T) parameter);
        }
    }
}
