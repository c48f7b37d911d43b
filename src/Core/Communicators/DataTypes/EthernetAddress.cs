using System.Net;

namespace SymeBex.Communicators.DataTypes
{
    /// <summary>
    /// An IP address and a port.
    /// </summary>
    public class EthernetAddress
    {
        /// <summary>
        /// Creates a new instance of the <see cref="EthernetAddress"/> class.
        /// </summary>
        public EthernetAddress(IPAddress address, int port)
        {
            Address = address;
            Port = port;
        }

        /// <summary>
        /// The IP address.
        /// </summary>
        public IPAddress Address { get; }

        /// <summary>
        /// The port.
        /// </summary>
        public int Port { get; }
    }
}
