namespace BS {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class BroadWorksMobilityAlertingPolicyInfo {
        
        private BroadWorksMobilityPhoneToRingSelection devicesToRingField;
        
        private bool devicesToRingFieldSpecified;
        
        private bool includeSharedCallAppearanceField;
        
        private bool includeSharedCallAppearanceFieldSpecified;
        
        private bool includeBroadWorksAnywhereField;
        
        private bool includeBroadWorksAnywhereFieldSpecified;
        
        private bool includeExecutiveAssistantField;
        
        private bool includeExecutiveAssistantFieldSpecified;
        
        private string[] mobileNumbersAlertListField;
        
        /// <remarks/>
        public BroadWorksMobilityPhoneToRingSelection devicesToRing {
            get {
                return this.devicesToRingField;
            }
            set {
                this.devicesToRingField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool devicesToRingSpecified {
            get {
                return this.devicesToRingFieldSpecified;
            }
            set {
                this.devicesToRingFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public bool includeSharedCallAppearance {
            get {
                return this.includeSharedCallAppearanceField;
            }
            set {
                this.includeSharedCallAppearanceField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool includeSharedCallAppearanceSpecified {
            get {
                return this.includeSharedCallAppearanceFieldSpecified;
            }
            set {
                this.includeSharedCallAppearanceFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public bool includeBroadWorksAnywhere {
            get {
                return this.includeBroadWorksAnywhereField;
            }
            set {
                this.includeBroadWorksAnywhereField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool includeBroadWorksAnywhereSpecified {
            get {
                return this.includeBroadWorksAnywhereFieldSpecified;
            }
            set {
                this.includeBroadWorksAnywhereFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public bool includeExecutiveAssistant {
            get {
                return this.includeExecutiveAssistantField;
            }
            set {
                this.includeExecutiveAssistantField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool includeExecutiveAssistantSpecified {
            get {
                return this.includeExecutiveAssistantFieldSpecified;
            }
            set {
                this.includeExecutiveAssistantFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute(IsNullable=true)]
        [System.Xml.Serialization.XmlArrayItemAttribute("mobileNumber", DataType="token", IsNullable=false)]
        public string[] mobileNumbersAlertList {
            get {
                return this.mobileNumbersAlertListField;
            }
            set {
                this.mobileNumbersAlertListField = value;
            }
        }
    }
}
