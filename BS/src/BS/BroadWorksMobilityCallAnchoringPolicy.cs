namespace BS {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class BroadWorksMobilityCallAnchoringPolicy {
        
        private bool enableCallAnchoringField;
        
        private bool enableCallAnchoringFieldSpecified;
        
        private TimeSchedule timeScheduleField;
        
        private HolidaySchedule holidayScheduleField;
        
        /// <remarks/>
        public bool enableCallAnchoring {
            get {
                return this.enableCallAnchoringField;
            }
            set {
                this.enableCallAnchoringField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool enableCallAnchoringSpecified {
            get {
                return this.enableCallAnchoringFieldSpecified;
            }
            set {
                this.enableCallAnchoringFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public TimeSchedule timeSchedule {
            get {
                return this.timeScheduleField;
            }
            set {
                this.timeScheduleField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public HolidaySchedule holidaySchedule {
            get {
                return this.holidayScheduleField;
            }
            set {
                this.holidayScheduleField = value;
            }
        }
    }
}
