namespace BS {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.broadsoft.com/xsi")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schema.broadsoft.com/xsi", IsNullable=false)]
    public partial class EnhancedCallLogs {
        
        private int startIndexField;
        
        private int numberOfRecordsField;
        
        private EnhancedCallLogsEntries placedField;
        
        private EnhancedCallLogsEntries receivedField;

        private EnhancedCallLogsEntries missedField;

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
        public EnhancedCallLogsEntries placed {
            get {
                return this.placedField;
            }
            set {
                this.placedField = value;
            }
        }
        
        /// <remarks/>
        public EnhancedCallLogsEntries received {
            get {
                return this.receivedField;
            }
            set {
                this.receivedField = value;
            }
        }

        /// <remarks/>
        public EnhancedCallLogsEntries missed {
            get {
                return this.missedField;
            }
            set {
                this.missedField = value;
            }
        }
    }
}
