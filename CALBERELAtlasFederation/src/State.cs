/*
 * Maps the state element, typed aggregateState. Availability and endpoint location are kept as
 * unparsed text, and the type, xsi and xmlns attributes are kept as plain strings.
 */
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Federation
{
  [XmlType("aggregateState")]
  [XmlRoot(ElementName = "state", Namespace = "http://schemas.microsoft.com/2006/09/sip/state")]
  public class State
  {
    [XmlElement(ElementName = "availability", Namespace = "http://schemas.microsoft.com/2006/09/sip/state")]
    public string Availability { get; set; }
    
    [XmlElement(ElementName = "endpointLocation", Namespace = "http://schemas.microsoft.com/2006/09/sip/state")]
    public string EndpointLocation { get; set; }
    
    [XmlAttribute(AttributeName = "type", Namespace = "http://www.w3.org/2001/XMLSchema-instance")]
    public string Type { get; set; }
    
    /// <summary>
    /// Attributes in the xmlns namespace are namespace declarations; this one is the declaration
    /// named xsi.
    /// </summary>
    [XmlAttribute(AttributeName = "xsi", Namespace = "http://www.w3.org/2000/xmlns/")]
    public string Xsi { get; set; }
    
    [XmlAttribute(AttributeName = "xmlns")]
    public string Xmlns { get; set; }
  }
}
