namespace BS
{
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum CallUpdateReason
    {
        [System.Xml.Serialization.XmlEnumAttribute("Call Transferred")]
        CallTransferred,
        [System.Xml.Serialization.XmlEnumAttribute("Call Picked-Up")]
        CallPickedUp,
        [System.Xml.Serialization.XmlEnumAttribute("Call Barged-In")]
        CallBargedIn,
        [System.Xml.Serialization.XmlEnumAttribute("Call Monitored")]
        CallMonitored,
        [System.Xml.Serialization.XmlEnumAttribute("Call Forwarded")]
        CallForwarded,
        [System.Xml.Serialization.XmlEnumAttribute("Call Park Retrieved")]
        CallParkRetrieved,
        Unknown,
    }
}
