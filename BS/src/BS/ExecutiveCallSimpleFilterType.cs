namespace BS
{
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum ExecutiveCallSimpleFilterType
    {
        [System.Xml.Serialization.XmlEnumAttribute("All Calls")]
        AllCalls,
        [System.Xml.Serialization.XmlEnumAttribute("All Internal Calls")]
        AllInternalCalls,
        [System.Xml.Serialization.XmlEnumAttribute("All External Calls")]
        AllExternalCalls,
    }
}
