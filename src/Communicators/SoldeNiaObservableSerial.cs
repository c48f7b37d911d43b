using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;

namespace SymeBex.Extras.Communicators
{
    /// <summary>
    /// A serial port communicator whose settings tell of their changes.
    /// </summary>
    public class SoldeNiaObservableSerial : ICommunicator, INotifyPropertyChanged
    {
        private readonly SerialPort port = new SerialPort();
        private SerialAddress address;
        private bool rtsEnable;
        private bool dtrEnable;
        private bool waitForNewLine;
        private TimeSpan masterTimeout;
        private TimeSpan dataTimeout;
        private string terminator;

        /// <summary>
        /// Creates a new instance of the <see cref="SoldeNiaObservableSerial"/> class.
        /// </summary>
        /// <param name="address">The port and its baud rate.</param>
        public SoldeNiaObservableSerial(SerialAddress address)
        {
            this.address = address;
        }

        /// <inheritdoc/>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The port and its baud rate.
        /// </summary>
        public SerialAddress Address
        {
            get => address;
            set
            {
                var baudRate = BaudRate;
                if (Set(ref address, value) && baudRate != BaudRate)
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BaudRate)));
            }
        }

        /// <summary>
        /// The baud rate of the <see cref="Address"/>.
        /// </summary>
        public int BaudRate => address.BaudRate;

        /// <summary>
        /// True to enable Request To Send.
        /// </summary>
        public bool RTSEnable { get => rtsEnable; set => Set(ref rtsEnable, value); }

        /// <summary>
        /// True to enable Data Terminal Ready.
        /// </summary>
        public bool DTREnable { get => dtrEnable; set => Set(ref dtrEnable, value); }

        /// <summary>
        /// True to wait for a new line before a reply is complete.
        /// </summary>
        public bool WaitForNewLine { get => waitForNewLine; set => Set(ref waitForNewLine, value); }

        /// <summary>
        /// How long to wait for a whole reply.
        /// </summary>
        public TimeSpan MasterTimeout { get => masterTimeout; set => Set(ref masterTimeout, value); }

        /// <summary>
        /// How long to wait for the next data of a reply.
        /// </summary>
        public TimeSpan DataTimeout { get => dataTimeout; set => Set(ref dataTimeout, value); }

        /// <summary>
        /// Text that ends a message.
        /// </summary>
        public string Terminator { get => terminator; set => Set(ref terminator, value); }

        /// <summary>
        /// Opens the port of the address, or of <see cref="Address"/> if it isn't a <see cref="SerialAddress"/>.
        /// </summary>
        /// <returns>True if the port opened.</returns>
        public Task<bool> ConnectAsync(object address)
        {
            if (address is SerialAddress serialAddress)
                Address = serialAddress;

            port.PortName = Address["ComPort"];
            port.BaudRate = BaudRate;
            port.RtsEnable = RTSEnable;
            port.DtrEnable = DTREnable;

            try
            {
                port.Open();
            }
            catch (IOException)
            {
                return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// Closes the port.
        /// </summary>
        public Task DisconnectAsync()
        {
            port.Close();
            return Task.CompletedTask;
        }

        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
    }
}
