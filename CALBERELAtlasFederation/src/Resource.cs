/*
 * Maps one resource element of a batch subscription, with its uri attribute and an optional
 * context child; AdhocList holds these.
 */
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Federation
{
  [XmlRoot(ElementName = "resource", Namespace = "http://schemas.microsoft.com/2006/01/sip/batch-subscribe")]
  public class Resource
  {
    [XmlAttribute(AttributeName = "uri")]
    public string Uri { get; set; }
    
    [XmlElement(ElementName = "context", Namespace = "http://schemas.microsoft.com/2006/01/sip/batch-subscribe")]
    public Context Context { get; set; }
  }
}
