using System;

namespace SymeBex.Extras.Command
{
    /// <summary>
    /// A command without a parameter that relays to an action.
    /// </summary>
    public class RelayCommand : RelayCommand<object>
    {
        /// <summary>
        /// Creates a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">Runs the command.</param>
        /// <param name="canExecute">Tells whether the command can run; null if it always can.</param>
        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : base(_ => execute(), canExecute == null ? null : new Func<object, bool>(_ => canExecute()))
        { }
    }
}
