namespace BS
{
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum DistinctiveRing
    {
        [System.Xml.Serialization.XmlEnumAttribute("Bellcore-dr2")]
        Bellcoredr2,
        [System.Xml.Serialization.XmlEnumAttribute("Bellcore-dr3")]
        Bellcoredr3,
        [System.Xml.Serialization.XmlEnumAttribute("Bellcore-dr4")]
        Bellcoredr4,
    }
}
