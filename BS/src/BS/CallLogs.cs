namespace BS {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.broadsoft.com/xsi")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schema.broadsoft.com/xsi", IsNullable=false)]
    public partial class CallLogs {
        
        private CallLogsEntries placedField;
        
        private CallLogsEntries receivedField;

        private CallLogsEntries missedField;

        /// <remarks/>
        public CallLogsEntries placed {
            get {
                return this.placedField;
            }
            set {
                this.placedField = value;
            }
        }
        
        /// <remarks/>
        public CallLogsEntries received {
            get {
                return this.receivedField;
            }
            set {
                this.receivedField = value;
            }
        }

        /// <remarks/>
        public CallLogsEntries missed {
            get {
                return this.missedField;
            }
            set {
                this.missedField = value;
            }
        }
    }
}
