/*
 * Maps a published category element for XmlSerializer. It has name, instance and publishTime
 * attributes, plus optional state, services, note, calendar data or contact card children, each in
 * its own namespace. Any child missing from the XML stays null. EdesktopSharing and TeamsInterop
 * hold the attributes of two elements in the service namespace.
 */
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Federation
{
  [XmlRoot(ElementName = "category", Namespace = "http://schemas.microsoft.com/2006/09/sip/categories")]
  public class Category
  {
    [XmlElement(ElementName = "state", Namespace = "http://schemas.microsoft.com/2006/09/sip/state")]
    public State State { get; set; }
    [XmlAttribute(AttributeName = "name")]
    public string Name { get; set; }
    [XmlAttribute(AttributeName = "instance")]
    public string Instance { get; set; }
    /// <summary>
    /// This is kept as text, so the serializer neither parses nor reformats the time.
    /// </summary>
    [XmlAttribute(AttributeName = "publishTime")]
    public string PublishTime { get; set; }
    
    [XmlElement(ElementName = "services", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public Services Services { get; set; }
    
    [XmlElement(ElementName = "note", Namespace = "http://schemas.microsoft.com/2006/09/sip/note")]
    public Note Note { get; set; }
    
    [XmlElement(ElementName = "calendarData", Namespace = "http://schemas.microsoft.com/2006/09/sip/calendarData")]
    public CalendarData CalendarData { get; set; }
    
    [XmlElement(ElementName = "contactCard", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
    public ContactCard ContactCard { get; set; }
  }

  [XmlRoot(ElementName = "edesktopSharing", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
  public class EdesktopSharing
  {
    [XmlAttribute(AttributeName = "render")]
    public string Render { get; set; }
    [XmlAttribute(AttributeName = "capture")]
    public string Capture { get; set; }
  }

  [XmlRoot(ElementName = "teamsInterop", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
  public class TeamsInterop
  {
    [XmlAttribute(AttributeName = "deviceAvailability")]
    public string DeviceAvailability { get; set; }
  }
}
