/*
 * Adapts delegates to WPF's ICommand so views can bind controls to view-model actions; a null
 * canExecute makes the command always executable.
 */
namespace Jalterex.Tacho.CardReader.UI
{
    using System;
    using System.Windows.Input;

    public sealed class Command : ICommand
    {
        readonly Action<object> _execute;
        readonly Func<object, bool> _canExecute;

        public event EventHandler CanExecuteChanged;

        public Command(Action<object> execute, Func<object, bool> canExecute)
        {
            // Only execute is required; canExecute may be null.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public static Command Create(Action<object> execute)
        {
            return new Command(execute, null);
        }

        /// <summary>
        /// Wraps a typed action by casting the object parameter to T, so a parameter of another
        /// type throws InvalidCastException when the command runs.
        /// </summary>
        public static Command Create<T>(Action<T> execute)
        {
            if (execute == null)
                throw new ArgumentNullException(nameof(execute));

            return new Command(x => execute((T) x), null);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
