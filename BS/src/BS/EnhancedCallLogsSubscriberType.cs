namespace BS
{
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum EnhancedCallLogsSubscriberType 
    {    
        [System.Xml.Serialization.XmlEnumAttribute("Auto Attendant")]
        AutoAttendant,
        
        [System.Xml.Serialization.XmlEnumAttribute("BroadWorks Anywhere Portal")]
        BroadWorksAnywherePortal,
        
        [System.Xml.Serialization.XmlEnumAttribute("Call Center")]
        CallCenter,
        
        [System.Xml.Serialization.XmlEnumAttribute("Hunt Group")]
        HuntGroup,
        
        [System.Xml.Serialization.XmlEnumAttribute("Route Point")]
        RoutePoint,
        
        [System.Xml.Serialization.XmlEnumAttribute("Find-me/Follow-me")]
        FindmeFollowme,
        
        [System.Xml.Serialization.XmlEnumAttribute("Flexible Seating Host")]
        FlexibleSeatingHost,
        
        VoiceXML,
        
        User,
    }
}
