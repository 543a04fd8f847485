/*
 * Maps typing notifications to and from XML using XmlSerializer. A KeyboardActivity root element
 * holds one status element, whose status attribute carries a KeyboardActivityStatus name. Parse
 * turns received XML into an object, and GetStatus maps that object to an IMChatState. ToXml works
 * in the other direction, mapping an IMChatState to one of two XML strings that are built once and
 * cached in static fields.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Federation.Chat
{
    /// <summary>
    /// Part of KeyboardActivity 
    /// </summary>
    [XmlRoot(ElementName = "status")]
    public class Status
    {
        /// <summary>
        /// Constructor status = KeyboardActivityStatus.idle;
        /// </summary>
        public Status()
        {
            // XmlSerializer needs this parameterless constructor; the attribute holds the enum
            // name as text, for example idle.
            StatusString = KeyboardActivityStatus.idle.ToString();
        }

        /// <summary>
        /// Constructor status = a_status;
        /// </summary>
        /// <param name="a_status"></param>
        public Status(KeyboardActivityStatus a_status)
        {
            StatusString = a_status.ToString();
        }

        /// <summary>
        /// Status attribute
        /// </summary>
        [XmlAttribute(AttributeName = "status")]
        public string StatusString { get; set; }
    }

    /// <summary>
    /// Keyboard activity (typing) notification exchanged as xml
    /// </summary>
    [XmlRoot(ElementName = "KeyboardActivity")]
    public class KeyboardActivity
    {
        /// <summary>
        /// Cached serialized forms, filled on first use by TypeXml and IdleXml and reused on every
        /// later call.
        /// </summary>
        private static string s_typeXml;
        private static string s_idleXml;

        /// <summary>
        /// Constructor Status = new Status(KeyboardActivityStatus.idle);
        /// </summary>
        public KeyboardActivity() : this(KeyboardActivityStatus.idle)
        {
        }

        /// <summary>
        /// Constructor Status = new Status(a_status);
        /// </summary>
        /// <param name="a_status"></param>
        public KeyboardActivity(KeyboardActivityStatus a_status)
        {
            Status = new Status(a_status);
        }

        /// <summary>
        /// status XElement
        /// </summary>
        [XmlElement(ElementName = "status")]
        public Status Status { get; set; }

        /// <summary>Get internal status from member Status as IMChatState</summary>
        public IM.IMChatState GetStatus()
        {
            // Only a status string that parses to type gives Composing; idle, an unknown name or a
            // null string all give Active. Example: status="type" gives Composing, while
            // status="away" fails TryParse and gives Active.
            if (Enum.TryParse(Status.StatusString, out KeyboardActivityStatus keyboardActivity)
                 && keyboardActivity == KeyboardActivityStatus.type)
                return IM.IMChatState.Composing;
            return (IM.IMChatState.Active);
        }

        /// <summary> Parse KeyboardActivity from a_xml</summary>
        public static KeyboardActivity Parse(string a_xml)
        {
            // Any deserialization failure, such as malformed XML or a different root element, is
            // swallowed and yields null, so callers must check the result for null.
            try
            {
                var frmSerializer = new XmlSerializer(typeof(KeyboardActivity));
                using (TextReader reader = new StringReader(a_xml))
                {
                    return (KeyboardActivity)frmSerializer.Deserialize(reader);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>Generates xml data from a_state</summary>
        public static string ToXml(IM.IMChatState a_state)
        {
            try
            {
                var status = KeyboardActivityStatus.idle;
                // Composing maps to type and every other IMChatState maps to idle, so the final
                // return null is reached only if building the XML throws.
                if (a_state == IM.IMChatState.Composing)
                {
                    status = KeyboardActivityStatus.type;
                }

                if (status == KeyboardActivityStatus.idle)
                {
                    return IdleXml;
                }
                else if (status == KeyboardActivityStatus.type)
                {
                    return TypeXml;
                }
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(() => $"ToXml failed{Environment.NewLine}" +
                                        $"Exception: {exc}");
            }
            return null;
        }

        private static string TypeXml
        {
            get
            {
                // The ?? assignment builds the string on first access; concurrent first calls may
                // each build it, and the results are equal strings.
                return s_typeXml ?? (s_typeXml = GetXml(KeyboardActivityStatus.type));
            }
        }

        private static string IdleXml
        {
            get
            {
                return s_idleXml ?? (s_idleXml = GetXml(KeyboardActivityStatus.idle));
            }
        }

        private static string GetXml(KeyboardActivityStatus a_status)
        {
            var message = new KeyboardActivity(a_status);
            var ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding its
            // default xsi and xsd namespace declarations to the root element.
            ns.Add(string.Empty, string.Empty);
            XmlSerializer serializer = new XmlSerializer(message.GetType());
            using (var ms = new MemoryStream())
            {
                // Output is indented by two spaces per level, so the cached strings contain line
                // breaks.
                using (var xmlWriter = new XmlTextWriter(ms, null) { Formatting = Formatting.Indented, Indentation = 2 })
                {
                    serializer.Serialize(xmlWriter, message, ns);
                    // Rewinding is required: after serialization the stream position sits at the
                    // end, and ReadToEnd from there would return an empty string.
                    ms.Position = 0;
                    return new StreamReader(ms).ReadToEnd();
                }
            }
        }
    }
}
