/*
 * Maps a contactCard XML document onto nested classes for XmlSerializer. ContactCard is the root.
 * Identity holds a Name with a display name plus an email, and Address, Url and Phone describe the
 * repeated or typed children. Every child element is bound in the contactcard namespace, while the
 * type and isUCEnabled attributes are unqualified. All values are kept as strings, so nothing here
 * checks formats such as a zip code or the enabled flag.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Federation
{
    [XmlRoot(ElementName = "name", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
    public class Name
    {
        [XmlElement(ElementName = "displayName", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public string DisplayName { get; set; }
    }

    [XmlRoot(ElementName = "identity", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
    public class Identity
    {
        /// <summary>
        /// The display name sits one level down, in a name element, rather than directly under
        /// identity.
        /// </summary>
        [XmlElement(ElementName = "name", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public Name Name { get; set; }
        [XmlElement(ElementName = "email", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public string Email { get; set; }
    }

    [XmlRoot(ElementName = "contactCard", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
    public class ContactCard
    {
        [XmlElement(ElementName = "identity", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public Identity Identity { get; set; }
        [XmlAttribute(AttributeName = "xmlns")]
        public string Xmlns { get; set; }
        /// <summary>
        /// Kept as a string, not a bool, so the attribute text round-trips unchanged. A missing
        /// attribute leaves it null, and it is then omitted when written.
        /// </summary>
        [XmlAttribute(AttributeName = "isUCEnabled")]
        public string IsUCEnabled { get; set; }
        /// <summary>
        /// Address elements repeat directly under contactCard, and only their type attribute tells
        /// them apart.
        /// </summary>
        [XmlElement(ElementName = "address", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public List<Address> Address { get; set; }
        [XmlElement(ElementName = "url", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public Url Url { get; set; }
        [XmlElement(ElementName = "company", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public string Company { get; set; }
        [XmlElement(ElementName = "department", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public string Department { get; set; }
        [XmlElement(ElementName = "title", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public string Title { get; set; }
        [XmlElement(ElementName = "office", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public string Office { get; set; }
        /// <summary>
        /// Phone elements repeat like addresses. Each one keeps only its type attribute, because
        /// Phone has no member for inner text.
        /// </summary>
        [XmlElement(ElementName = "phone", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public List<Phone> Phone { get; set; }
    }

    [XmlRoot(ElementName = "address", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
    public class Address
    {
        [XmlElement(ElementName = "street", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public string Street { get; set; }
        [XmlElement(ElementName = "city", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public string City { get; set; }
        /// <summary>
        /// Bound to the state element despite the property name.
        /// </summary>
        [XmlElement(ElementName = "state", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public string State2 { get; set; }
        [XmlElement(ElementName = "zipcode", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public string Zipcode { get; set; }
        [XmlElement(ElementName = "countryCode", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
        public string CountryCode { get; set; }
        /// <summary>
        /// Unqualified attribute that tells one address kind from another; the code attaches no
        /// meaning to its values.
        /// </summary>
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }
    }

    [XmlRoot(ElementName = "url", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
    public class Url
    {
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }
        /// <summary>
        /// Carries the URL itself as the element's text content, beside the type attribute.
        /// </summary>
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "phone", Namespace = "http://schemas.microsoft.com/2006/09/sip/contactcard")]
    public class Phone
    {
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }
    }
}
