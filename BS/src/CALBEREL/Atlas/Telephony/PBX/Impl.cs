using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

#pragma warning disable CS0162, CS1591

namespace CALBEREL.Atlas.Telephony.PBX
{
    [Flags]
    public enum BSLineFlags : long
    {
        Empty = 0L,

        AutoStartConference = 1L << 0,
        AutoDndFwdSync = 1L << 1,
        UpdateVoiceMailForwardingAfterCallCollecting = 1L << 2,

        PartnerNumber_IgnoreSip = 1L << 3,
        PartnerNumber_PreferTel = 1L << 4,

        RejectCallToVoiceMail = 1L << 5,
        RejectCallDeclineBusy = 1L << 6,

        SwapHoldWithHold = 1L << 7,

        PartnerNumber_DetectVoiceMail = 1L << 8,

        Default = PartnerNumber_DetectVoiceMail + RejectCallDeclineBusy + PartnerNumber_PreferTel + UpdateVoiceMailForwardingAfterCallCollecting + AutoDndFwdSync,
    }
}
namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    #region User
    enum BSParamName
    {
        userid,
        callid,
        callid1,
        callid2,
        address,
        channelid,
        subscriptionid,
        number,
        extension,
        playdtmf,
        start,
        results,
        decline,
        declineReason,
        groupId,
    }

    interface IBSParamValue
    {
        string BSParamValue();
    }
    #endregion

    #region connection
    [Flags]
    enum BSConnectionFlags
    {
        Empty = 0x0,
        EnableTransferEncodingChunked = 0x1,
    }

    enum BSConnectionType
    {
        http,
        https,
        tcp,
        tls,
    }

    enum BSConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Failed,
    }

    enum BSMethod
    {
        POST,
        GET,
        PUT,
        DELETE,
    }
    #endregion
}

#region Broadsoft.XSD generated code - proper indentation removed for better readability

