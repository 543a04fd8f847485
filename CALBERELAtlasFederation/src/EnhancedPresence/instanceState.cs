using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Federation.EnhancedPresence
{
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [SerializableAttribute()]
    [XmlTypeAttribute(AnonymousType=true, Namespace="urn:ietf:params:xml:ns:rlmi")]
    public enum instanceState {
        
        /// <remarks/>
        active,
        
        /// <remarks/>
        pending,
        
        /// <remarks/>
        terminated,
        
        /// <remarks/>
        resubscribe,
    }
}
