/*
 * Maps a note XML document holding a single body element for XmlSerializer.
 */
using System;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Federation
{
    [XmlRoot(ElementName = "body", Namespace = "http://schemas.microsoft.com/2006/09/sip/note")]
    public class Body
    {
        /// <summary>
        /// Only the type attribute of body is bound. Body has no member for text, so the element's
        /// content is not kept.
        /// </summary>
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }
    }

    [XmlRoot(ElementName = "note", Namespace = "http://schemas.microsoft.com/2006/09/sip/note")]
    public class Note
    {
        [XmlElement(ElementName = "body", Namespace = "http://schemas.microsoft.com/2006/09/sip/note")]
        public Body Body { get; set; }
        [XmlAttribute(AttributeName = "xmlns")]
        public string Xmlns { get; set; }
    }
}
