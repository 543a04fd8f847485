/*
 * Converts between the BS message classes and their XML text. The constructor builds namespace
 * prefix sets and writer settings, then maps each XML root element name to a BS type found in the
 * calling assembly. Encoding serializes an object with a cached per-type XmlSerializer and the
 * prefix set chosen from the type's root namespace. Decoding tries a requested type first; when
 * that yields nothing, or no type is given, it reads the root element name from the text and uses
 * the type registered for it. Each public entry point traces failures and then, as a_throw
 * chooses, returns null or rethrows.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using CALBEREL.Atlas.Telephony.PBX.Extensions;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    internal class XMLCoding
    {
        private readonly ITelTrace Trace;

        private readonly XmlSerializerNamespaces m_nsUnknown = new XmlSerializerNamespaces();
        private readonly XmlSerializerNamespaces m_nsXSP = new XmlSerializerNamespaces();
        private readonly XmlSerializerNamespaces m_nsCTI = new XmlSerializerNamespaces();
        private readonly XmlSerializerNamespaces m_nsXSI = new XmlSerializerNamespaces();
        private readonly XmlWriterSettings m_wsFlat = new XmlWriterSettings();
        private readonly XmlWriterSettings m_wsPretty = new XmlWriterSettings();

        private readonly ConcurrentDictionary<Type, XmlSerializer> m_serializer = new ConcurrentDictionary<Type, XmlSerializer>();
        private readonly ConcurrentDictionary<Type, XmlSerializerNamespaces> m_serializerNamespaces = new ConcurrentDictionary<Type, XmlSerializerNamespaces>();
        private readonly ConcurrentDictionary<string, Type> m_typeOfRootName = new ConcurrentDictionary<string, Type>();

        public XMLCoding(ITelTrace a_trace = null)
        {
            // Constructor
            Trace = a_trace.Verify();

            m_nsXSP.Add(string.Empty, "http://schema.broadsoft.com/xsi");
            m_nsXSP.Add("xsp", "http://schema.broadsoft.com/XspXMLInterface");
            m_nsCTI.Add(string.Empty, "http://schema.broadsoft.com/CTI");
            m_nsCTI.Add("xsp", "http://schema.broadsoft.com/XspXMLInterface");
            m_nsCTI.Add("xsi", "http://schema.broadsoft.com/xsi");
            m_nsXSI.Add(string.Empty, "http://schema.broadsoft.com/xsi");

            // UTF8Encoding(false) writes no byte-order mark, and only the pretty settings indent.
            m_wsFlat.Encoding = new UTF8Encoding(false);
            m_wsPretty.Encoding = new UTF8Encoding(false);
            m_wsPretty.Indent = true;

            // GetCallingAssembly is the assembly of the code that calls this constructor, so only
            // BS types defined there are registered by this scan.
            var lstTypes = Assembly.GetCallingAssembly().GetTypes();
            foreach (var type in lstTypes)
            {
                if (type.Namespace != "BS")
                {
                    continue;
                }
                var xra = type.GetCustomAttribute<XmlRootAttribute>();
                if (xra != null && !string.IsNullOrWhiteSpace(xra.ElementName))
                {
                    // When two types declare the same root element name, TryAdd keeps the first
                    // one seen.
                    m_typeOfRootName.TryAdd(xra.ElementName, type);
                }
            }
        }

        #region Encode
        /// <summary>
        /// A plain StringWriter reports UTF-16, which an XmlWriter copies into the XML declaration.
        /// Reporting UTF-8 here makes the declaration say utf-8, even though the text is still held
        /// as a .NET string.
        /// </summary>
        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return new UTF8Encoding(false); }
            }
        }

        private XmlSerializer CreateSerializer(Type a_type)
        {
            // One serializer per type is built on first use and then shared by encoding and
            // decoding.
            return m_serializer.GetOrAdd(a_type, t => XmlSerializer.FromTypes(new[] { t })[0]);
        }

        private XmlSerializerNamespaces FindNamespaces(Type a_type)
        {
            // The namespace in the type's XmlRoot attribute is matched by its suffix; for example,
            // one ending in /CTI gets the CTI set with the xsp and xsi prefixes. Types with no
            // root namespace or an unmatched one get the empty set, and each result is cached per
            // type.
            return m_serializerNamespaces.GetOrAdd(a_type, t =>
            {
                var xra = t.GetCustomAttribute<XmlRootAttribute>();
                if (xra == null || xra.Namespace == null)
                {
                    return m_nsUnknown;
                }
                if (xra.Namespace.EndsWith("/CTI"))
                {
                    return m_nsCTI;
                }
                if (xra.Namespace.EndsWith("/xsi"))
                {
                    return m_nsXSI;
                }
                if (xra.Namespace.EndsWith("/XspXMLInterface"))
                {
                    return m_nsXSP;
                }
                return m_nsUnknown;
            });
        }

        private string DoEncode(object a_msg, bool a_flat)
        {
            var type = a_msg.GetType();
            // A SubscriptionEvent instance is written with the BaseEvent serializer and that
            // type's prefix set instead of its own.
            if (type == typeof(BS.SubscriptionEvent))
            {
                type = typeof(BS.BaseEvent);
            }

            var xs = CreateSerializer(type);
            using (var writer = new Utf8StringWriter())
            {
                xs.Serialize(XmlWriter.Create(writer, a_flat ? m_wsFlat : m_wsPretty), a_msg, FindNamespaces(type));

                return writer.ToString();
            }
        }

        public string Encode(object a_msg, bool a_flat = true, bool a_throw = false)
        {
            if (a_msg == null)
            {
                return null;
            }
            try
            {
                return DoEncode(a_msg, a_flat);
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(string.Format("Error while encoding message {0}: {1}", a_msg.GetType(), ex));

                if (a_throw)
                {
                    throw;
                }
            }

            return null;
        }

        public XmlElement EncodeElement(object a_msg, bool a_throw = false)
        {
            if (a_msg == null)
            {
                return null;
            }
            try
            {
                XmlDocument xd = new XmlDocument();
                // A string argument is taken as ready-made XML and only parsed, not serialized,
                // while anything else is first encoded flat. The root element of the new document
                // is returned.
                if (a_msg is string s)
                {
                    xd.LoadXml(s);
                }
                else
                {
                    xd.LoadXml(DoEncode(a_msg, true));
                }
                return xd.DocumentElement;
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(string.Format("Error while encoding message {0}: {1}", a_msg.GetType(), ex));

                if (a_throw)
                {
                    throw;
                }
            }

            return null;
        }

        public string EncodeRequest(BSOperation a_operation, bool a_flat = true, bool a_throw = false)
        {
            if (a_operation == null || a_operation.Request == null)
            {
                return null;
            }
            try
            {
                return DoEncode(a_operation.Request, a_flat);
            }
            catch (Exception ex)
            {
                // The operation is traced in its short form, without URI or reason.
                Trace.TRACE_Error(string.Format("Error while encoding request {0}: {1}", a_operation, ex));

                if (a_throw)
                {
                    throw;
                }
            }

            return null;
        }

        public string EncodeResponse(BSOperation a_operation, bool a_flat = true, bool a_throw = false)
        {
            if (a_operation == null || a_operation.Response == null)
            {
                return null;
            }
            try
            {
                return DoEncode(a_operation.Response, a_flat);
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(string.Format("Error while encoding response {0}: {1}", a_operation, ex));

                if (a_throw)
                {
                    throw;
                }
            }

            return null;
        }
        #endregion

        #region Decode
        private object DoDecode(string a_xml, Type a_type)
        {
            Type type = a_type;
            Exception ex = null;

            while (true)
            {
                if (type == null)
                {
                    StringReader sr = new StringReader(a_xml);
                    try
                    {
                        using (XmlReader reader = XmlReader.Create(sr))
                        {
                            // The local is cleared once the reader exists, so the finally block
                            // disposes the StringReader only when XmlReader.Create fails.
                            sr = null;

                            string rootName = null;
                            while (reader.Read())
                            {
                                if (reader.NodeType == XmlNodeType.Element)
                                {
                                    rootName = reader.LocalName;
                                    // Only the first element is inspected. It counts as complete
                                    // when it is self-closing or when its closing tag, by
                                    // qualified name, appears anywhere in the text; for example,
                                    // text starting with <Foo> and containing no </Foo> returns
                                    // null without deserializing.
                                    if (reader.IsEmptyElement || a_xml.IndexOf("</" + reader.Name + ">") >= 0)
                                    {
                                        break;
                                    }
                                    return null;
                                }
                            }

                            if (rootName == null)
                            {
                                throw new ApplicationException("XML root-element not found, unknown type!");
                            }

                            // A name not found by the constructor scan is looked up as BS.<name>
                            // with throwing enabled, so an unknown root raises an exception here.
                            type = GetRootType(rootName);
                            // For BaseEvent roots, an eventData element marked nil is rewritten as
                            // an empty element typed EmptyEvent before deserializing.
                            if (type == typeof(BS.BaseEvent)
                                && a_xml.IndexOf("<xsi:eventData xsi1:nil=\"true\"/>") > 0)
                            {
                                a_xml = a_xml.Replace("<xsi:eventData xsi1:nil=\"true\"/>",
                                    "<xsi:eventData xsi1:type=\"xsi:EmptyEvent\"></xsi:eventData>");
                            }
                        }
                    }
                    finally
                    {
                        sr.SafeDispose();
                    }
                    // Either no type was found, or the root names the same type that already
                    // failed. The first pass's exception is then rethrown if there was one;
                    // otherwise null is returned.
                    if (type == null || a_type != null && a_type == type)
                    {
                        if (ex != null)
                        {
                            throw ex;
                        }
                        return null;
                    }
                }
                object obj = null;
                try
                {
                    var xs = CreateSerializer(type);
                    using (var reader = new StringReader(a_xml))
                    {
                        obj = xs.Deserialize(reader);
                    }
                }
                catch (Exception dex)
                {
                    // The exception is kept rather than thrown, so a failed first pass can still
                    // fall back to the root-element type.
                    ex = dex;
                }
                // This returns when an object was made, when the type already came from the root
                // element, or on the second pass; a null object with a stored exception throws
                // instead. Only a first pass with the caller's type that gave no object goes round
                // again.
                if (obj != null || a_type == null || a_type != type)
                {
                    if (obj == null && ex != null)
                    {
                        throw ex;
                    }
                    return obj;
                }
                type = null;
            }
        }

        public object Decode(string a_xml, Type a_baseType = null, bool a_throw = false)
        {
            if (string.IsNullOrWhiteSpace(a_xml))
            {
                return null;
            }
            try
            {
                // a_baseType is only the first type tried, so the result can instead be an object
                // of the type named by the root element.
                return DoDecode(a_xml, a_baseType);
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(string.Format("Error while decoding message {0}: {1}", a_xml, ex));

                if (a_throw)
                {
                    throw;
                }
            }

            return null;
        }

        public T Decode<T>(string a_xml, bool a_throw = false) where T : class
        {
            if (string.IsNullOrWhiteSpace(a_xml))
            {
                return null;
            }
            try
            {
                // T is not passed on, so decoding always goes by the root element. A result of
                // another type fails the cast, which is traced and gives null unless a_throw is
                // set.
                Type type = null;
                return (T)DoDecode(a_xml, type);
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(string.Format("Error while decoding message {0}: {1}", a_xml, ex));

                if (a_throw)
                {
                    throw;
                }
            }

            return null;
        }
        private static string FindTypeName(XmlReader a_reader)
        {
            // Find the type of the xml attribute with name 'type' and namespace 'http://www.w3.org/2001/XMLSchema-instance'

            if (a_reader.MoveToAttribute("type", "http://www.w3.org/2001/XMLSchema-instance"))
            {
                // attribute type the has a value of schema:TypeName

                var xtn = a_reader.Value;
                if (xtn != null)
                {
                    // Only the part after the first colon is kept; for example,
                    // xsi:CallReleasedEvent gives CallReleasedEvent. A value with no colon is used
                    // whole, and a blank result gives null.
                    int index = xtn.IndexOf(':');
                    if (index >= 0)
                    {
                        xtn = xtn.Remove(0, index + 1);
                    }
                    if (!string.IsNullOrWhiteSpace(xtn))
                    {
                        return xtn.Trim();
                    }
                }
            }

            return null;
        }

        private Type GetRootType(string a_rootName)
        {
            // Names found by the constructor scan resolve from the map. Other names go through
            // Type.GetType and are cached only when found, since a missing type throws before
            // anything is added.
            return m_typeOfRootName.GetOrAdd(a_rootName, name => Type.GetType("BS." + name, true));
        }
        #endregion
    }
}
