namespace SymeBex.Extras.Underwater
{
    /// <summary>
    /// An underwater device, as created by the <see cref="DeviceFactory"/>.
    /// </summary>
    public abstract class SoldeNiaDevice
    {
    }
}
