using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Federation.EnhancedPresence.Options
{
    [Serializable]
    [GeneratedCode("xsd", "4.6.1055.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://schemas.microsoft.com/2006/09/sip/options/alerts")]
    [XmlRoot("alerts", Namespace = "http://schemas.microsoft.com/2006/09/sip/options/alerts", IsNullable = false)]
    public class alertsType
    {
        private bool notifyAdditionToContactListField;
        private string alertsWhenDoNotDisturbField;
        private bool showMessageTextForIncomingConversationField;
        private delimiter[] delimiterField;
        private XmlElement[] anyField;
        private end endField;
        private extensionType extensionField;
        private uint majorVersionField;
        private bool majorVersionFieldSpecified;
        private uint minorVersionField;
        private bool minorVersionFieldSpecified;
        private XmlAttribute[] anyAttrField;

        public alertsType()
        {
            this.notifyAdditionToContactListField = true;
            this.alertsWhenDoNotDisturbField = "displayAllAlerts";
            this.showMessageTextForIncomingConversationField = true;
        }

        [DefaultValue(true)]
        public bool notifyAdditionToContactList
        {
            get { return this.notifyAdditionToContactListField; }
            set { this.notifyAdditionToContactListField = value; }
        }

        [DefaultValue("displayAllAlerts")]
        public string alertsWhenDoNotDisturb
        {
            get { return this.alertsWhenDoNotDisturbField; }
            set { this.alertsWhenDoNotDisturbField = value; }
        }

        [DefaultValue(true)]
        public bool showMessageTextForIncomingConversation
        {
            get { return this.showMessageTextForIncomingConversationField; }
            set { this.showMessageTextForIncomingConversationField = value; }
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
}
