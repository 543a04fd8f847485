/*
 * Maps the context attached to a batch subscription resource. Context wraps a subscriptionContext
 * with major and minor version attributes, which in turn holds a watcher whose contactList is kept
 * as text. The versions stay strings, so they are read back exactly as sent and are not checked as
 * numbers.
 */
using System.Xml;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Federation
{
  [XmlRoot(ElementName = "watcher", Namespace = "http://schemas.microsoft.com/2008/09/sip/SubscriptionContext")]
public class Watcher
  {
    [XmlElement(ElementName = "contactList", Namespace = "http://schemas.microsoft.com/2008/09/sip/SubscriptionContext")]
    public string ContactList { get; set; }
  }
  
  [XmlRoot(ElementName = "subscriptionContext", Namespace = "http://schemas.microsoft.com/2008/09/sip/SubscriptionContext")]
  public class SubscriptionContext
  {
    [XmlElement(ElementName = "watcher", Namespace = "http://schemas.microsoft.com/2008/09/sip/SubscriptionContext")]
    public Watcher Watcher { get; set; }
    [XmlAttribute(AttributeName = "xmlns")]
    public string Xmlns { get; set; }
    [XmlAttribute(AttributeName = "majorVersion")]
    public string MajorVersion { get; set; }
    [XmlAttribute(AttributeName = "minorVersion")]
    public string MinorVersion { get; set; }
  }

  [XmlRoot(ElementName = "context", Namespace = "http://schemas.microsoft.com/2006/01/sip/batch-subscribe")]
  public class Context
  {
    [XmlElement(ElementName = "subscriptionContext", Namespace = "http://schemas.microsoft.com/2008/09/sip/SubscriptionContext")]
    public SubscriptionContext SubscriptionContext { get; set; }
  }
}
