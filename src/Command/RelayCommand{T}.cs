using System;
using System.Windows.Input;

namespace SymeBex.Extras.Command
{
    /// <summary>
    /// A command that relays its parameter to an action.
    /// </summary>
    /// <typeparam name="T">Type of the command's parameter.</typeparam>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> execute;
        private readonly Func<T, bool> canExecute;

        /// <summary>
        /// Creates a new instance of the <see cref="RelayCommand{T}"/> class.
        /// </summary>
        /// <param name="execute">Runs the command.</param>
        /// <param name="canExecute">Tells whether the command can run; null if it always can.</param>
        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        /// <inheritdoc/>
        public event EventHandler CanExecuteChanged;

        /// <inheritdoc/>
        public bool CanExecute(object parameter) => canExecute?.Invoke((T)parameter) ?? true;

        /// <inheritdoc/>
        public void Execute(object parameter) => execute((T)parameter);
    }
}
