using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;

namespace SymeBex.Extras.Communicators
{
    /// <summary>
    /// The serial communicators of this machine.
    /// </summary>
    public class SerialLibrary
    {
        private const int DefaultBaudRate = 9600;

        private ObservableCollection<ICommunicator> availableSerial;

        /// <summary>
        /// The one library.
        /// </summary>
        public static SerialLibrary Instance { get; } = new SerialLibrary();

        /// <summary>
        /// A <see cref="SoldeNiaObservableSerial"/> for each serial port of the machine, found when
        /// first used.
        /// </summary>
        public ObservableCollection<ICommunicator> AvailableSerial => availableSerial ?? (availableSerial =
            new ObservableCollection<ICommunicator>(SerialPort.GetPortNames()
                .Select(p => new SoldeNiaObservableSerial(new SerialAddress(p, DefaultBaudRate)))));
    }
}
