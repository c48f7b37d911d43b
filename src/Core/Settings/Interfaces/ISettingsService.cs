namespace SymeBex.Settings.Interfaces
{
    /// <summary>
    /// A store of settings, each under an entry whose parts are split at '\', e.g. "COM3\BaudRate".
    /// </summary>
    public interface ISettingsService
    {
        /// <summary>
        /// Switches to another existing settings file.
        /// </summary>
        /// <param name="path">Path to the settings file.</param>
        void Open(string path);

        /// <summary>
        /// Stores a value under an entry; a null value removes it.
        /// </summary>
        void Update(string entry, object value);

        /// <summary>
        /// Loads the value of an entry.
        /// </summary>
        /// <returns>False if the entry is missing or can't be converted to <typeparamref name="T"/>.</returns>
        bool TryLoad<T>(string entry, out T value);
    }
}
