#pragma warning disable 1591

namespace BS {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class CallToNumber {
        
        private CallToNumberType typeField;
        
        private int alternateNumberIdField;
        
        private bool alternateNumberIdFieldSpecified;
        
        private string mobilePhoneNumberField;
        
        /// <remarks/>
        public CallToNumberType type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
        
        /// <remarks/>
        public int alternateNumberId {
            get {
                return this.alternateNumberIdField;
            }
            set {
                this.alternateNumberIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool alternateNumberIdSpecified {
            get {
                return this.alternateNumberIdFieldSpecified;
            }
            set {
                this.alternateNumberIdFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="token")]
        public string mobilePhoneNumber {
            get {
                return this.mobilePhoneNumberField;
            }
            set {
                this.mobilePhoneNumberField = value;
            }
        }
    }
}

#pragma warning restore 1591
