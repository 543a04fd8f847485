namespace BS {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CriteriaWithSelectiveCall))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CriteriaWithPriorityAlert))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CriteriaWithExecutiveFiltering))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CriteriaWithToDn))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CriteriaWithFromDn))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CriteriaWithFromDnAndCallToNumber))]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class Criteria {
        
        private string criteriaNameField;
        
        private TimeSchedule timeScheduleField;
        
        private HolidaySchedule holidayScheduleField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="token")]
        public string criteriaName {
            get {
                return this.criteriaNameField;
            }
            set {
                this.criteriaNameField = value;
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
