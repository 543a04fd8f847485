using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Federation.EnhancedPresence.Service
{
    [Serializable]
    [GeneratedCode("xsd", "4.6.1055.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    [XmlRoot("services", Namespace = "http://schemas.microsoft.com/2006/09/sip/service", IsNullable = false)]
    public class servicesType
    {
        private serviceType[] serviceField;
        private delimiter[] delimiterField;
        private XmlElement[] anyField;
        private end endField;
        private extensionType extensionField;
        private uint majorVersionField;
        private bool majorVersionFieldSpecified;
        private uint minorVersionField;
        private bool minorVersionFieldSpecified;
        private XmlAttribute[] anyAttrField;

        [XmlElement("service")]
        public serviceType[] service
        {
            get { return this.serviceField; }
            set { this.serviceField = value; }
        }

        [XmlElement("delimiter", Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes")]
        public delimiter[] delimiter
        {
            get { return this.delimiterField; }
            set { this.delimiterField = value; }
        }

        [XmlAnyElement]
        public XmlElement[] Any
        {
            get { return this.anyField; }
            set { this.anyField = value; }
        }

        [XmlElement(Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes")]
        public end end
        {
            get { return this.endField; }
            set { this.endField = value; }
        }

        [XmlElement(Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes")]
        public extensionType extension
        {
            get { return this.extensionField; }
            set { this.extensionField = value; }
        }

        [XmlAttribute]
        public uint majorVersion
        {
            get { return this.majorVersionField; }
            set { this.majorVersionField = value; }
        }

        [XmlIgnore]
        public bool majorVersionSpecified
        {
            get { return this.majorVersionFieldSpecified; }
            set { this.majorVersionFieldSpecified = value; }
        }

        [XmlAttribute]
        public uint minorVersion
        {
            get { return this.minorVersionField; }
            set { this.minorVersionField = value; }
        }

        [XmlIgnore]
        public bool minorVersionSpecified
        {
            get { return this.minorVersionFieldSpecified; }
            set { this.minorVersionFieldSpecified = value; }
        }

        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttr
        {
            get { return this.anyAttrField; }
            set { this.anyAttrField = value; }
        }
    }

    [Serializable]
    [GeneratedCode("xsd", "4.6.1055.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class serviceType
    {
        private capabilitiesType capabilitiesField;
        private delimiter[] delimiterField;
        private XmlElement[] anyField;
        private end endField;
        private extensionType extensionField;
        private string uriField;
        private XmlAttribute[] anyAttrField;

        public capabilitiesType capabilities
        {
            get { return this.capabilitiesField; }
            set { this.capabilitiesField = value; }
        }

        [XmlElement("delimiter", Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes")]
        public delimiter[] delimiter
        {
            get { return this.delimiterField; }
            set { this.delimiterField = value; }
        }

        [XmlAnyElement]
        public XmlElement[] Any
        {
            get { return this.anyField; }
            set { this.anyField = value; }
        }

        [XmlElement(Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes")]
        public end end
        {
            get { return this.endField; }
            set { this.endField = value; }
        }

        [XmlElement(Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes")]
        public extensionType extension
        {
            get { return this.extensionField; }
            set { this.extensionField = value; }
        }

        [XmlAttribute(DataType = "anyURI")]
        public string uri
        {
            get { return this.uriField; }
            set { this.uriField = value; }
        }

        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttr
        {
            get { return this.anyAttrField; }
            set { this.anyAttrField = value; }
        }
    }

    [Serializable]
    [GeneratedCode("xsd", "4.6.1055.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class capabilitiesType
    {
        private capabilityType[] itemsField;
        private ItemsChoiceType[] itemsElementNameField;
        private delimiter[] delimiterField;
        private XmlElement[] anyField;
        private end endField;
        private extensionType extensionField;
        private string uriField;
        private bool preferredField;
        private bool preferredFieldSpecified;
        private XmlAttribute[] anyAttrField;

        [XmlElement("CCCP", typeof(capabilityType))]
        [XmlElement("applicationSharing", typeof(capabilityType))]
        [XmlElement("breakthrough", typeof(capabilityType))]
        [XmlElement("calendar", typeof(capabilityType))]
        [XmlElement("containerIntegrity", typeof(capabilityType))]
        [XmlElement("contentNativeFile", typeof(capabilityType))]
        [XmlElement("contentPowerPoint", typeof(capabilityType))]
        [XmlElement("contentWhiteboard", typeof(capabilityType))]
        [XmlElement("gifInk", typeof(capabilityType))]
        [XmlElement("isfInk", typeof(capabilityType))]
        [XmlElement("remoteCallControl", typeof(capabilityType))]
        [XmlElement("text", typeof(capabilityType))]
        [XmlElement("ucs", typeof(capabilityType))]
        [XmlElement("video", typeof(capabilityType))]
        [XmlElement("voice", typeof(capabilityType))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public capabilityType[] Items
        {
            get { return this.itemsField; }
            set { this.itemsField = value; }
        }

        [XmlElement("ItemsElementName")]
        [XmlIgnore]
        public ItemsChoiceType[] ItemsElementName
        {
            get { return this.itemsElementNameField; }
            set { this.itemsElementNameField = value; }
        }

        [XmlElement("delimiter", Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes")]
        public delimiter[] delimiter
        {
            get { return this.delimiterField; }
            set { this.delimiterField = value; }
        }

        [XmlAnyElement]
        public XmlElement[] Any
        {
            get { return this.anyField; }
            set { this.anyField = value; }
        }

        [XmlElement(Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes")]
        public end end
        {
            get { return this.endField; }
            set { this.endField = value; }
        }

        [XmlElement(Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes")]
        public extensionType extension
        {
            get { return this.extensionField; }
            set { this.extensionField = value; }
        }

        [XmlAttribute(DataType = "anyURI")]
        public string uri
        {
            get { return this.uriField; }
            set { this.uriField = value; }
        }

        [XmlAttribute]
        public bool preferred
        {
            get { return this.preferredField; }
            set { this.preferredField = value; }
        }

        [XmlIgnore]
        public bool preferredSpecified
        {
            get { return this.preferredFieldSpecified; }
            set { this.preferredFieldSpecified = value; }
        }

        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttr
        {
            get { return this.anyAttrField; }
            set { this.anyAttrField = value; }
        }
    }

    [Serializable]
    [GeneratedCode("xsd", "4.6.1055.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://schemas.microsoft.com/2006/09/sip/service")]
    public class capabilityType : preferredEndpointType
    {
        private string uriField;
        private bool renderField;
        private bool renderFieldSpecified;
        private bool captureField;
        private bool captureFieldSpecified;
        private bool publishField;
        private uint versionField;
        private uint deviceAvailabilityField;
        private bool deviceAvailabilityFieldSpecified;
        private XmlAttribute[] anyAttrField;

        public capabilityType()
        {
            this.publishField = false;
            this.versionField = 0u;
        }

        [XmlAttribute(DataType = "anyURI")]
        public string uri
        {
            get { return this.uriField; }
            set { this.uriField = value; }
        }

        [XmlAttribute]
        public bool render
        {
            get { return this.renderField; }
            set { this.renderField = value; }
        }

        [XmlIgnore]
        public bool renderSpecified
        {
            get { return this.renderFieldSpecified; }
            set { this.renderFieldSpecified = value; }
        }

        [XmlAttribute]
        public bool capture
        {
            get { return this.captureField; }
            set { this.captureField = value; }
        }

        [XmlIgnore]
        public bool captureSpecified
        {
            get { return this.captureFieldSpecified; }
            set { this.captureFieldSpecified = value; }
        }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool publish
        {
            get { return this.publishField; }
            set { this.publishField = value; }
        }

        [XmlAttribute]
        [DefaultValue(typeof(uint), "0")]
        public uint version
        {
            get { return this.versionField; }
            set { this.versionField = value; }
        }

        [XmlAttribute]
        public uint deviceAvailability
        {
            get { return this.deviceAvailabilityField; }
            set { this.deviceAvailabilityField = value; }
        }

        [XmlIgnore]
        public bool deviceAvailabilitySpecified
        {
            get { return this.deviceAvailabilityFieldSpecified; }
            set { this.deviceAvailabilityFieldSpecified = value; }
        }

        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttr
        {
            get { return this.anyAttrField; }
            set { this.anyAttrField = value; }
        }
    }
}
