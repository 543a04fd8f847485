using System;
using System.CodeDom.Compiler;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace CALBEREL.Atlas.Federation.EnhancedPresence.Service
{
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [SerializableAttribute()]
    [XmlTypeAttribute(Namespace="http://schemas.microsoft.com/2006/09/sip/service", IncludeInSchema=false)]
    public enum ItemsChoiceType {
        
        /// <remarks/>
        CCCP,
        
        /// <remarks/>
        applicationSharing,
        
        /// <remarks/>
        breakthrough,
        
        /// <remarks/>
        calendar,
        
        /// <remarks/>
        containerIntegrity,
        
        /// <remarks/>
        contentNativeFile,
        
        /// <remarks/>
        contentPowerPoint,
        
        /// <remarks/>
        contentWhiteboard,
        
        /// <remarks/>
        gifInk,
        
        /// <remarks/>
        isfInk,
        
        /// <remarks/>
        remoteCallControl,
        
        /// <remarks/>
        text,
        
        /// <remarks/>
        ucs,
        
        /// <remarks/>
        video,
        
        /// <remarks/>
        voice,
    }
}
