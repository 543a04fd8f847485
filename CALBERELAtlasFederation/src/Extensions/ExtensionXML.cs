/*
 * Converts between XML text and objects of a given class with XmlSerializer, as extension methods
 * on a string and on the object. Both methods catch any exception, log its message to the presence
 * log, and report failure instead of throwing: reading returns false, writing returns an empty
 * string.
 */
extern alias AtlasSrvExport;

using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using AtlasSrvExport::CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.Federation.Extensions
{
    /// <summary>
    /// Summary description for ExtensionXML.
    /// </summary>
    internal static class ExtensionXML
    {
        public static bool DeserializeObject<T>(this string a_sipRequest, out T a_returnedXmlClass) where T : class
        {
            // Set first so that every path returning false, including null or empty input, leaves
            // the out value null.
            a_returnedXmlClass = null;
            try
            {
                if (!string.IsNullOrEmpty(a_sipRequest))
                {
                    // The reader ignores DTDs and has no resolver, so no external resources are
                    // fetched while parsing.
                    using (TextReader textReader = new StringReader(a_sipRequest))
                    using (XmlReader xmlReader = XmlReader.Create(textReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                    {
                        // If the deserialized object is not a T, the cast yields null, and the
                        // method still returns true.
                        a_returnedXmlClass = new XmlSerializer(typeof(T)).Deserialize(xmlReader) as T;
                        return true;
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Presence.ERROR(() => { return "Exception in DeserializeObject: " + exc.Message; });
            }

            return false;
        }

        public static string SerializeObject<T>(this T a_dataObject, XmlWriterSettings a_writerSettings) where T : class
        {
            // A null object gives the same empty string as a failed serialization.
            if (a_dataObject == null)
                return string.Empty;

            try
            {
                using (StringWriter textWriter = new StringWriter())
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                    using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, a_writerSettings))
                    {
                        xmlSerializer.Serialize(xmlWriter,a_dataObject);
                        return textWriter.ToString();
                    }
                }
            }
            catch(Exception exc)
            {
                Log.Presence.ERROR(() => { return "Exception in SerializeObject: " + exc.Message; });
                return string.Empty;
            }
        }
    }
}
