/*
 * Maps a categories XML document for XmlSerializer: a uri attribute plus any number of category
 * elements, read into a list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Federation
{
    [XmlRoot(ElementName = "categories", Namespace = "http://schemas.microsoft.com/2006/09/sip/categories")]
    public class Categories
    {
        /// <summary>
        /// Category elements repeat directly under categories, with no wrapper element around them.
        /// </summary>
        [XmlElement(ElementName = "category", Namespace = "http://schemas.microsoft.com/2006/09/sip/categories")]
        public List<Category> Category { get; set; }
        [XmlAttribute(AttributeName = "xmlns")]
        public string Xmlns { get; set; }
        [XmlAttribute(AttributeName = "uri")]
        public string Uri { get; set; }
    }
}
