using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SymeBex.Extras.Attributes;
using SymeBex.Extras.Messaging.Interfaces;
using SymeBex.Settings.Interfaces;

namespace SymeBex.Extras.ViewModels
{
	/// <summary>
	/// Base of the view models: change notification, and settings for the properties marked
	/// <see cref="SavableAttribute"/>.
	/// </summary>
	public abstract class SoldeNiaBaseVM : INotifyPropertyChanged
	{
		//====================
		// CTOR
		//--------------------

		/// <summary>
		/// Creates a new instance of the <see cref="SoldeNiaBaseVM"/> class.
		/// </summary>
		/// <param name="settings">Where the savable properties are written.</param>
		/// <param name="id">Identifier of the view model.</param>
		/// <param name="dialog">Shows messages to the user.</param>
		/// <param name="help">Gives help on the view.</param>
		/// <param name="loadSettings">True to load the settings at construction.</param>
		protected SoldeNiaBaseVM(ISettingsService settings, string id, IDialogService dialog, IHelpService help, bool loadSettings)
		{
			this.settings = settings;
			Dialog = dialog;

			if (loadSettings)
				LoadSettings();
		}
		//====================


		//====================
		// FIELDS
		//--------------------
		protected ISettingsService settings;
		//====================


		//====================
		// PROPS
		//--------------------

		/// <summary>
		/// Shows messages to the user.
		/// </summary>
		public IDialogService Dialog { get; }
		//====================


		//====================
		// EVENTS
		//--------------------

		/// <inheritdoc/>
		public event PropertyChangedEventHandler PropertyChanged;
		//====================


		//====================
		// METHODS
		//--------------------

		/// <summary>
		/// Sets a property's field, tells of the change, and writes a <see cref="SavableAttribute"/>
		/// property to the settings under its name.
		/// </summary>
		/// <returns>True if the value changed.</returns>
		protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
				return false;

			field = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

			if (GetType().GetProperty(name)?.IsDefined(typeof(SavableAttribute), true) ?? false)
				settings?.Update(name, value);

			return true;
		}

		/// <summary>
		/// Loads the settings.
		/// </summary>
		public virtual void LoadSettings()
		{ }

		/// <summary>
		/// Loads the settings from a file on disk.
		/// </summary>
		/// <param name="path">Path to the settings file.</param>
		public virtual void LoadSettings(string path)
		{
			settings.Open(path);
			LoadSettings();
		}

		/// <summary>
		/// Loads the settings asynchronously.
		/// </summary>
		public virtual Task LoadSettingsAsync() => Task.CompletedTask;
		//====================
	}
}
