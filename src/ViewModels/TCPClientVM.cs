using System;
using System.Linq;
using System.Windows;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SymeBex.Extras.Attributes;
using SymeBex.Extras.Command;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Extras.IOC;
using SymeBex.Settings.Interfaces;
using SymeBex.Extras.Messaging.Interfaces;
using SymeBex.Settings;
using SymeBex.Models;
using SymeBex.Extras.Communicators;

namespace SymeBex.Extras.ViewModels
{
    /// <summary>
	/// A ViewModel for a TCP Client (Cameras)
	/// </summary>
	/// <seealso cref="SymeBex.Extras.ViewModels.SoldeNiaBaseVM" />
	public class TCPClientVM : SoldeNiaBaseVM
    {
        /// <summary>
        /// Every camera connection, whether by address or by resolved name, uses this fixed port.
        /// </summary>
        private const int Port = 8888;

        /// <summary>
        /// Creates a new instance of the <see cref="TCPClientVM"/> class
        /// </summary>
		public TCPClientVM(SoldeNiaObservableTCPClient communicator, ISettingsService settings, 
						   IDialogService dialog, IHelpService help)
			: base (settings, string.Empty, dialog, help, false)
		{
			this.communicator = communicator;
			// The communicator reports true or false; the null in-progress state is set only by
			// this view model.
			communicator.IsConnectedChanged += (s, e) => IsConnected = e;
		}
		//====================


		//====================
		// FIELDS
		//--------------------
		private readonly ICommunicator communicator;

		/// <summary>
		/// The placeholder "IP" contains no dot, so connecting without editing it takes the
		/// name-lookup path.
		/// </summary>
		private string ipAddress = "IP";
		private bool? isConnected = false;

		private RelayCommand connectCmd;
        private RelayCommand<EthernetAddress> connectToCameraCmd;
		private RelayCommand disconnectCmd;
		//====================


		//====================
		// PROPS
		//--------------------
		/// <summary>
		/// Command for connecting to the Rayfin (will try connecting to the last known working address/port)
		/// </summary>
		public RelayCommand ConnectCmd => connectCmd ?? (connectCmd = new RelayCommand(Connect, () => !IsConnected ?? false));

        /// <summary>
        /// Command for connecting to a camera at a given address.
        /// </summary>
        public RelayCommand<EthernetAddress> ConnectToCameraCmd => connectToCameraCmd ?? (connectToCameraCmd = new RelayCommand<EthernetAddress>(a => Connect(a), a => !IsConnected ?? false));

        /// <summary>
        /// Command for disconnecting from the camera
        /// </summary>
        public RelayCommand DisconnectCmd => disconnectCmd ?? (disconnectCmd = new RelayCommand(Disconnect, () => IsConnected ?? false));

        /// <summary>
        /// The IP Address of the Rayfin
        /// </summary>
        [Savable]
		public string IPAddress
		{
			get { return ipAddress; }
			set { Set(ref ipAddress, value); }
		}

		/// <summary>
		/// True if connected/connecting, false if not
		/// </summary>
		[Savable]
		public bool? IsConnected
		{
			get => isConnected;
			private set
			{
				// Set returns true only when the value changed, so listeners are not told about
				// repeated identical states; the in-progress null is passed on as false.
				if (Set(ref isConnected, value))
					IsConnectedChanged?.Invoke(this, value ?? false);
			}
		}
		//====================


		//====================
		// METHODS
		//--------------------
		public override void LoadSettings()
		{
			// The task is not awaited, so errors inside it are not seen by the caller.
			LoadSettingsAsync();
		}

        /// <summary>
        /// Loads settings from the settings file asynchronously.
        /// </summary>
        /// <returns>Task.</returns>
        public override async Task LoadSettingsAsync()
		{
			if (settings.TryLoad("IPAddress", out string tmpIP))
			{
				IPAddress = tmpIP;
			}

			if (settings.TryLoad("IsConnected", out bool tmpEnabled))
			{
				// A saved IsConnected of true reconnects automatically, but only when an address
				// was also restored.
				if (tmpEnabled && !string.IsNullOrEmpty(IPAddress))
				{
					Connect();
				}
			}
		}
		//====================


		//====================
		// EVENTS
		//--------------------

        /// <summary>
        /// Event is fired when the connection state of the camera changes.
        /// </summary>
        public event EventHandler<bool> IsConnectedChanged;

		//--------------------


		//====================
		// ACTIONS
		//--------------------
		private async void Connect()
		{
			// Only text with a dot that parses as an IP address connects directly; anything else
			// is treated as a device name and resolved through DNS.
			if (IPAddress.Contains(".") && System.Net.IPAddress.TryParse(IPAddress, out IPAddress ipAddress))
			{
				Connect(new EthernetAddress(ipAddress, Port));
				return;
			}

			try
			{
				IsConnected = null;

				// Attempt looking-up the IP from the SoldeNiaRayfin network name, adding the prefix to a
				// bare device name
				if (!IPAddress.ToLower().StartsWith("soldeniarayfin"))
				{
					IPAddress = "SoldeNiaRayfin" + IPAddress;
				}
				var hostEntry = await Dns.GetHostEntryAsync(IPAddress);
				// Only the first resolved address is tried; an empty list throws into the catch
				// below.
				Connect(new EthernetAddress(hostEntry.AddressList.First(), Port));
			}
			catch
			{
				Dialog.Show($"{IPAddress} is invalid", "SoldeNia", MessageBoxButton.OK);
				IsConnected = false;
				return;
			}
		}

        /// <summary>
        /// Connects to a camera with an IP Address on a port.
        /// </summary>
        private async void Connect(EthernetAddress address)
		{
			if (address == null) return;

			// Only a true state is rejected here; a null state set by the name lookup does not
			// block this call.
			if (IsConnected == true)
			{
				Dialog.Show("Connection already in progress, please wait.", "SoldeNia", MessageBoxButton.OK);
				return;
			}

			IsConnected = null;
			// After a successful name lookup the resolved numeric address replaces the typed name.
			IPAddress = address.Address.ToString();

			if (communicator == null)
			{
				IsConnected = false;
			}
			else
			{
				IsConnected = await communicator.ConnectAsync(address);
			}

			// Any result other than true, including a missing communicator, shows the error and
			// leaves the state false.
			if (IsConnected != true)
			{
				Dialog.Show($"Could not connect to {IPAddress} @ {Port}", "SoldeNia", MessageBoxButton.OK);
				IsConnected = false;
			}
		}

        /// <summary>
        /// Closes any open connections to cameras.
        /// </summary>
        private void Disconnect()
		{
			communicator.DisconnectAsync();
		}
		//--------------------
	}
}
