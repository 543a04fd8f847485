namespace BS {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.broadsoft.com/xsi")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schema.broadsoft.com/xsi", IsNullable=false)]
    public partial class VoiceMessaging : ActivatableServiceInfo {
        private VoiceMessagingMessageProcessing processingField;
        
        private bool processingFieldSpecified;
        
        private string voiceMessageDeliveryEmailAddressField;
        
        private bool usePhoneMessageWaitingIndicatorField;
        
        private bool usePhoneMessageWaitingIndicatorFieldSpecified;
        
        private bool sendVoiceMessageNotifyEmailField;
        
        private bool sendVoiceMessageNotifyEmailFieldSpecified;
        
        private string voiceMessageNotifyEmailAddressField;
        
        private bool sendCarbonCopyVoiceMessageField;
        
        private bool sendCarbonCopyVoiceMessageFieldSpecified;
        
        private string voiceMessageCarbonCopyEmailAddressField;
        
        private bool transferOnZeroToPhoneNumberField;
        
        private bool transferOnZeroToPhoneNumberFieldSpecified;
        
        private string transferPhoneNumberField;
        
        private bool alwaysRedirectToVoiceMailField;
        
        private bool alwaysRedirectToVoiceMailFieldSpecified;
        
        private bool busyRedirectToVoiceMailField;
        
        private bool busyRedirectToVoiceMailFieldSpecified;
        
        private bool noAnswerRedirectToVoiceMailField;
        
        private bool noAnswerRedirectToVoiceMailFieldSpecified;
        
        private bool outOfPrimaryZoneRedirectToVoiceMailField;
        
        private bool outOfPrimaryZoneRedirectToVoiceMailFieldSpecified;
        
        /// <remarks/>
        public VoiceMessagingMessageProcessing processing {
            get {
                return this.processingField;
            }
            set {
                this.processingField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool processingSpecified {
            get {
                return this.processingFieldSpecified;
            }
            set {
                this.processingFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="token", IsNullable=true)]
        public string voiceMessageDeliveryEmailAddress {
            get {
                return this.voiceMessageDeliveryEmailAddressField;
            }
            set {
                this.voiceMessageDeliveryEmailAddressField = value;
            }
        }
        
        /// <remarks/>
        public bool usePhoneMessageWaitingIndicator {
            get {
                return this.usePhoneMessageWaitingIndicatorField;
            }
            set {
                this.usePhoneMessageWaitingIndicatorField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool usePhoneMessageWaitingIndicatorSpecified {
            get {
                return this.usePhoneMessageWaitingIndicatorFieldSpecified;
            }
            set {
                this.usePhoneMessageWaitingIndicatorFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public bool sendVoiceMessageNotifyEmail {
            get {
                return this.sendVoiceMessageNotifyEmailField;
            }
            set {
                this.sendVoiceMessageNotifyEmailField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool sendVoiceMessageNotifyEmailSpecified {
            get {
                return this.sendVoiceMessageNotifyEmailFieldSpecified;
            }
            set {
                this.sendVoiceMessageNotifyEmailFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="token", IsNullable=true)]
        public string voiceMessageNotifyEmailAddress {
            get {
                return this.voiceMessageNotifyEmailAddressField;
            }
            set {
                this.voiceMessageNotifyEmailAddressField = value;
            }
        }
        
        /// <remarks/>
        public bool sendCarbonCopyVoiceMessage {
            get {
                return this.sendCarbonCopyVoiceMessageField;
            }
            set {
                this.sendCarbonCopyVoiceMessageField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool sendCarbonCopyVoiceMessageSpecified {
            get {
                return this.sendCarbonCopyVoiceMessageFieldSpecified;
            }
            set {
                this.sendCarbonCopyVoiceMessageFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="token", IsNullable=true)]
        public string voiceMessageCarbonCopyEmailAddress {
            get {
                return this.voiceMessageCarbonCopyEmailAddressField;
            }
            set {
                this.voiceMessageCarbonCopyEmailAddressField = value;
            }
        }
        
        /// <remarks/>
        public bool transferOnZeroToPhoneNumber {
            get {
                return this.transferOnZeroToPhoneNumberField;
            }
            set {
                this.transferOnZeroToPhoneNumberField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool transferOnZeroToPhoneNumberSpecified {
            get {
                return this.transferOnZeroToPhoneNumberFieldSpecified;
            }
            set {
                this.transferOnZeroToPhoneNumberFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="token", IsNullable=true)]
        public string transferPhoneNumber {
            get {
                return this.transferPhoneNumberField;
            }
            set {
                this.transferPhoneNumberField = value;
            }
        }
        
        /// <remarks/>
        public bool alwaysRedirectToVoiceMail {
            get {
                return this.alwaysRedirectToVoiceMailField;
            }
            set {
                this.alwaysRedirectToVoiceMailField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool alwaysRedirectToVoiceMailSpecified {
            get {
                return this.alwaysRedirectToVoiceMailFieldSpecified;
            }
            set {
                this.alwaysRedirectToVoiceMailFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public bool busyRedirectToVoiceMail {
            get {
                return this.busyRedirectToVoiceMailField;
            }
            set {
                this.busyRedirectToVoiceMailField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool busyRedirectToVoiceMailSpecified {
            get {
                return this.busyRedirectToVoiceMailFieldSpecified;
            }
            set {
                this.busyRedirectToVoiceMailFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public bool noAnswerRedirectToVoiceMail {
            get {
                return this.noAnswerRedirectToVoiceMailField;
            }
            set {
                this.noAnswerRedirectToVoiceMailField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool noAnswerRedirectToVoiceMailSpecified {
            get {
                return this.noAnswerRedirectToVoiceMailFieldSpecified;
            }
            set {
                this.noAnswerRedirectToVoiceMailFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public bool outOfPrimaryZoneRedirectToVoiceMail {
            get {
                return this.outOfPrimaryZoneRedirectToVoiceMailField;
            }
            set {
                this.outOfPrimaryZoneRedirectToVoiceMailField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool outOfPrimaryZoneRedirectToVoiceMailSpecified {
            get {
                return this.outOfPrimaryZoneRedirectToVoiceMailFieldSpecified;
            }
            set {
                this.outOfPrimaryZoneRedirectToVoiceMailFieldSpecified = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.broadsoft.com/xsi")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schema.broadsoft.com/xsi", IsNullable=false)]
    public partial class VoiceMessagingMailServer {
        
        private VoiceMessagingUserMailServerSelection mailServerSelectionField;
        
        private bool mailServerSelectionFieldSpecified;
        
        private string groupMailServerEmailAddressField;
        
        private string groupMailServerUserIdField;

        private string groupMailServerPasswordField;

        private object itemField;

        private string personalMailServerNetAddressField;

        private VoiceMessagingMailServerProtocol personalMailServerProtocolField;

        private bool personalMailServerProtocolFieldSpecified;

        private bool personalMailServerRealDeleteForImapField;

        private bool personalMailServerRealDeleteForImapFieldSpecified;

        private string personalMailServerEmailAddressField;

        private string personalMailServerUserIdField;

        private string personalMailServerPasswordField;

        /// <remarks/>
        public VoiceMessagingUserMailServerSelection mailServerSelection {
            get {
                return this.mailServerSelectionField;
            }
            set {
                this.mailServerSelectionField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool mailServerSelectionSpecified {
            get {
                return this.mailServerSelectionFieldSpecified;
            }
            set {
                this.mailServerSelectionFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="token")]
        public string groupMailServerEmailAddress {
            get {
                return this.groupMailServerEmailAddressField;
            }
            set {
                this.groupMailServerEmailAddressField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="token")]
        public string groupMailServerUserId {
            get {
                return this.groupMailServerUserIdField;
            }
            set {
                this.groupMailServerUserIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="token")]
        public string groupMailServerPassword {
            get {
                return this.groupMailServerPasswordField;
            }
            set {
                this.groupMailServerPasswordField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("groupMailServerFullMailboxLimit", typeof(int))]
        [System.Xml.Serialization.XmlElementAttribute("useGroupDefaultMailServerFullMailboxLimit", typeof(bool))]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="token")]
        public string personalMailServerNetAddress {
            get {
                return this.personalMailServerNetAddressField;
            }
            set {
                this.personalMailServerNetAddressField = value;
            }
        }

        /// <remarks/>
        public VoiceMessagingMailServerProtocol personalMailServerProtocol {
            get {
                return this.personalMailServerProtocolField;
            }
            set {
                this.personalMailServerProtocolField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool personalMailServerProtocolSpecified {
            get {
                return this.personalMailServerProtocolFieldSpecified;
            }
            set {
                this.personalMailServerProtocolFieldSpecified = value;
            }
        }

        /// <remarks/>
        public bool personalMailServerRealDeleteForImap {
            get {
                return this.personalMailServerRealDeleteForImapField;
            }
            set {
                this.personalMailServerRealDeleteForImapField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool personalMailServerRealDeleteForImapSpecified {
            get {
                return this.personalMailServerRealDeleteForImapFieldSpecified;
            }
            set {
                this.personalMailServerRealDeleteForImapFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="token")]
        public string personalMailServerEmailAddress {
            get {
                return this.personalMailServerEmailAddressField;
            }
            set {
                this.personalMailServerEmailAddressField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="token")]
        public string personalMailServerUserId {
            get {
                return this.personalMailServerUserIdField;
            }
            set {
                this.personalMailServerUserIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="token")]
        public string personalMailServerPassword {
            get {
                return this.personalMailServerPasswordField;
            }
            set {
                this.personalMailServerPasswordField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://schema.broadsoft.com/xsi")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schema.broadsoft.com/xsi", IsNullable=false)]
    public partial class VoicePortal {
        
        private bool usePersonalizedNameField;
        
        private bool usePersonalizedNameFieldSpecified;
        
        private bool voicePortalAutoLoginField;
        
        private bool voicePortalAutoLoginFieldSpecified;
        
        private LabeledMediaFileResource personalizedNameAudioFileField;
        
        /// <remarks/>
        public bool usePersonalizedName {
            get {
                return this.usePersonalizedNameField;
            }
            set {
                this.usePersonalizedNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool usePersonalizedNameSpecified {
            get {
                return this.usePersonalizedNameFieldSpecified;
            }
            set {
                this.usePersonalizedNameFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public bool voicePortalAutoLogin {
            get {
                return this.voicePortalAutoLoginField;
            }
            set {
                this.voicePortalAutoLoginField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool voicePortalAutoLoginSpecified {
            get {
                return this.voicePortalAutoLoginFieldSpecified;
            }
            set {
                this.voicePortalAutoLoginFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public LabeledMediaFileResource personalizedNameAudioFile {
            get {
                return this.personalizedNameAudioFileField;
            }
            set {
                this.personalizedNameAudioFileField = value;
            }
        }
    }
}
