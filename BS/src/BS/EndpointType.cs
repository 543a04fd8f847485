namespace BS
{
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum EndpointType
    {
        Primary,
        [System.Xml.Serialization.XmlEnumAttribute("Shared Call Appearance")]
        SharedCallAppearance,
        [System.Xml.Serialization.XmlEnumAttribute("Video Add On")]
        VideoAddOn,
        [System.Xml.Serialization.XmlEnumAttribute("Public Service Identity")]
        PublicServiceIdentity,
        [System.Xml.Serialization.XmlEnumAttribute("Music On Hold Internal")]
        MusicOnHoldInternal,
        [System.Xml.Serialization.XmlEnumAttribute("Flexible Seating Guest")]
        FlexibleSeatingGuest,
    }
}
