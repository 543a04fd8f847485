namespace BS
{
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum AlternateNumbersRingPatternEnum 
    {    
        [System.Xml.Serialization.XmlEnumAttribute("Long-Long")]
        LongLong,
        
        [System.Xml.Serialization.XmlEnumAttribute("Short-Short-Long")]
        ShortShortLong,
        
        [System.Xml.Serialization.XmlEnumAttribute("Short-Long-Short")]
        ShortLongShort,
        
        Normal,
    }
}
