using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace CALBEREL.Atlas.Federation.EnhancedPresence.Calendata
{
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [SerializableAttribute()]
    [XmlTypeAttribute(Namespace="http://schemas.microsoft.com/exchange/services/2006/types")]
    public enum DayOfWeekType {
        
        /// <remarks/>
        Sunday,
        
        /// <remarks/>
        Monday,
        
        /// <remarks/>
        Tuesday,
        
        /// <remarks/>
        Wednesday,
        
        /// <remarks/>
        Thursday,
        
        /// <remarks/>
        Friday,
        
        /// <remarks/>
        Saturday,
        
        /// <remarks/>
        Day,
        
        /// <remarks/>
        Weekday,
        
        /// <remarks/>
        WeekendDay,
    }
}
