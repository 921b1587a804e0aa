/*
 * Wraps a delegate as a WPF ICommand, with an optional predicate that can disable it. Every
 * instance forwards its CanExecuteChanged subscriptions to one static event, so a single
 * RaiseRequerySuggested call makes every bound control re-query CanExecute on every command.
 */
using System;
using System.Windows.Input;

namespace GenericClient.Interfaces
{
    /// <summary>
    /// A command that runs a delegate. Its CanExecute is queried again whenever RequerySuggested
    /// is raised; the program raises it as WPF's CommandManager suggests a requery.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public static event EventHandler RequerySuggested;

        public static void RaiseRequerySuggested()
        {
            // The handler is copied to a local first, so one removed between the null check and
            // the call is still invoked rather than found null; the sender is null because the
            // event is static.
            EventHandler handler = RequerySuggested;
            if (handler != null)
                handler(null, EventArgs.Empty);
        }

        public event EventHandler CanExecuteChanged
        {
            add { RequerySuggested += value; }
            remove { RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // Without a predicate the command is always enabled, whatever the parameter.
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
