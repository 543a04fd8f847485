namespace BS {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class CriteriaToDn {
        
        private CriteriaDnSelection toDnCriteriaSelectionField;
        
        private string[] phoneNumberListField;
        
        /// <remarks/>
        public CriteriaDnSelection toDnCriteriaSelection {
            get {
                return this.toDnCriteriaSelectionField;
            }
            set {
                this.toDnCriteriaSelectionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute(IsNullable=true)]
        [System.Xml.Serialization.XmlArrayItemAttribute("phoneNumber", DataType="token", IsNullable=false)]
        public string[] phoneNumberList {
            get {
                return this.phoneNumberListField;
            }
            set {
                this.phoneNumberListField = value;
            }
        }
    }
}
