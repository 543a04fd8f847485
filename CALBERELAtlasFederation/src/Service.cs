/*
 * Maps a services XML document to classes for XmlSerializer. Services wraps one Service, which
 * carries a uri attribute and a Capabilities block of optional per-feature elements. Each feature
 * class, such as Voice or ContentPoll, adds nothing to BaseCapability, so every feature is read as
 * the same three attributes and differs only by element name. An absent feature element leaves its
 * property null. A present one yields an object whose missing attributes fall back to 0 or false.
 */
using System;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Federation
{
    /// <summary>
    /// The XmlRoot name matters only when Text is serialized as a root. Inside Capabilities, the
    /// XmlElement name on the property decides the element name.
    /// </summary>
    [XmlRoot(ElementName = "text", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class Text : BaseCapability
    {
    }

    [XmlRoot(ElementName = "gifInk", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class GifInk : BaseCapability
    {
    }
      [XmlRoot(ElementName = "isfInk", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class IsfInk : BaseCapability
    {
    }
      [XmlRoot(ElementName = "voice", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class Voice : BaseCapability
    {
    }
   [XmlRoot(ElementName = "video", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class Video : BaseCapability
    {
    }
     [XmlRoot(ElementName = "applicationSharing", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class ApplicationSharing : BaseCapability
    {
    }
     [XmlRoot(ElementName = "contentWhiteboard", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class ContentWhiteboard : BaseCapability
    {
    }
     [XmlRoot(ElementName = "contentPoll", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class ContentPoll : BaseCapability
    {
    }
      [XmlRoot(ElementName = "contentQna", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class ContentQna : BaseCapability
    {
    }
     [XmlRoot(ElementName = "contentWeb", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class ContentWeb : BaseCapability
    {
    }
     [XmlRoot(ElementName = "contentPowerPoint", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class ContentPowerPoint : BaseCapability
    {
    }
      [XmlRoot(ElementName = "contentNativeFile", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class ContentNativeFile : BaseCapability
    {
    }
      [XmlRoot(ElementName = "contentSharedNotes", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class ContentSharedNotes : BaseCapability
    {
    }
      [XmlRoot(ElementName = "contentSharedLinks", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class ContentSharedLinks : BaseCapability
    {
    }
    /// <summary>
    /// Holds the attributes the feature elements share. It carries no XmlRoot of its own, so its
    /// element names come from the properties that use its subclasses.
    /// </summary>
    public class BaseCapability
    {
        /// <summary>
        /// Parsed as an int, so non-numeric text makes deserialization throw. When absent it stays
        /// 0, and because it is a value type it is always written back out, for example as
        /// deviceAvailability="0".
        /// </summary>
        [XmlAttribute(AttributeName = "deviceAvailability")]
        public int DeviceAvailability { get; set; }
        /// <summary>
        /// Read as an XML boolean, so true, false, 1 and 0 are accepted. A missing render attribute
        /// becomes false and is then written as render="false".
        /// </summary>
        [XmlAttribute(AttributeName = "render")]
        public bool Render { get; set; }  
        /// <summary>
        /// Follows the same boolean rules as Render, independent of it.
        /// </summary>
        [XmlAttribute(AttributeName = "capture")]
        public bool Capture { get; set; }
    }
    /// <summary>
    /// Container for the feature elements. Any of them may be missing, in which case the matching
    /// property is null.
    /// </summary>
    [XmlRoot(ElementName = "capabilities", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class Capabilities
    {
        [XmlElement(ElementName = "edesktopSharing", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public EdesktopSharing EdesktopSharing { get; set; }
        [XmlElement(ElementName = "teamsInterop", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public TeamsInterop TeamsInterop { get; set; }
        /// <summary>
        /// On writing, XmlSerializer emits these elements in the order the properties are declared,
        /// skipping any that are null.
        /// </summary>
        [XmlElement(ElementName = "text", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public Text Text { get; set; }
        [XmlElement(ElementName = "gifInk", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public GifInk GifInk { get; set; }
        [XmlElement(ElementName = "isfInk", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public IsfInk IsfInk { get; set; }
        [XmlElement(ElementName = "voice", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public Voice Voice { get; set; }
        [XmlElement(ElementName = "video", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public Video Video { get; set; }
        [XmlElement(ElementName = "applicationSharing", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public ApplicationSharing ApplicationSharing { get; set; }
        [XmlElement(ElementName = "contentWhiteboard", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public ContentWhiteboard ContentWhiteboard { get; set; }
        [XmlElement(ElementName = "contentPoll", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public ContentPoll ContentPoll { get; set; }
        [XmlElement(ElementName = "contentQna", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public ContentQna ContentQna { get; set; }
        [XmlElement(ElementName = "contentWeb", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public ContentWeb ContentWeb { get; set; }
        [XmlElement(ElementName = "contentPowerPoint", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public ContentPowerPoint ContentPowerPoint { get; set; }
        [XmlElement(ElementName = "contentNativeFile", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public ContentNativeFile ContentNativeFile { get; set; }
        [XmlElement(ElementName = "contentSharedNotes", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public ContentSharedNotes ContentSharedNotes { get; set; }
        [XmlElement(ElementName = "contentSharedLinks", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public ContentSharedLinks ContentSharedLinks { get; set; }
    }

    [XmlRoot(ElementName = "service", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class Service
    {
        /// <summary>
        /// Null when the service element has no capabilities child, so check it before reading
        /// features.
        /// </summary>
        [XmlElement(ElementName = "capabilities", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public Capabilities Capabilities { get; set; }
        /// <summary>
        /// Unqualified uri attribute, read as a plain string with no URI validation.
        /// </summary>
        [XmlAttribute(AttributeName = "uri")]
        public string Uri { get; set; }
    }

    [XmlRoot(ElementName = "services", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class Services
    {
        /// <summary>
        /// A single Service rather than a list, so the services element is modelled as holding one
        /// service.
        /// </summary>
        [XmlElement(ElementName = "service", Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
        public Service Service { get; set; }
        [XmlAttribute(AttributeName = "xmlns")]
        public string Xmlns { get; set; }
    }
}
