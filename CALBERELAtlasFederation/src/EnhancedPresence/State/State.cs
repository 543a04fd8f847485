using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Federation.EnhancedPresence.State
{
    [Serializable]
    [GeneratedCode("xsd", "4.6.1055.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://schemas.microsoft.com/2006/09/sip/state")]
    public class machineState : stateType
    {
        private delimiter delimiterField;
        private long timeZoneBiasField;
        private bool timeZoneBiasFieldSpecified;
        private string timeZoneNameField;
        private string timeZoneAbbreviationField;
        private string deviceField;
        private delimiter[] delimiter1Field;
        private XmlElement[] anyField;
        private end endField;
        private extensionType extension1Field;

        [XmlElement(Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes", Order = 0)]
        public delimiter delimiter
        {
            get { return this.delimiterField; }
            set { this.delimiterField = value; }
        }

        [XmlElement(Order = 1)]
        public long timeZoneBias
        {
            get { return this.timeZoneBiasField; }
            set { this.timeZoneBiasField = value; }
        }

        [XmlIgnore]
        public bool timeZoneBiasSpecified
        {
            get { return this.timeZoneBiasFieldSpecified; }
            set { this.timeZoneBiasFieldSpecified = value; }
        }

        [XmlElement(Order = 2)]
        public string timeZoneName
        {
            get { return this.timeZoneNameField; }
            set { this.timeZoneNameField = value; }
        }

        [XmlElement(Order = 3)]
        public string timeZoneAbbreviation
        {
            get { return this.timeZoneAbbreviationField; }
            set { this.timeZoneAbbreviationField = value; }
        }

        [XmlElement(Order = 4)]
        public string device
        {
            get { return this.deviceField; }
            set { this.deviceField = value; }
        }

        [XmlElement("delimiter", Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes", Order = 5)]
        public delimiter[] delimiter1
        {
            get { return this.delimiter1Field; }
            set { this.delimiter1Field = value; }
        }

        [XmlAnyElement(Order = 6)]
        public XmlElement[] Any
        {
            get { return this.anyField; }
            set { this.anyField = value; }
        }

        [XmlElement(Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes", Order = 7)]
        public end end
        {
            get { return this.endField; }
            set { this.endField = value; }
        }

        [XmlElement("extension", Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes", Order = 8)]
        public extensionType extension1
        {
            get { return this.extension1Field; }
            set { this.extension1Field = value; }
        }
    }

    [Serializable]
    [GeneratedCode("xsd", "4.6.1055.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://schemas.microsoft.com/2006/09/sip/state")]
    public class userState : stateType
    {
        private delimiter[] delimiterField;
        private XmlElement[] anyField;
        private end endField;
        private extensionType extension1Field;

        [XmlElement("delimiter", Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes", Order = 0)]
        public delimiter[] delimiter
        {
            get { return this.delimiterField; }
            set { this.delimiterField = value; }
        }

        [XmlAnyElement(Order = 1)]
        public XmlElement[] Any
        {
            get { return this.anyField; }
            set { this.anyField = value; }
        }

        [XmlElement(Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes", Order = 2)]
        public end end
        {
            get { return this.endField; }
            set { this.endField = value; }
        }

        [XmlElement("extension", Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes", Order = 3)]
        public extensionType extension1
        {
            get { return this.extension1Field; }
            set { this.extension1Field = value; }
        }
    }

    [Serializable]
    [GeneratedCode("xsd", "4.6.1055.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://schemas.microsoft.com/2006/09/sip/state")]
    public class aggregateMachineState : stateType
    {
        private delimiter delimiterField;
        private long timeZoneBiasField;
        private bool timeZoneBiasFieldSpecified;
        private string timeZoneNameField;
        private string timeZoneAbbreviationField;
        private string deviceField;
        private delimiter[] delimiter1Field;
        private XmlElement[] anyField;
        private end endField;
        private extensionType extension1Field;
        private string endpointIdField;

        [XmlElement(Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes", Order = 0)]
        public delimiter delimiter
        {
            get { return this.delimiterField; }
            set { this.delimiterField = value; }
        }

        [XmlElement(Order = 1)]
        public long timeZoneBias
        {
            get { return this.timeZoneBiasField; }
            set { this.timeZoneBiasField = value; }
        }

        [XmlIgnore]
        public bool timeZoneBiasSpecified
        {
            get { return this.timeZoneBiasFieldSpecified; }
            set { this.timeZoneBiasFieldSpecified = value; }
        }

        [XmlElement(Order = 2)]
        public string timeZoneName
        {
            get { return this.timeZoneNameField; }
            set { this.timeZoneNameField = value; }
        }

        [XmlElement(Order = 3)]
        public string timeZoneAbbreviation
        {
            get { return this.timeZoneAbbreviationField; }
            set { this.timeZoneAbbreviationField = value; }
        }

        [XmlElement(Order = 4)]
        public string device
        {
            get { return this.deviceField; }
            set { this.deviceField = value; }
        }

        [XmlElement("delimiter", Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes", Order = 5)]
        public delimiter[] delimiter1
        {
            get { return this.delimiter1Field; }
            set { this.delimiter1Field = value; }
        }

        [XmlAnyElement(Order = 6)]
        public XmlElement[] Any
        {
            get { return this.anyField; }
            set { this.anyField = value; }
        }

        [XmlElement(Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes", Order = 7)]
        public end end
        {
            get { return this.endField; }
            set { this.endField = value; }
        }

        [XmlElement("extension", Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes", Order = 8)]
        public extensionType extension1
        {
            get { return this.extension1Field; }
            set { this.extension1Field = value; }
        }

        [XmlAttribute]
        public string endpointId
        {
            get { return this.endpointIdField; }
            set { this.endpointIdField = value; }
        }
    }

    [Serializable]
    [GeneratedCode("xsd", "4.6.1055.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://schemas.microsoft.com/2006/09/sip/state")]
    public class aggregateState : stateType
    {
        private LCIDType meetingSubjectField;
        private LCIDType meetingLocationField;
        private delimiter delimiterField;
        private long timeZoneBiasField;
        private bool timeZoneBiasFieldSpecified;
        private string timeZoneNameField;
        private string timeZoneAbbreviationField;
        private string deviceField;
        private delimiter[] delimiter1Field;
        private XmlElement[] anyField;
        private end endField;
        private extensionType extension1Field;
        private DateTime lastActiveField;
        private bool lastActiveFieldSpecified;

        [XmlElement(Order = 0)]
        public LCIDType meetingSubject
        {
            get { return this.meetingSubjectField; }
            set { this.meetingSubjectField = value; }
        }

        [XmlElement(Order = 1)]
        public LCIDType meetingLocation
        {
            get { return this.meetingLocationField; }
            set { this.meetingLocationField = value; }
        }

        [XmlElement(Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes", Order = 2)]
        public delimiter delimiter
        {
            get { return this.delimiterField; }
            set { this.delimiterField = value; }
        }

        [XmlElement(Order = 3)]
        public long timeZoneBias
        {
            get { return this.timeZoneBiasField; }
            set { this.timeZoneBiasField = value; }
        }

        [XmlIgnore]
        public bool timeZoneBiasSpecified
        {
            get { return this.timeZoneBiasFieldSpecified; }
            set { this.timeZoneBiasFieldSpecified = value; }
        }

        [XmlElement(Order = 4)]
        public string timeZoneName
        {
            get { return this.timeZoneNameField; }
            set { this.timeZoneNameField = value; }
        }

        [XmlElement(Order = 5)]
        public string timeZoneAbbreviation
        {
            get { return this.timeZoneAbbreviationField; }
            set { this.timeZoneAbbreviationField = value; }
        }

        [XmlElement(Order = 6)]
        public string device
        {
            get { return this.deviceField; }
            set { this.deviceField = value; }
        }

        [XmlElement("delimiter", Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes", Order = 7)]
        public delimiter[] delimiter1
        {
            get { return this.delimiter1Field; }
            set { this.delimiter1Field = value; }
        }

        [XmlAnyElement(Order = 8)]
        public XmlElement[] Any
        {
            get { return this.anyField; }
            set { this.anyField = value; }
        }

        [XmlElement(Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes", Order = 9)]
        public end end
        {
            get { return this.endField; }
            set { this.endField = value; }
        }

        [XmlElement("extension", Namespace = "http://schemas.microsoft.com/2006/09/sip/commontypes", Order = 10)]
        public extensionType extension1
        {
            get { return this.extension1Field; }
            set { this.extension1Field = value; }
        }

        [XmlAttribute]
        public DateTime lastActive
        {
            get { return this.lastActiveField; }
            set { this.lastActiveField = value; }
        }

        [XmlIgnore]
        public bool lastActiveSpecified
        {
            get { return this.lastActiveFieldSpecified; }
            set { this.lastActiveFieldSpecified = value; }
        }
    }
}
