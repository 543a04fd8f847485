/*
 * Maps a calendarData XML document, with one freeBusy child, to objects for XmlSerializer. Every
 * value stays a string, so the start time, granularity and free/busy text pass through as written
 * and are never parsed here.
 */
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Federation
{
    [XmlRoot(ElementName = "freeBusy", Namespace = "http://schemas.microsoft.com/2006/09/sip/calendarData")]
    public class FreeBusy
    {
        [XmlAttribute(AttributeName = "startTime")]
        public string StartTime { get; set; }
        [XmlAttribute(AttributeName = "granularity")]
        public string Granularity { get; set; }
        [XmlAttribute(AttributeName = "encodingVersion")]
        public string EncodingVersion { get; set; }
        /// <summary>
        /// Takes the character content of the freeBusy element itself, not a child element.
        /// </summary>
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "calendarData", Namespace = "http://schemas.microsoft.com/2006/09/sip/calendarData")]
    public class CalendarData
    {
        [XmlElement(ElementName = "freeBusy", Namespace = "http://schemas.microsoft.com/2006/09/sip/calendarData")]
        public FreeBusy FreeBusy { get; set; }
        [XmlAttribute(AttributeName = "xmlns")]
        public string Xmlns { get; set; }
        [XmlAttribute(AttributeName = "mailboxID")]
        public string MailboxID { get; set; }
    }
}
