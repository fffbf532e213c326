/*
 * Wraps delegates as a WPF ICommand. With no predicate the command is always enabled; otherwise
 * the predicate decides.
 */
using System;
using System.Windows.Input;

namespace FTPit.Helpers
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _can;

        public RelayCommand(Action<object> execute, Func<object, bool> can = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _can = can;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _can == null || _can(parameter);

        public void Execute(object parameter) => _execute(parameter);

        /// <summary>
        /// CanExecuteChanged fires only when this is called, so callers must call it after any
        /// state the predicate reads changes.
        /// </summary>
        public void RaiseCanExecuteChanged() =>
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
