using System;
using System.Windows.Input;

namespace ChannelProfileConfig
{
    public class RelayCommand : ICommand
    {
        readonly Action<object> _execute;        // delegate the command executes
        readonly Predicate<object> _canExecute; // delegate that decides whether the command can be executed

        // Initializes a new instance of the RelayCommand class
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            // A null execute is not checked here and only fails when Execute is called.
            _execute = execute;
            _canExecute = canExecute;
        }

        // Determines whether the command can be executed
        public bool CanExecute(object parameter)
        {
            // Without a predicate the command can always run.
            return _canExecute == null || _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Subscribe command requery to internal WPF CommandManager
            add { CommandManager.RequerySuggested += value; }
            // Unsubscribe command requery to internal WPF CommandManager
            remove { CommandManager.RequerySuggested -= value; }
        }

        // Executes the command
        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
