using System.IO;
using System.IO.Compression;

namespace SymeBex.Helpers
{
    /// <summary>
    /// Zip archive helpers.
    /// </summary>
    public static class Zip
    {
        /// <summary>
        /// Extracts an archive into a folder.
        /// </summary>
        /// <param name="zip">The archive, e.g. an APK.</param>
        /// <param name="destination">Folder to extract into.</param>
        /// <param name="overwrite">True to delete what the folder already holds first.</param>
        public static void UnzipFile(FileInfo zip, DirectoryInfo destination, bool overwrite)
        {
            if (overwrite && destination.Exists)
                destination.Delete(true);

            ZipFile.ExtractToDirectory(zip.FullName, destination.FullName);
        }
    }
}
