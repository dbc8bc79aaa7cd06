/*
 * Commands that run a Task-returning method; the parameter is handed on as T.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace CalneZa.Model
{
    public interface IDSAsyncCommand : ICommand
    {
    }

    public interface IDSAsyncCommand<T> : ICommand
    {
    }

    public class DSAsyncCommand : IDSAsyncCommand
    {
        readonly Func<Task> _execute;

        public event EventHandler CanExecuteChanged;

        public DSAsyncCommand(Func<Task> execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute().FireAndForgetAsync();
        }
    }

    public class DSAsyncCommand<T> : IDSAsyncCommand<T>
    {
        readonly Func<T, Task> _execute;
        readonly Func<object, bool> _canExecute;

        public event EventHandler CanExecuteChanged;

        public DSAsyncCommand(Func<T, Task> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute?.Invoke(parameter) ?? true;
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter).FireAndForgetAsync();
        }
    }
}
