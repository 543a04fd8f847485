namespace BS
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schema.broadsoft.com/xsi")]
    public class NonNegativeIntWithSeverity
    {

        private int valueField;

        private int severityField;

        private bool severityFieldSpecified;

        private int prevSeverityField;

        private bool prevSeverityFieldSpecified;

        private int thresholdField;

        private bool thresholdFieldSpecified;

        /// <remarks/>
        public int value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }

        /// <remarks/>
        public int severity
        {
            get
            {
                return this.severityField;
            }
            set
            {
                this.severityField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool severitySpecified
        {
            get
            {
                return this.severityFieldSpecified;
            }
            set
            {
                this.severityFieldSpecified = value;
            }
        }

        /// <remarks/>
        public int prevSeverity
        {
            get
            {
                return this.prevSeverityField;
            }
            set
            {
                this.prevSeverityField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool prevSeveritySpecified
        {
            get
            {
                return this.prevSeverityFieldSpecified;
            }
            set
            {
                this.prevSeverityFieldSpecified = value;
            }
        }

        /// <remarks/>
        public int threshold
        {
            get
            {
                return this.thresholdField;
            }
            set
            {
                this.thresholdField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool thresholdSpecified
        {
            get
            {
                return this.thresholdFieldSpecified;
            }
            set
            {
                this.thresholdFieldSpecified = value;
            }
        }
    }
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schema.broadsoft.com/xsi")]
    public class AgentStateInformation
    {

        private AgentState stateField;

        private TimestampWithSeverity stateTimestampField;

        private string unavailableCodeField;

        private string wrapUpCallIdField;

        private long signInTimestampField;

        private bool signInTimestampFieldSpecified;

        private int totalAvailableTimeField;

        private bool totalAvailableTimeFieldSpecified;

        private NonNegativeIntWithSeverity averageWrapUpTimeField;

        private string wrapUpCallCenterUserIdField;

        /// <remarks/>
        public AgentState state
        {
            get
            {
                return this.stateField;
            }
            set
            {
                this.stateField = value;
            }
        }

        /// <remarks/>
        public TimestampWithSeverity stateTimestamp
        {
            get
            {
                return this.stateTimestampField;
            }
            set
            {
                this.stateTimestampField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType = "token")]
        public string unavailableCode
        {
            get
            {
                return this.unavailableCodeField;
            }
            set
            {
                this.unavailableCodeField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType = "token")]
        public string wrapUpCallId
        {
            get
            {
                return this.wrapUpCallIdField;
            }
            set
            {
                this.wrapUpCallIdField = value;
            }
        }

        /// <remarks/>
        public long signInTimestamp
        {
            get
            {
                return this.signInTimestampField;
            }
            set
            {
                this.signInTimestampField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool signInTimestampSpecified
        {
            get
            {
                return this.signInTimestampFieldSpecified;
            }
            set
            {
                this.signInTimestampFieldSpecified = value;
            }
        }

        /// <remarks/>
        public int totalAvailableTime
        {
            get
            {
                return this.totalAvailableTimeField;
            }
            set
            {
                this.totalAvailableTimeField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool totalAvailableTimeSpecified
        {
            get
            {
                return this.totalAvailableTimeFieldSpecified;
            }
            set
            {
                this.totalAvailableTimeFieldSpecified = value;
            }
        }

        /// <remarks/>
        public NonNegativeIntWithSeverity averageWrapUpTime
        {
            get
            {
                return this.averageWrapUpTimeField;
            }
            set
            {
                this.averageWrapUpTimeField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType = "token")]
        public string wrapUpCallCenterUserId
        {
            get
            {
                return this.wrapUpCallCenterUserIdField;
            }
            set
            {
                this.wrapUpCallCenterUserIdField = value;
            }
        }
    }
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schema.broadsoft.com/xsi")]
    public class ACDAgentJoinInfo
    {

        private string acdUserIdField;

        private EmptyContent joinedField;

        private int skillLevelField;

        private bool skillLevelFieldSpecified;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType = "token")]
        public string acdUserId
        {
            get
            {
                return this.acdUserIdField;
            }
            set
            {
                this.acdUserIdField = value;
            }
        }

        /// <remarks/>
        public EmptyContent joined
        {
            get
            {
                return this.joinedField;
            }
            set
            {
                this.joinedField = value;
            }
        }

        /// <remarks/>
        public int skillLevel
        {
            get
            {
                return this.skillLevelField;
            }
            set
            {
                this.skillLevelField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool skillLevelSpecified
        {
            get
            {
                return this.skillLevelFieldSpecified;
            }
            set
            {
                this.skillLevelFieldSpecified = value;
            }
        }
    }
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schema.broadsoft.com/xsi")]
    public class CallCenterMonitoringStatus
    {

        private NonNegativeIntWithSeverity averageHandlingTimeField;

        private NonNegativeIntWithSeverity expectedWaitTimeField;

        private NonNegativeIntWithSeverity averageSpeedOfAnswerField;

        private NonNegativeIntWithSeverity longestWaitTimeField;

        private NonNegativeIntWithSeverity numCallsInQueueField;

        private int numAgentsAssignedField;

        private int numAgentsStaffedField;

        private int numStaffedAgentsIdleField;

        private int numStaffedAgentsUnavailableField;

        /// <remarks/>
        public NonNegativeIntWithSeverity averageHandlingTime
        {
            get
            {
                return this.averageHandlingTimeField;
            }
            set
            {
                this.averageHandlingTimeField = value;
            }
        }

        /// <remarks/>
        public NonNegativeIntWithSeverity expectedWaitTime
        {
            get
            {
                return this.expectedWaitTimeField;
            }
            set
            {
                this.expectedWaitTimeField = value;
            }
        }

        /// <remarks/>
        public NonNegativeIntWithSeverity averageSpeedOfAnswer
        {
            get
            {
                return this.averageSpeedOfAnswerField;
            }
            set
            {
                this.averageSpeedOfAnswerField = value;
            }
        }

        /// <remarks/>
        public NonNegativeIntWithSeverity longestWaitTime
        {
            get
            {
                return this.longestWaitTimeField;
            }
            set
            {
                this.longestWaitTimeField = value;
            }
        }

        /// <remarks/>
        public NonNegativeIntWithSeverity numCallsInQueue
        {
            get
            {
                return this.numCallsInQueueField;
            }
            set
            {
                this.numCallsInQueueField = value;
            }
        }

        /// <remarks/>
        public int numAgentsAssigned
        {
            get
            {
                return this.numAgentsAssignedField;
            }
            set
            {
                this.numAgentsAssignedField = value;
            }
        }

        /// <remarks/>
        public int numAgentsStaffed
        {
            get
            {
                return this.numAgentsStaffedField;
            }
            set
            {
                this.numAgentsStaffedField = value;
            }
        }

        /// <remarks/>
        public int numStaffedAgentsIdle
        {
            get
            {
                return this.numStaffedAgentsIdleField;
            }
            set
            {
                this.numStaffedAgentsIdleField = value;
            }
        }

        /// <remarks/>
        public int numStaffedAgentsUnavailable
        {
            get
            {
                return this.numStaffedAgentsUnavailableField;
            }
            set
            {
                this.numStaffedAgentsUnavailableField = value;
            }
        }
    }
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schema.broadsoft.com/xsi")]
    public class ACDQueueEntry
    {

        private string callIdField;

        private string extTrackingIdField;

        private PartyInformation remotePartyField;

        private long addTimeField;

        private long removeTimeField;

        private bool removeTimeFieldSpecified;

        private EmptyContent mandatoryEntranceField;

        private EmptyContent bouncedField;

        private EmptyContent reorderedField;

        private int preservedWaitTimeField;

        private bool preservedWaitTimeFieldSpecified;

        private string acdNameField;

        private Address acdNumberField;

        private ACDPriorityType acdPriorityField;

        private bool acdPriorityFieldSpecified;

        private long addTimeInPriorityBucketField;

        private bool addTimeInPriorityBucketFieldSpecified;

        private int preservedWaitTimeInPriorityBucketField;

        private bool preservedWaitTimeInPriorityBucketFieldSpecified;

        private string answeringUserIdField;

        private string answeringCallIdField;

        private string answeringNetworkCallIdField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType = "token")]
        public string callId
        {
            get
            {
                return this.callIdField;
            }
            set
            {
                this.callIdField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType = "token")]
        public string extTrackingId
        {
            get
            {
                return this.extTrackingIdField;
            }
            set
            {
                this.extTrackingIdField = value;
            }
        }

        /// <remarks/>
        public PartyInformation remoteParty
        {
            get
            {
                return this.remotePartyField;
            }
            set
            {
                this.remotePartyField = value;
            }
        }

        /// <remarks/>
        public long addTime
        {
            get
            {
                return this.addTimeField;
            }
            set
            {
                this.addTimeField = value;
            }
        }

        /// <remarks/>
        public long removeTime
        {
            get
            {
                return this.removeTimeField;
            }
            set
            {
                this.removeTimeField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool removeTimeSpecified
        {
            get
            {
                return this.removeTimeFieldSpecified;
            }
            set
            {
                this.removeTimeFieldSpecified = value;
            }
        }

        /// <remarks/>
        public EmptyContent mandatoryEntrance
        {
            get
            {
                return this.mandatoryEntranceField;
            }
            set
            {
                this.mandatoryEntranceField = value;
            }
        }

        /// <remarks/>
        public EmptyContent bounced
        {
            get
            {
                return this.bouncedField;
            }
            set
            {
                this.bouncedField = value;
            }
        }

        /// <remarks/>
        public EmptyContent reordered
        {
            get
            {
                return this.reorderedField;
            }
            set
            {
                this.reorderedField = value;
            }
        }

        /// <remarks/>
        public int preservedWaitTime
        {
            get
            {
                return this.preservedWaitTimeField;
            }
            set
            {
                this.preservedWaitTimeField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool preservedWaitTimeSpecified
        {
            get
            {
                return this.preservedWaitTimeFieldSpecified;
            }
            set
            {
                this.preservedWaitTimeFieldSpecified = value;
            }
        }

        /// <remarks/>
        public string acdName
        {
            get
            {
                return this.acdNameField;
            }
            set
            {
                this.acdNameField = value;
            }
        }

        /// <remarks/>
        public Address acdNumber
        {
            get
            {
                return this.acdNumberField;
            }
            set
            {
                this.acdNumberField = value;
            }
        }

        /// <remarks/>
        public ACDPriorityType acdPriority
        {
            get
            {
                return this.acdPriorityField;
            }
            set
            {
                this.acdPriorityField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool acdPrioritySpecified
        {
            get
            {
                return this.acdPriorityFieldSpecified;
            }
            set
            {
                this.acdPriorityFieldSpecified = value;
            }
        }

        /// <remarks/>
        public long addTimeInPriorityBucket
        {
            get
            {
                return this.addTimeInPriorityBucketField;
            }
            set
            {
                this.addTimeInPriorityBucketField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool addTimeInPriorityBucketSpecified
        {
            get
            {
                return this.addTimeInPriorityBucketFieldSpecified;
            }
            set
            {
                this.addTimeInPriorityBucketFieldSpecified = value;
            }
        }

        /// <remarks/>
        public int preservedWaitTimeInPriorityBucket
        {
            get
            {
                return this.preservedWaitTimeInPriorityBucketField;
            }
            set
            {
                this.preservedWaitTimeInPriorityBucketField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool preservedWaitTimeInPriorityBucketSpecified
        {
            get
            {
                return this.preservedWaitTimeInPriorityBucketFieldSpecified;
            }
            set
            {
                this.preservedWaitTimeInPriorityBucketFieldSpecified = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType = "token")]
        public string answeringUserId
        {
            get
            {
                return this.answeringUserIdField;
            }
            set
            {
                this.answeringUserIdField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType = "token")]
        public string answeringCallId
        {
            get
            {
                return this.answeringCallIdField;
            }
            set
            {
                this.answeringCallIdField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType = "token")]
        public string answeringNetworkCallId
        {
            get
            {
                return this.answeringNetworkCallIdField;
            }
            set
            {
                this.answeringNetworkCallIdField = value;
            }
        }
    }
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schema.broadsoft.com/xsi")]
    public class Redirection
    {

        private PartyInformation partyField;

        private RedirectReason reasonField;

        private bool reasonFieldSpecified;

        private int counterField;

        private bool counterFieldSpecified;

        /// <remarks/>
        public PartyInformation party
        {
            get
            {
                return this.partyField;
            }
            set
            {
                this.partyField = value;
            }
        }

        /// <remarks/>
        public RedirectReason reason
        {
            get
            {
                return this.reasonField;
            }
            set
            {
                this.reasonField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool reasonSpecified
        {
            get
            {
                return this.reasonFieldSpecified;
            }
            set
            {
                this.reasonFieldSpecified = value;
            }
        }

        /// <remarks/>
        public int counter
        {
            get
            {
                return this.counterField;
            }
            set
            {
                this.counterField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool counterSpecified
        {
            get
            {
                return this.counterFieldSpecified;
            }
            set
            {
                this.counterFieldSpecified = value;
            }
        }
    }
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schema.broadsoft.com/xsi")]
    public class SequentialRingLocation
    {

        private Address addressField;

        private int numberOfRingsField;

        private bool numberOfRingsFieldSpecified;

        private bool answerConfirmationRequiredField;

        private bool answerConfirmationRequiredFieldSpecified;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public Address address
        {
            get
            {
                return this.addressField;
            }
            set
            {
                this.addressField = value;
            }
        }

        /// <remarks/>
        public int numberOfRings
        {
            get
            {
                return this.numberOfRingsField;
            }
            set
            {
                this.numberOfRingsField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool numberOfRingsSpecified
        {
            get
            {
                return this.numberOfRingsFieldSpecified;
            }
            set
            {
                this.numberOfRingsFieldSpecified = value;
            }
        }

        /// <remarks/>
        public bool answerConfirmationRequired
        {
            get
            {
                return this.answerConfirmationRequiredField;
            }
            set
            {
                this.answerConfirmationRequiredField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool answerConfirmationRequiredSpecified
        {
            get
            {
                return this.answerConfirmationRequiredFieldSpecified;
            }
            set
            {
                this.answerConfirmationRequiredFieldSpecified = value;
            }
        }
    }
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schema.broadsoft.com/xsi")]
    public class SecurityClassificationInfo
    {

        private string[] allowedLevelsField;

        private string overrideLevelField;

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("classification", DataType = "token", IsNullable = false)]
        public string[] allowedLevels
        {
            get
            {
                return this.allowedLevelsField;
            }
            set
            {
                this.allowedLevelsField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType = "token", IsNullable = true)]
        public string overrideLevel
        {
            get
            {
                return this.overrideLevelField;
            }
            set
            {
                this.overrideLevelField = value;
            }
        }
    }
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schema.broadsoft.com/xsi")]
    public class CommPilotExpressRedirectionWithException
    {

        private bool sendCallsToVoiceMailExceptExcludedAddressesField;

        private bool sendCallsToVoiceMailExceptExcludedAddressesFieldSpecified;

        private Address excludedAddress1Field;

        private Address excludedAddress2Field;

        private Address excludedAddress3Field;

        private Address forwardToAddressField;

        /// <remarks/>
        public bool sendCallsToVoiceMailExceptExcludedAddresses
        {
            get
            {
                return this.sendCallsToVoiceMailExceptExcludedAddressesField;
            }
            set
            {
                this.sendCallsToVoiceMailExceptExcludedAddressesField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool sendCallsToVoiceMailExceptExcludedAddressesSpecified
        {
            get
            {
                return this.sendCallsToVoiceMailExceptExcludedAddressesFieldSpecified;
            }
            set
            {
                this.sendCallsToVoiceMailExceptExcludedAddressesFieldSpecified = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public Address excludedAddress1
        {
            get
            {
                return this.excludedAddress1Field;
            }
            set
            {
                this.excludedAddress1Field = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public Address excludedAddress2
        {
            get
            {
                return this.excludedAddress2Field;
            }
            set
            {
                this.excludedAddress2Field = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public Address excludedAddress3
        {
            get
            {
                return this.excludedAddress3Field;
            }
            set
            {
                this.excludedAddress3Field = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public Address forwardToAddress
        {
            get
            {
                return this.forwardToAddressField;
            }
            set
            {
                this.forwardToAddressField = value;
            }
        }
    }
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schema.broadsoft.com/xsi")]
    public class CommPilotExpressEmailNotify
    {

        private bool sendEmailField;

        private bool sendEmailFieldSpecified;

        private string emailAddressField;

        /// <remarks/>
        public bool sendEmail
        {
            get
            {
                return this.sendEmailField;
            }
            set
            {
                this.sendEmailField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool sendEmailSpecified
        {
            get
            {
                return this.sendEmailFieldSpecified;
            }
            set
            {
                this.sendEmailFieldSpecified = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType = "token", IsNullable = true)]
        public string emailAddress
        {
            get
            {
                return this.emailAddressField;
            }
            set
            {
                this.emailAddressField = value;
            }
        }
    }
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schema.broadsoft.com/xsi")]
    public class CommPilotExpressRedirection
    {

        private CommPilotExpressRedirectionAction actionField;

        private bool actionFieldSpecified;

        private Address forwardingAddressField;

        /// <remarks/>
        public CommPilotExpressRedirectionAction action
        {
            get
            {
                return this.actionField;
            }
            set
            {
                this.actionField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool actionSpecified
        {
            get
            {
                return this.actionFieldSpecified;
            }
            set
            {
                this.actionFieldSpecified = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public Address forwardingAddress
        {
            get
            {
                return this.forwardingAddressField;
            }
            set
            {
                this.forwardingAddressField = value;
            }
        }
    }
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schema.broadsoft.com/xsi")]
    public class FlexibleSeatingGuestAccessDevice
    {

        private string deviceNameField;

        private AccessDeviceLevel deviceLevelField;

        private string deviceLinePortField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType = "token")]
        public string deviceName
        {
            get
            {
                return this.deviceNameField;
            }
            set
            {
                this.deviceNameField = value;
            }
        }

        /// <remarks/>
        public AccessDeviceLevel deviceLevel
        {
            get
            {
                return this.deviceLevelField;
            }
            set
            {
                this.deviceLevelField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType = "token")]
        public string deviceLinePort
        {
            get
            {
                return this.deviceLinePortField;
            }
            set
            {
                this.deviceLinePortField = value;
            }
        }
    }
}
