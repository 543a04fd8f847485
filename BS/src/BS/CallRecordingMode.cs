namespace BS
{
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum CallRecordingMode 
    {    
        always,
        
        never,
        
        [System.Xml.Serialization.XmlEnumAttribute("on-demand")]
        ondemand,
        
        [System.Xml.Serialization.XmlEnumAttribute("always-pause-resume")]
        alwayspauseresume,
        
        [System.Xml.Serialization.XmlEnumAttribute("on-demand-user-start")]
        ondemanduserstart,
    }
}
