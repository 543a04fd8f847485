using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib
{
    /// <summary>
    /// Turns the XML library's objects into the XML the switch and the call controller's module read, and back.
    /// The XML carries no declaration and no namespaces; elements that are null are left out.
    /// </summary>
    public static class FsXmlLibHelper
    {
        /// <summary>The object as XML, or null with the reason in a_error.</summary>
        public static string ObjectToXmlString(this object a_obj, out string a_error)
        {
            a_error = null;
            if (a_obj == null)
            {
                a_error = "object is null";
                return null;
            }
            try
            {
                var ns = new XmlSerializerNamespaces();
                ns.Add("", "");
                using (var writer = new StringWriter())
                {
                    using (var xml = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
                        new XmlSerializer(a_obj.GetType()).Serialize(xml, a_obj, ns);
                    return writer.ToString();
                }
            }
            catch (Exception e)
            {
                a_error = (e.InnerException ?? e).Message;
                return null;
            }
        }

        /// <summary>The XML read as an object of a_type, or null with the reason in a_error.</summary>
        public static object XmlStringToObject(string a_xml, Type a_type, ref string a_error)
        {
            if (string.IsNullOrEmpty(a_xml) || a_type == null)
            {
                a_error = "no XML or no type";
                return null;
            }
            try
            {
                using (var reader = new StringReader(a_xml))
                    return new XmlSerializer(a_type).Deserialize(reader);
            }
            catch (Exception e)
            {
                a_error = (e.InnerException ?? e).Message;
                return null;
            }
        }
    }
}
