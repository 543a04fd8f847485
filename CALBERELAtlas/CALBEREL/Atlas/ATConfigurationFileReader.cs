using System.Xml;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// Reads values from the server's XML configuration file (Atlas.xml) by XPath.
    /// </summary>
    public class ATConfigurationFileReader
    {
        private readonly XmlDocument m_document = new XmlDocument();

        public ATConfigurationFileReader(string a_path)
        {
            // opened as a file: Load(string) would take the name for a URI and read a backslash as '/'
            using (var stream = System.IO.File.OpenRead(a_path))
                m_document.Load(stream);
        }

        /// <summary>
        /// The text of the first node the XPath selects (an element's inner text or an attribute's value);
        /// a_default when the path is empty or selects nothing.
        /// </summary>
        public string ReadDataString(string a_xpath, string a_default)
        {
            if (string.IsNullOrEmpty(a_xpath))
                return a_default;
            XmlNode node = m_document.SelectSingleNode(a_xpath);
            return node == null ? a_default : (node is XmlAttribute ? node.Value : node.InnerText);
        }
    }
}
