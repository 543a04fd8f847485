namespace BS
{
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum CallForwardingSelectiveNumberSelection
    {
        [System.Xml.Serialization.XmlEnumAttribute("Forward To Default Number")]
        ForwardToDefaultNumber,
        [System.Xml.Serialization.XmlEnumAttribute("Forward To Specified Number")]
        ForwardToSpecifiedNumber,
        [System.Xml.Serialization.XmlEnumAttribute("Do not forward")]
        Donotforward,
    }
}
