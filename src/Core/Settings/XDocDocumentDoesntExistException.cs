using System.IO;

namespace SymeBex.Settings
{
    /// <summary>
    /// Is thrown when a settings document to open doesn't exist on disk.
    /// </summary>
    public class XDocDocumentDoesntExistException : FileNotFoundException
    {
        /// <summary>
        /// Creates a new instance of the <see cref="XDocDocumentDoesntExistException"/> class.
        /// </summary>
        /// <param name="path">Path of the missing document.</param>
        public XDocDocumentDoesntExistException(string path)
            : base("Settings document doesn't exist -> " + path, path)
        { }
    }
}
