using System;
using System.CodeDom.Compiler;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace CALBEREL.Atlas.Federation.EnhancedPresence.Categories
{
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [SerializableAttribute()]
    [XmlTypeAttribute(AnonymousType=true, Namespace="http://schemas.microsoft.com/2006/09/sip/categories")]
    public enum CategoryTypeExpireType {
        
        /// <remarks/>
        @static,
        
        /// <remarks/>
        endpoint,
        
        /// <remarks/>
        user,
        
        /// <remarks/>
        time,
    }
}
