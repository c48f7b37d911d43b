namespace SymeBex.Extras.Underwater.Auxiliary
{
    /// <summary>
    /// The Sixgill auxiliary device.
    /// </summary>
    public class Sixgill : SoldeNiaDevice
    {
    }
}
