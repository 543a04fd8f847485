namespace BS {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.broadsoft.com/xsi")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schema.broadsoft.com/xsi", IsNullable=false)]
    public partial class Directory {
        
        private int startIndexField;
        
        private int numberOfRecordsField;
        
        private int totalAvailableRecordsField;

        private ContactDetails[] contactsField;

        /// <remarks/>
        public int startIndex {
            get {
                return this.startIndexField;
            }
            set {
                this.startIndexField = value;
            }
        }
        
        /// <remarks/>
        public int numberOfRecords {
            get {
                return this.numberOfRecordsField;
            }
            set {
                this.numberOfRecordsField = value;
            }
        }
        
        /// <remarks/>
        public int totalAvailableRecords {
            get {
                return this.totalAvailableRecordsField;
            }
            set {
                this.totalAvailableRecordsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("contact", IsNullable=false)]
        public ContactDetails[] contacts {
            get {
                return this.contactsField;
            }
            set {
                this.contactsField = value;
            }
        }
    }
}
