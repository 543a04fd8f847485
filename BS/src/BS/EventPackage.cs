namespace BS
{
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum EventPackage 
    {    
        [System.Xml.Serialization.XmlEnumAttribute("Advanced Call")]
        AdvancedCall,
        
        [System.Xml.Serialization.XmlEnumAttribute("Basic Call")]
        BasicCall,
        
        [System.Xml.Serialization.XmlEnumAttribute("BroadWorks Anywhere")]
        BroadWorksAnywhere,
        
        [System.Xml.Serialization.XmlEnumAttribute("Call Center Agent")]
        CallCenterAgent,
        
        [System.Xml.Serialization.XmlEnumAttribute("Call Center Agent Monitoring")]
        CallCenterAgentMonitoring,
        
        [System.Xml.Serialization.XmlEnumAttribute("Call Center Configuration")]
        CallCenterConfiguration,
        
        [System.Xml.Serialization.XmlEnumAttribute("Call Center Monitoring")]
        CallCenterMonitoring,
        
        [System.Xml.Serialization.XmlEnumAttribute("Call Center Queue")]
        CallCenterQueue,
        
        [System.Xml.Serialization.XmlEnumAttribute("Call Forwarding Always")]
        CallForwardingAlways,
        
        [System.Xml.Serialization.XmlEnumAttribute("Call Forwarding Busy")]
        CallForwardingBusy,
        
        [System.Xml.Serialization.XmlEnumAttribute("Call Forwarding No Answer")]
        CallForwardingNoAnswer,
        
        [System.Xml.Serialization.XmlEnumAttribute("Call Park")]
        CallPark,
        
        [System.Xml.Serialization.XmlEnumAttribute("Call Recording")]
        CallRecording,
        
        [System.Xml.Serialization.XmlEnumAttribute("Call Transfer")]
        CallTransfer,
        
        [System.Xml.Serialization.XmlEnumAttribute("Call Waiting")]
        CallWaiting,
        
        [System.Xml.Serialization.XmlEnumAttribute("Collaborate Room")]
        CollaborateRoom,
        
        [System.Xml.Serialization.XmlEnumAttribute("CommPilot Express")]
        CommPilotExpress,
        
        [System.Xml.Serialization.XmlEnumAttribute("Do Not Disturb")]
        DoNotDisturb,
        
        [System.Xml.Serialization.XmlEnumAttribute("Flexible Seating Guest")]
        FlexibleSeatingGuest,
        
        [System.Xml.Serialization.XmlEnumAttribute("Hoteling Guest")]
        HotelingGuest,
        
        [System.Xml.Serialization.XmlEnumAttribute("Last Number Redial")]
        LastNumberRedial,
        
        [System.Xml.Serialization.XmlEnumAttribute("Meet Me Conference")]
        MeetMeConference,
        
        [System.Xml.Serialization.XmlEnumAttribute("Music On Hold")]
        MusicOnHold,
        
        [System.Xml.Serialization.XmlEnumAttribute("N-Way Call")]
        NWayCall,
        
        [System.Xml.Serialization.XmlEnumAttribute("Personal Assistant")]
        PersonalAssistant,
        
        [System.Xml.Serialization.XmlEnumAttribute("Remote Office")]
        RemoteOffice,
        
        [System.Xml.Serialization.XmlEnumAttribute("Route Point Queue")]
        RoutePointQueue,
        
        [System.Xml.Serialization.XmlEnumAttribute("Security Classification")]
        SecurityClassification,
        
        [System.Xml.Serialization.XmlEnumAttribute("Sequential Ring")]
        SequentialRing,
        
        [System.Xml.Serialization.XmlEnumAttribute("Simultaneous Ring Personal")]
        SimultaneousRingPersonal,
        
        [System.Xml.Serialization.XmlEnumAttribute("Standard Call")]
        StandardCall,
        
        [System.Xml.Serialization.XmlEnumAttribute("Third-Party Voice Mail Support")]
        ThirdPartyVoiceMailSupport,
        
        [System.Xml.Serialization.XmlEnumAttribute("Three-Way Call")]
        ThreeWayCall,
        
        [System.Xml.Serialization.XmlEnumAttribute("Voice Mail Message Summary")]
        VoiceMailMessageSummary,
        
        [System.Xml.Serialization.XmlEnumAttribute("Voice Messaging")]
        VoiceMessaging,
    }
}
