using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;

namespace SymeBex.Extras.Communicators
{
    /// <summary>
    /// A TCP connection to a camera that tells when its state changes.
    /// </summary>
    public class SoldeNiaObservableTCPClient : ICommunicator
    {
        /// <summary>
        /// How long a camera may take to accept the connection.
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

        private TcpClient client;
        private bool isConnected;

        /// <summary>
        /// Is fired with the new state each time the connection state changes.
        /// </summary>
        public event EventHandler<bool> IsConnectedChanged;

        /// <summary>
        /// Connects to a camera.
        /// </summary>
        /// <param name="address">The camera's <see cref="EthernetAddress"/>.</param>
        /// <returns>True if the camera accepted the connection in time.</returns>
        public async Task<bool> ConnectAsync(object address)
        {
            var ethernetAddress = (EthernetAddress)address;
            client?.Close();
            client = new TcpClient();

            var connect = client.ConnectAsync(ethernetAddress.Address, ethernetAddress.Port);
            await Task.WhenAny(connect, Task.Delay(ConnectTimeout));

            SetConnected(connect.Status == TaskStatus.RanToCompletion);
            if (!isConnected)
                client.Close();
            return isConnected;
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public Task DisconnectAsync()
        {
            client?.Close();
            client = null;
            SetConnected(false);
            return Task.CompletedTask;
        }

        private void SetConnected(bool value)
        {
            if (isConnected == value)
                return;

            isConnected = value;
            IsConnectedChanged?.Invoke(this, value);
        }
    }
}
