namespace BS {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.broadsoft.com/xsi")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schema.broadsoft.com/xsi", IsNullable=false)]
    public partial class Supervisors {
        
        private SupervisorsCallCenter[] callCentersField;

        private UserInfo[][] routePointField;

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("callCenter", IsNullable=false)]
        public SupervisorsCallCenter[] callCenters {
            get {
                return this.callCentersField;
            }
            set {
                this.callCentersField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("supervisorList", IsNullable=false)]
        [System.Xml.Serialization.XmlArrayItemAttribute("userDetails", IsNullable=false, NestingLevel=1)]
        public UserInfo[][] routePoint {
            get {
                return this.routePointField;
            }
            set {
                this.routePointField = value;
            }
        }
    }
}
