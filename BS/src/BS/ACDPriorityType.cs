namespace BS
{
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum ACDPriorityType
    {
        [System.Xml.Serialization.XmlEnumAttribute("0-Highest")]
        Item0Highest,
        [System.Xml.Serialization.XmlEnumAttribute("1-High")]
        Item1High,
        [System.Xml.Serialization.XmlEnumAttribute("2-Medium")]
        Item2Medium,
        [System.Xml.Serialization.XmlEnumAttribute("3-Low")]
        Item3Low,
    }
}
