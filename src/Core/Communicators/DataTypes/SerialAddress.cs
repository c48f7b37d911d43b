namespace SymeBex.Communicators.DataTypes
{
    /// <summary>
    /// A serial port and its baud rate.
    /// </summary>
    public class SerialAddress
    {
        private readonly string portDescription;
        private readonly string comPort;

        /// <summary>
        /// Creates a new instance of the <see cref="SerialAddress"/> class.
        /// </summary>
        /// <param name="portDescription">Description of the port, e.g. "USB Serial Port (COM3)", or the port name itself.</param>
        /// <param name="baudRate">Baud rate.</param>
        public SerialAddress(string portDescription, int baudRate)
        {
            this.portDescription = portDescription;
            BaudRate = baudRate;

            // The port is the name in the description's last brackets, else the whole description.
            var open = portDescription.LastIndexOf('(');
            var close = portDescription.LastIndexOf(')');
            comPort = open >= 0 && close > open ? portDescription.Substring(open + 1, close - open - 1) : portDescription;
        }

        /// <summary>
        /// The baud rate.
        /// </summary>
        public int BaudRate { get; }

        /// <summary>
        /// Gets a part of the address: "ComPort" or "PortDescription".
        /// </summary>
        public string this[string part] => part == "ComPort" ? comPort : part == "PortDescription" ? portDescription : null;
    }
}
