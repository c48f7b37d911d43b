namespace SymeBex.Extras.Underwater.Auxiliary
{
    /// <summary>
    /// The Skate auxiliary device.
    /// </summary>
    public class Skate : SoldeNiaDevice
    {
    }
}
