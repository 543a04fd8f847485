namespace BS
{
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum ACDRouting
    {
        [System.Xml.Serialization.XmlEnumAttribute("Priority Based")]
        PriorityBased,
        [System.Xml.Serialization.XmlEnumAttribute("Skill Based")]
        SkillBased,
    }
}
