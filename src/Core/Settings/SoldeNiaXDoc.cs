using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using SymeBex.Settings.Interfaces;

namespace SymeBex.Settings
{
    /// <summary>
    /// Settings kept in an XML file: each part of an entry is an element, e.g. "COM3\BaudRate" is
    /// &lt;COM3&gt;&lt;BaudRate&gt;9600&lt;/BaudRate&gt;&lt;/COM3&gt;.
    /// </summary>
    public class SoldeNiaXDoc : ISettingsService
    {
        private string path;
        private XDocument document;

        /// <summary>
        /// Creates a new instance of the <see cref="SoldeNiaXDoc"/> class over a file, which is made
        /// on the first save if it doesn't exist.
        /// </summary>
        /// <param name="path">Path to the settings file.</param>
        public SoldeNiaXDoc(string path)
        {
            this.path = path;
            document = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("Settings"));
        }

        /// <inheritdoc/>
        /// <exception cref="XDocDocumentDoesntExistException">Is thrown if the file doesn't exist.</exception>
        public void Open(string path)
        {
            if (!File.Exists(path))
                throw new XDocDocumentDoesntExistException(path);

            document = XDocument.Load(path);
            this.path = path;
        }

        /// <inheritdoc/>
        public void Update(string entry, object value)
        {
            var element = Find(entry, true);

            if (value == null)
                element.Remove();
            else
                element.Value = Convert.ToString(value, CultureInfo.InvariantCulture);

            new FileInfo(path).Directory.Create();
            document.Save(path);
        }

        /// <inheritdoc/>
        public bool TryLoad<T>(string entry, out T value)
        {
            value = default(T);
            var element = Find(entry, false);
            if (element == null)
                return false;

            try
            {
                value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(element.Value);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the element of an entry, making the missing ones if asked to. Parts are encoded as
        /// XML names, so any port name such as "/dev/ttyS0" can be one.
        /// </summary>
        private XElement Find(string entry, bool create)
        {
            var element = document.Root;
            foreach (var name in entry.Split('\\').Select(XmlConvert.EncodeLocalName))
            {
                var child = element.Element(name);
                if (child == null && create)
                    element.Add(child = new XElement(name));
                if ((element = child) == null)
                    return null;
            }
            return element;
        }
    }
}
