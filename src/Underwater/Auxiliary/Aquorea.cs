namespace SymeBex.Extras.Underwater.Auxiliary
{
    /// <summary>
    /// The Aquorea auxiliary device.
    /// </summary>
    public class Aquorea : SoldeNiaDevice
    {
    }
}
