namespace BS
{
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum CallType
    {
        Group,
        Enterprise,
        Network,
        Emergency,
        Repair,
        [System.Xml.Serialization.XmlEnumAttribute("City-Wide Centrex")]
        CityWideCentrex,
        [System.Xml.Serialization.XmlEnumAttribute("Private Dial Plan")]
        PrivateDialPlan,
        Unknown,
        Error,
    }
}
