using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using SymeBex.Extras.Messaging.Interfaces;
using SymeBex.Extras.Communicators;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Extras.Attributes;
using SymeBex.Extras.IOC;
using SymeBex.Settings.Interfaces;
using SymeBex.Models;
using SymeBex.Settings;

namespace SymeBex.Extras.ViewModels
{
	/// <summary>
	/// View model for the settings of the available serial communicators.
	/// </summary>
	/// <seealso cref="SoldeNiaBaseVM" />
	public class SerialSettingsVM : SoldeNiaBaseVM, ILoadable
	{
		private ISettingsService settings;

		//====================
		// CTOR
		//--------------------

		public SerialSettingsVM()
			: this(new SoldeNiaXDoc(@"Settings\SerialSettings.xml"), string.Empty, null, null)
		{ }

        /// <summary>
        /// Creates a new instance of the <see cref="SerialSettingsVM"/> class.
        /// </summary>
		[PreferredConstructor]
		public SerialSettingsVM(ISettingsService settings, string id, IDialogService dialog, IHelpService helpService)
			: base (settings, id, dialog, helpService, false)
		{
			this.settings = settings;

			// Settings are restored for each serial that already exists at construction; serials
			// added later are handled by AvailableSerial_CollectionChanged.
			foreach (SoldeNiaObservableSerial serial in AvailableSerial)
			{
				serial.PropertyChanged += Serial_PropertyChanged;
				Load(serial);
			}

			// Subscribing to the shared singleton collection keeps this view model reachable for
			// as long as the library lives, since nothing here unsubscribes.
			SerialLibrary.Instance.AvailableSerial.CollectionChanged += AvailableSerial_CollectionChanged;
		}

		//====================


		//====================
		// PROPS
		//--------------------

        /// <summary>
        /// Holds the overall settings
        /// </summary>
		public ISettingsService Settings => settings ?? (settings = new SoldeNiaXDoc(@"Settings\SerialSettings.xml"));

        /// <summary>
        /// Gets the available serial communicators.
        /// </summary>
		public ObservableCollection<ICommunicator> AvailableSerial => SerialLibrary.Instance.AvailableSerial;
		//====================


		//====================
		// HELPERS
		//--------------------
		private void AvailableSerial_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// OldItems and NewItems are null for actions that do not carry them, so each falls
			// back to an empty array; a Reset raises neither and leaves earlier handlers attached.
			foreach (var old in e.OldItems ?? new object[] { })
				(old as SoldeNiaObservableSerial).PropertyChanged -= Serial_PropertyChanged;

			foreach (var @new in e.NewItems ?? new object[] { })
			{
				// The cast yields null for any item that is not a SoldeNiaObservableSerial, and the
				// next line would then throw.
				var serial = @new as SoldeNiaObservableSerial;
				serial.PropertyChanged += Serial_PropertyChanged;
				Load(serial);
			}
		}

		private void Serial_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var s = sender as SoldeNiaObservableSerial;

			if (s != null)
			{
				// Keys are stored as "<port>\<property>", for example "COM3\BaudRate", so each
				// port keeps its own values in one settings document.
				var PortName = s.Address["ComPort"];

				var entry = $"{PortName}\\{e.PropertyName}";

				// Reflection reads the changed property by name, so an event raised with a name
				// that is not a public property on the serial makes GetProperty return null and
				// GetValue throw.
				var value = s.GetType().GetProperty(e.PropertyName).GetValue(sender);

				// Every property change is persisted, including the ones that Load itself makes,
				// so loading writes values back into the document.
				settings?.Update(entry, value);
			}
		}

		//====================
		// LOADING/SAVING

        /// <summary>
        /// Saves a setting value
        /// </summary>
        /// <param name="entry">Key of settings value.</param>
        /// <param name="value">Settings value.</param>
        private void Save(string entry, string value)
		{
			settings.Update(entry, value);
		}

        /// <summary>
        /// Loads the settings from a file on disk.
        /// </summary>
        /// <param name="path">Path to the settings file.</param>
        /// <exception cref="SymeBex.Settings.XDocDocumentDoesntExistException">Is thrown if the settings file doesn't exist on disk.</exception>
		public override void LoadSettings(string path)
		{
			#region Is part of Interface
			// Load SettingsDocument from the path
			settings.Open(path);

			foreach (SoldeNiaObservableSerial serial in AvailableSerial)
			{
				Load(serial);
			}
			#endregion
		}

        /// <summary>
        /// Loads a serial communicator from the settings file.
        /// </summary>
        /// <param name="serial">Serial communicator.</param>
		private void Load(SoldeNiaObservableSerial serial)
		{
            // The port name is read before Address can be replaced below, so all keys use the
            // original port even if the new address reports a different one.
            var com = serial.Address["ComPort"];
            var name = serial.Address["PortDescription"];

            var baudRate = string.Empty;
            var RTS = string.Empty;
            var DTR = string.Empty;
            var wfn = string.Empty;
            var timeout = string.Empty;
            var msTimeout = string.Empty;
            var terminator = string.Empty;

            // A new SerialAddress is built from the stored port description and baud rate;
            // int.Parse throws if the stored text is not a whole number.
            if (settings?.TryLoad($"{com}\\BaudRate", out baudRate) ?? false)
				serial.Address = new SerialAddress(name, int.Parse(baudRate));

            // bool.Parse accepts only "True" or "False" in any case and throws on anything else,
            // so a hand-edited value stops the load here.
            if (settings?.TryLoad($"{com}\\RTSEnable", out RTS) ?? false)
                serial.RTSEnable = bool.Parse(RTS);

            if (settings?.TryLoad($"{com}\\DTREnable", out DTR) ?? false)
                serial.DTREnable = bool.Parse(DTR);

            if (settings?.TryLoad($"{com}\\WaitForNewLine", out wfn) ?? false)
                serial.WaitForNewLine = bool.Parse(wfn);

            if (settings?.TryLoad($"{com}\\MasterTimeout", out timeout) ?? false)
            {
                TimeSpan tmp;
                // A plain integer is read as milliseconds, e.g. "1500" gives 1.5 s; otherwise
                // TimeSpan syntax such as "00:00:01.5" is tried, and if both fail the current
                // timeout is kept.
                if (int.TryParse(timeout, out int ms)) {
                    tmp = TimeSpan.FromMilliseconds(ms);
                } else if (!TimeSpan.TryParse(timeout, out tmp)) {
                    tmp = serial.MasterTimeout;
                }
                serial.MasterTimeout = tmp;
            }

            if (settings?.TryLoad($"{com}\\DataTimeout", out msTimeout) ?? false)
            {
                TimeSpan tmp;
                // Same rule as MasterTimeout: whole number means milliseconds, TimeSpan text is
                // the fallback, and unreadable text keeps the existing value.
                if (int.TryParse(msTimeout, out int ms)) {
                    tmp = TimeSpan.FromMilliseconds(ms);
                } else if (!TimeSpan.TryParse(msTimeout, out tmp)) {
                    tmp = serial.DataTimeout;
                }
                serial.DataTimeout = tmp;
            }

            if (settings?.TryLoad($"{com}\\Terminator", out terminator) ?? false)
                serial.Terminator = terminator;

            return;
		}
		//====================

		public override string ToString() => "Available Communicators";
	}
}
