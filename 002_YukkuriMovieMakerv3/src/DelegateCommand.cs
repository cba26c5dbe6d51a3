/*
 * Adapts delegates to WPF's ICommand. Execute calls the stored action and CanExecute calls the
 * stored predicate, which is always true when none is given. The non-generic form ignores the
 * command parameter, and the generic form casts it to T in both calls.
 */
using System;
using System.Windows.Input;

namespace YukkuriMovieMaker_v3
{
    public class DelegateCommand : ICommand
    {
        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }

        public DelegateCommand(Action execute)
        {
            _execute = execute;
            _canExecute = () => true;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute();
        }

        public event EventHandler CanExecuteChanged;

        private Action _execute;
        private Func<bool> _canExecute;

        public void Execute(object parameter)
        {
            _execute();
        }
    }
    public class DelegateCommand<T> : ICommand
    {
        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }

        public DelegateCommand(Action<T> execute)
        {
            _execute = execute;
            _canExecute = x => true;
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }

        public bool CanExecute(object parameter)
        {
            // The cast throws if the parameter is of another type, or if it is null while T is a
            // value type. Execute casts the same way.
            return _canExecute((T)parameter);
        }

        public event EventHandler CanExecuteChanged;

        private Action<T> _execute;
        private Func<T, bool> _canExecute;

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }
}
