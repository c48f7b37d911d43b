using System.Windows;

namespace SymeBex.Extras.Messaging.Interfaces
{
    /// <summary>
    /// Shows messages to the user.
    /// </summary>
    public interface IDialogService
    {
        /// <summary>
        /// Shows a message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="caption">The caption.</param>
        /// <param name="buttons">The buttons to show with it.</param>
        void Show(string message, string caption, MessageBoxButton buttons);
    }
}
