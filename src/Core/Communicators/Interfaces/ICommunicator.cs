using System.Threading.Tasks;

namespace SymeBex.Communicators.Interfaces
{
    /// <summary>
    /// A connection to a device, e.g. a camera over TCP or a serial port.
    /// </summary>
    public interface ICommunicator
    {
        /// <summary>
        /// Connects to the device at an address.
        /// </summary>
        /// <param name="address">An <see cref="DataTypes.EthernetAddress"/> or a <see cref="DataTypes.SerialAddress"/>.</param>
        /// <returns>True if connected.</returns>
        Task<bool> ConnectAsync(object address);

        /// <summary>
        /// Closes the connection.
        /// </summary>
        Task DisconnectAsync();
    }
}
