/*
 * Maps a batch subscription document to classes for XmlSerializer. The batchSub root holds one
 * action. That action's adhocList lists the resources to subscribe to, and its categoryList names
 * the categories wanted. Element names, attribute names and namespaces all come from the
 * attributes, so property names can differ from the XML.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Federation
{
  [XmlRoot(ElementName = "adhocList", Namespace = "http://schemas.microsoft.com/2006/01/sip/batch-subscribe")]
  public class AdhocList
  {
    /// <summary>
    /// Because the list is marked XmlElement, each resource is written as a repeated sibling
    /// element with no wrapper element around the list.
    /// </summary>
    [XmlElement(ElementName = "resource", Namespace = "http://schemas.microsoft.com/2006/01/sip/batch-subscribe")]
    public List<Resource> Resource { get; set; }
  }

  /// <summary>
  /// This class is separate from Category, which maps the category element of the categories
  /// namespace along with its content.
  /// </summary>
  [XmlRoot(ElementName = "category", Namespace = "http://schemas.microsoft.com/2006/09/sip/categorylist")]
  public class RequestedCategory
  {
    [XmlAttribute(AttributeName = "name")]
    public string Name { get; set; }
  }

  [XmlRoot(ElementName = "categoryList", Namespace = "http://schemas.microsoft.com/2006/09/sip/categorylist")]
  public class CategoryList
  {
    [XmlElement(ElementName = "category", Namespace = "http://schemas.microsoft.com/2006/09/sip/categorylist")]
    public List<RequestedCategory> Category { get; set; }
    [XmlAttribute(AttributeName = "xmlns")]
    public string Xmlns { get; set; }
  }

  [XmlRoot(ElementName = "action", Namespace = "http://schemas.microsoft.com/2006/01/sip/batch-subscribe")]
  public class Action
  {
    [XmlElement(ElementName = "adhocList", Namespace = "http://schemas.microsoft.com/2006/01/sip/batch-subscribe")]
    public AdhocList AdhocList { get; set; }
    
    /// <summary>
    /// The category list is in its own namespace, although its parent action is in the
    /// batch-subscribe namespace.
    /// </summary>
    [XmlElement(ElementName = "categoryList", Namespace = "http://schemas.microsoft.com/2006/09/sip/categorylist")]
    public CategoryList CategoryList { get; set; }
    
    [XmlAttribute(AttributeName = "name")]
    public string Name { get; set; }
    [XmlAttribute(AttributeName = "id")]
    public string Id { get; set; }
  }

  [XmlRoot(ElementName = "batchSub", Namespace = "http://schemas.microsoft.com/2006/01/sip/batch-subscribe")]
  public class BatchSub
  {
    [XmlElement(ElementName = "action", Namespace = "http://schemas.microsoft.com/2006/01/sip/batch-subscribe")]
    public Action Action { get; set; }
    
    [XmlAttribute(AttributeName = "xmlns")]
    public string Xmlns { get; set; }
    [XmlAttribute(AttributeName = "uri")]
    public string Uri { get; set; }
    [XmlAttribute(AttributeName = "name")]
    public string Name { get; set; }
  }
}
