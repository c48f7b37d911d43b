namespace SymeBex.Extras.Messaging.Interfaces
{
    /// <summary>
    /// Gives the user help on a view.
    /// </summary>
    public interface IHelpService
    {
    }
}
