using System;
using System.CodeDom.Compiler;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace CALBEREL.Atlas.Federation.EnhancedPresence.BatchSubscribe
{
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [SerializableAttribute()]
    [XmlTypeAttribute(AnonymousType=true, Namespace="http://schemas.microsoft.com/2006/01/sip/batch-subscribe")]
    public enum ActionTypeName {
        
        /// <remarks/>
        subscribe,
        
        /// <remarks/>
        unsubscribe,
    }
}