namespace BS
{
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum ExecutiveRolloverActionType
    {
        [XmlEnum("Voice Messaging")]
        VoiceMessaging,
        
        Forward,
        
        [XmlEnum("No Answer Processing")]
        NoAnswerProcessing,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum ExecutiveScreeningAlertType
    {
        Silent,
        
        [XmlEnum("Ring Splash")]
        RingSplash,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum ExtendedFileResourceSelection
    {
        File,
        
        URL,
        
        Default,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum FileSelectionType
    {
        File,
        
        URL,
        
        Default,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum GroupNightForwardingUserServiceActivationMode
    {
        [XmlEnum("Automatic On")]
        AutomaticOn,
        
        [XmlEnum("Always On")]
        AlwaysOn,
        
        Off,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum HookStatus
    {
        [XmlEnum("Off-Hook")]
        OffHook,
        
        [XmlEnum("On-Hook")]
        OnHook,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum HotelingHostAccessLevel
    {
        Enterprise,
        
        Group,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum HuntPolicy
    {
        Circular,
        
        Regular,
        
        Simultaneous,
        
        Uniform,
        
        Weighted,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum InterceptInboundCall
    {
        [XmlEnum("Intercept All")]
        InterceptAll,
        
        [XmlEnum("Allow All")]
        AllowAll,
        
        [XmlEnum("Allow System Dns")]
        AllowSystemDns,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum InternalReleaseCause
    {
        Busy,
        
        Forbidden,
        
        [XmlEnum("Routing Failure")]
        RoutingFailure,
        
        [XmlEnum("Global Failure")]
        GlobalFailure,
        
        [XmlEnum("Request Failure")]
        RequestFailure,
        
        [XmlEnum("Server Failure")]
        ServerFailure,
        
        [XmlEnum("Translation Failure")]
        TranslationFailure,
        
        [XmlEnum("Temporarily Unavailable")]
        TemporarilyUnavailable,
        
        [XmlEnum("User Not Found")]
        UserNotFound,
        
        [XmlEnum("Request Timeout")]
        RequestTimeout,
        
        [XmlEnum("Dial Tone Timeout")]
        DialToneTimeout,
        
        [XmlEnum("Insufficient Credits")]
        InsufficientCredits,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/XspXMLInterface", IncludeInSchema=false)]
    public enum ItemChoiceType
    {
        [XmlEnum(":authorization")]
        authorization,
        
        [XmlEnum(":credentials")]
        credentials,
        
        [XmlEnum(":ssoCredentials")]
        ssoCredentials,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi", IncludeInSchema=false)]
    public enum ItemsChoiceType
    {
        allDayEvent,
        
        endTime,
        
        startTime,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum MediaFileType
    {
        WMA,
        
        WAV,
        
        [XmlEnum("3GP")]
        Item3GP,
        
        MOV,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum MeetMeConferenceRecordingState
    {
        [XmlEnum("Not Started")]
        NotStarted,
        
        Recording,
        
        Pause,
        
        End,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum MeetMeConferenceRecordingStoppedReason
    {
        Normal,
        
        [XmlEnum("Max Recording File Size Reached")]
        MaxRecordingFileSizeReached,
        
        [XmlEnum("Silence Only")]
        SilenceOnly,
        
        [XmlEnum("Media Failure")]
        MediaFailure,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum MeetMeConferencingConferenceAttendeeNotification
    {
        [XmlEnum("Play Tone")]
        PlayTone,
        
        [XmlEnum("Play Recorded Name")]
        PlayRecordedName,
        
        [XmlEnum("No Notification")]
        NoNotification,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum MeetMeConferencingConferenceStatus
    {
        Active,
        
        Inactive,
        
        Expired,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum MeetMeConferencingConferenceType
    {
        Reservationless,
        
        [XmlEnum("One Time")]
        OneTime,
        
        [XmlEnum("Recurring Daily")]
        RecurringDaily,
        
        [XmlEnum("Recurring Weekly")]
        RecurringWeekly,
        
        [XmlEnum("Recurring Monthly")]
        RecurringMonthly,
        
        [XmlEnum("Recurring Yearly")]
        RecurringYearly,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum MessageMediaFileType
    {
        TIF,
        
        WAV,
        
        MOV,
        
        MP3,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum Month
    {
        January,
        
        February,
        
        March,
        
        April,
        
        May,
        
        June,
        
        July,
        
        August,
        
        September,
        
        October,
        
        November,
        
        December,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum NetworkType
    {
        Private,
        
        Public,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum OutlookIntegrationContactRetrieval
    {
        [XmlEnum("Retrieve Default Contact Folder Only")]
        RetrieveDefaultContactFolderOnly,
        
        [XmlEnum("Retrieve All Contacts")]
        RetrieveAllContacts,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum OverflowReason
    {
        size,
        
        time,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum PauseResumeNotifyMethod
    {
        none,
        
        announcement,
        
        beeponly,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum PersonalAssistantPresence
    {
        None,
        
        [XmlEnum("Business Trip")]
        BusinessTrip,
        
        [XmlEnum("Gone for the Day")]
        GonefortheDay,
        
        Lunch,
        
        Meeting,
        
        [XmlEnum("Out Of Office")]
        OutOfOffice,
        
        [XmlEnum("Temporarily Out")]
        TemporarilyOut,
        
        Training,
        
        Unavailable,
        
        Vacation,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum Personality
    {
        Originator,
        
        Terminator,
        
        [XmlEnum("Click-to-Dial")]
        ClicktoDial,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum PlayCollectType
    {
        Treatment,
        
        MOH,
        
        Ringback,
        
        Busy,
        
        [XmlEnum("Silence ")]
        Silence,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum PlayCompletionReason
    {
        Match,
        
        NoMatch,
        
        Timeout,
        
        EOF,
        
        [XmlEnum("Stopped-OutOfQueue")]
        StoppedOutOfQueue,
        
        [XmlEnum("Stopped-NewPlayCollect")]
        StoppedNewPlayCollect,
        
        [XmlEnum("Stopped-OfferedWithRingback")]
        StoppedOfferedWithRingback,
        
        Error,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum PresentationIndicator
    {
        Anonymous,
        
        [XmlEnum("Anonymous Name")]
        AnonymousName,
        
        [XmlEnum("Anonymous URI")]
        AnonymousURI,
        
        [XmlEnum("Anonymous Unavailable")]
        AnonymousUnavailable,
        
        Public,
        
        Unavailable,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum PriorityAlertCriteriaFromDnSelection
    {
        [XmlEnum("Any External")]
        AnyExternal,
        
        [XmlEnum("Specified Only")]
        SpecifiedOnly,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum PushToTalkAccessListSelection
    {
        [XmlEnum("Allow Calls From Selected Users")]
        AllowCallsFromSelectedUsers,
        
        [XmlEnum("Allow Calls From Everyone Except Selected Users")]
        AllowCallsFromEveryoneExceptSelectedUsers,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum PushToTalkOutgoingConnectionSelection
    {
        [XmlEnum("One Way")]
        OneWay,
        
        [XmlEnum("Two Way")]
        TwoWay,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum RecallType
    {
        [XmlEnum("Busy Camp On Callback")]
        BusyCampOnCallback,
        
        [XmlEnum("Call Transfer Recall")]
        CallTransferRecall,
        
        [XmlEnum("Call Park Recall")]
        CallParkRecall,
        
        [XmlEnum("Automatic Hold/Retrieve Recall")]
        AutomaticHoldRetrieveRecall,
        
        [XmlEnum("Executive-Assistant Call Push Recall")]
        ExecutiveAssistantCallPushRecall,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum RecordingControls
    {
        none,
        
        @record,
        
        pause,
        
        [XmlEnum("pause-stop")]
        pausestop,
        
        resume,
        
        [XmlEnum("resume-stop")]
        resumestop,
        
        stop,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum RecordingState
    {
        Pending,
        
        Started,
        
        Paused,
        
        Failed,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum RecordingStoppedReason
    {
        [XmlEnum("User Requested")]
        UserRequested,
        
        Failure,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum RedirectReason
    {
        [XmlEnum("user-busy")]
        userbusy,
        
        [XmlEnum("no-answer")]
        noanswer,
        
        unavailable,
        
        unconditional,
        
        [XmlEnum("time-of-day")]
        timeofday,
        
        [XmlEnum("do-not-disturb")]
        donotdisturb,
        
        deflection,
        
        [XmlEnum("follow-me")]
        followme,
        
        [XmlEnum("out-of-service")]
        outofservice,
        
        away,
        
        transfer,
        
        voicemail,
        
        [XmlEnum("hunt-group")]
        huntgroup,
        
        [XmlEnum("call-center")]
        callcenter,
        
        [XmlEnum("route-point")]
        routepoint,
        
        unknown,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum RedirectingPresentationIndicator
    {
        Anonymous,
        
        [XmlEnum("Anonymous Name")]
        AnonymousName,
        
        [XmlEnum("Anonymous URI")]
        AnonymousURI,
        
        Public,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum ReleasingParty
    {
        localRelease,
        
        remoteRelease,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum RoutePointCallFailureReason
    {
        CallFailureRequested,
        
        CallFailureDueToInactivity,
        
        RoutePointFailure,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum RoutePointCallReleaseReason
    {
        CallReleaseRequested,
        
        NoAnswerTimeOut,
        
        ReleasedWithCause,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    [XmlRootAttribute(Namespace="http://schema.broadsoft.com/xsi", IsNullable=false)]
    public enum RoutePointState
    {
        Normal,
        
        Failed,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum RoutePointStateChangeReason
    {
        FailureDetected,
        
        ExternalRequest,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum ScheduleLevel
    {
        Group,
        
        User,
        
        Enterprise,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum ScheduleType
    {
        Holiday,
        
        Time,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum SelectiveCallRejectionCriteriaCallTypeSelection
    {
        Any,
        
        Forwarded,
        
        [XmlEnum("Specified Only")]
        SpecifiedOnly,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum ServiceInvocationBasicCallType
    {
        Group,
        
        Enterprise,
        
        Network,
        
        [XmlEnum("Network URL")]
        NetworkURL,
        
        Repair,
        
        Emergency,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum ServiceInvocationDisposition
    {
        [XmlEnum("Automatic Hold/Retrieve")]
        AutomaticHoldRetrieve,
        
        [XmlEnum("Call Forward Always")]
        CallForwardAlways,
        
        [XmlEnum("Call Forward Busy")]
        CallForwardBusy,
        
        [XmlEnum("Call Forward No Answer")]
        CallForwardNoAnswer,
        
        [XmlEnum("Call Forward Not Reachable")]
        CallForwardNotReachable,
        
        [XmlEnum("Call Forward Selective")]
        CallForwardSelective,
        
        [XmlEnum("Call Park")]
        CallPark,
        
        [XmlEnum("Call Pickup")]
        CallPickup,
        
        Deflection,
        
        [XmlEnum("Directed Call Pickup")]
        DirectedCallPickup,
        
        [XmlEnum("Distribution from Call Center")]
        DistributionfromCallCenter,
        
        [XmlEnum("Distribution from Hunt Group")]
        DistributionfromHuntGroup,
        
        [XmlEnum("Distribution from Route Point")]
        DistributionfromRoutePoint,
        
        [XmlEnum("Do Not Disturb")]
        DoNotDisturb,
        
        [XmlEnum("Fax Deposit")]
        FaxDeposit,
        
        [XmlEnum("Find-me/Follow-me")]
        FindmeFollowme,
        
        [XmlEnum("Group Night Forwarding")]
        GroupNightForwarding,
        
        [XmlEnum("Personal Assistant")]
        PersonalAssistant,
        
        [XmlEnum("Sequential Ring")]
        SequentialRing,
        
        [XmlEnum("Series Completion")]
        SeriesCompletion,
        
        [XmlEnum("Simultaneous Ring")]
        SimultaneousRing,
        
        [XmlEnum("Third Party Deflection")]
        ThirdPartyDeflection,
        
        [XmlEnum("Third Party Voice Mail Support")]
        ThirdPartyVoiceMailSupport,
        
        [XmlEnum("Transfer Consult")]
        TransferConsult,
        
        [XmlEnum("Trunk Group Forward Capacity Exceeded")]
        TrunkGroupForwardCapacityExceeded,
        
        [XmlEnum("Trunk Group Forward Unreachable")]
        TrunkGroupForwardUnreachable,
        
        [XmlEnum("Trunk Group Forward Unconditional")]
        TrunkGroupForwardUnconditional,
        
        [XmlEnum("Voice Messaging")]
        VoiceMessaging,
        
        [XmlEnum("Voice Mail Transfer")]
        VoiceMailTransfer,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum SimultaneousRingSelection
    {
        [XmlEnum("Do not Ring if on a Call")]
        DonotRingifonaCall,
        
        [XmlEnum("Ring for all Incoming Calls")]
        RingforallIncomingCalls,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum TreatmentCompletionReason
    {
        EOF,
        
        remoteRelease,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum VoiceMessagingDisableMessageDepositSelection
    {
        Disconnect,
        
        Forward,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum VoiceMessagingMailServerProtocol
    {
        POP3,
        
        IMAP,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum VoiceMessagingMessageProcessing
    {
        [XmlEnum("Unified Voice and Email Messaging")]
        UnifiedVoiceandEmailMessaging,
        
        [XmlEnum("Deliver To Email Address Only")]
        DeliverToEmailAddressOnly,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum VoiceMessagingNoAnswerGreetingSelection
    {
        Default,
        
        Personal,
        
        Alternate01,
        
        Alternate02,
        
        Alternate03,
    }
    [Serializable()]
    [GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [XmlTypeAttribute(Namespace="http://schema.broadsoft.com/xsi")]
    public enum VoiceMessagingUserMailServerSelection
    {
        [XmlEnum("Group Mail Server")]
        GroupMailServer,
        
        [XmlEnum("Personal Mail Server")]
        PersonalMailServer,
    }
}
#endregion
