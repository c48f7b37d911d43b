namespace SymeBex.Models
{
    /// <summary>
    /// Something whose settings can be loaded from a file.
    /// </summary>
    public interface ILoadable
    {
        /// <summary>
        /// Loads the settings from a file on disk.
        /// </summary>
        /// <param name="path">Path to the settings file.</param>
        void LoadSettings(string path);
    }
}
