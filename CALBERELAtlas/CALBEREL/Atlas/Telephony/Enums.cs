/*
 * Flag sets and codes that describe the lines, calls, features, transfers, events and errors of
 * the telephony layer. Most are [Flags] enums tested with bitwise AND. Many members are further
 * names for a value already given, so several names can stand for one bit and a value's ToString
 * shows only one of them. An alias written as another member, or as an OR of members, takes
 * exactly that value, so changing the first member changes its aliases too. The two enums whose
 * bits go past the range of int use long as their base type.
 */
using System;

// Enums of the telephony framework. Plug-ins spell some members differently; a further spelling
// is added as a member with the same value.
namespace CALBEREL.Atlas.Telephony
{
    /// <summary>
    /// Four groups of bits that do not overlap: 0x1 to 0x40, the gateway bits 0x80 to 0x2000, the
    /// BS_ group 0x10000 to 0x80000, and the PBXTYPE_ bits 0x100000 and 0x200000. Any mix of them
    /// fits in one int.
    /// </summary>
    [Flags]
    public enum enumLineFlags
    {
        None = 0,
        Observed = 0x1,
        Interactive = 0x2,
        AddressingIsSupported = 0x4,
        SupportsMonitoring = 0x8,
        SupportsMonitoringOnly = 0x10,
        SupportsPickearConsulations = 0x20,
        VoiceMail = 0x40,
        /// <summary>
        /// The four BS_ authentication bits are independent; nothing here stops a value from
        /// carrying more than one of them.
        /// </summary>
        BS_AuthenticationUsed = 0x10000,
        BS_AuthenticationAvailable = 0x20000,
        BS_AuthenticationUnauthorized = 0x40000,
        BS_AuthenticationLocked = 0x80000,
        // Spellings of the FreeSWITCH gateway and FMC line (003)
        Line_HasCallControl = 0x80,
        Line_HasCallInfo = 0x100,
        Line_HasConferenceCall = 0x200,
        Line_HasPartyInfo = 0x400,
        Line_SupportsMessageWaiting = 0x800,
        PREV_SIP_ADR = 0x1000,
        PREV_SOFTPHONE = 0x2000,
        // The pbx types the internal-session PBX (003) names
        PBXTYPE_SIP = 0x100000,
        PBXTYPE_XCC = 0x200000,
    }

    /// <summary>Line state flags as reported to the server.</summary>
    [Flags]
    public enum enumLineStates
    {
        None = 0,
        Uninitialized = 0x1,
        Idle = 0x2,
        AccessEnabled = 0x4,
        ClosedAccess = 0x8,
        LineAvailable = 0x10,
        LineOutOfService = 0x20,
        PhoneSvcDown = 0x40,
        CallControlOutOfService = 0x80,
        Capability_Pickup = 0x100,
        Active = 0x200,
        Ringing = 0x400,
        Held = 0x800,
        /// <summary>
        /// CriticalError and the LS_/LSA_ names after it are aliases. LS_IDLE and LS_ONHOOK are
        /// both Idle (0x2); SO_FORWARDINGALL and both LSA_ALLOWS… names are LineAvailable (0x10). A
        /// value cannot tell these apart.
        /// </summary>
        CriticalError = CallControlOutOfService,
        /// <summary>
        /// InAllCases is 0x10 | 0x100 | 0x200 | 0x400 | 0x800 = 0xF10, a mask with no bit of its
        /// own.
        /// </summary>
        InAllCases = LineAvailable | Capability_Pickup | Active | Ringing | Held,
        LS_UNKNOWN = None, LS_IDLE = Idle, LS_ONHOOK = Idle, SON = AccessEnabled, SO_FORWARDINGALL = LineAvailable, LSA_ALLOWSINCOMINGCALLS = LineAvailable,
        LSA_ALLOWSOUTGOINGCALLS = LineAvailable, LSA_OUTOFSERVICE = LineOutOfService, LS_DISABLED = LineOutOfService, LS_ERROR_HW = CallControlOutOfService,
        // Spellings of the FreeSWITCH gateway and FMC line (003); its line and pbx states are states of an open line (AccessEnabled)
        Off = None,
        IDLE = Idle,
        Enabled = AccessEnabled,
        LS_ACTIVE = Active,
        LS_RINGING = Ringing,
        LS_HOLD = Held,
        LS_MIXEDHELDACTIVE = Active | Held,
        /// <summary>
        /// PBX_INSERVICE is 0x4 | 0x10 = 0x14 and PBX_UNKNOWN is 0x4 | 0x20 = 0x24. Testing (state
        /// &amp; X) == X needs both bits, but (state &amp; X) != 0 is already true for any state
        /// with AccessEnabled.
        /// </summary>
        PBX_INSERVICE = AccessEnabled | LineAvailable,
        Connected = LineAvailable,
        PBX_UNKNOWN = AccessEnabled | LineOutOfService,
        CONFIGURED = AccessEnabled,
        /// <summary>
        /// Assigned, Monitor and the other "AccessEnabled | bit" members share bit 0x4. Monitor is
        /// 0x4004, so a state of just AccessEnabled (0x4) makes (state &amp; Monitor) != 0 true.
        /// Test == Monitor to require its own bit 0x4000.
        /// </summary>
        Assigned = AccessEnabled | 0x2000,
        Monitor = AccessEnabled | 0x4000,
        /// <summary>
        /// LS_ONEHOLD, LS_OFFHOOK, LS_ONLYHELDTIME, LS_EMERGENCYCALL, LS_LICENSED and
        /// SP_ASSIST_ACTIVATED are single bits without AccessEnabled.
        /// </summary>
        LS_ONEHOLD = 0x8000,
        LS_OFFHOOK = 0x10000,
        LS_ONLYHELDTIME = 0x20000,
        LS_EMERGENCYCALL = 0x40000,
        LS_STATIC = AccessEnabled | 0x80000,
        LS_LICENSED = 0x100000,
        PBX_REG_SIP = AccessEnabled | 0x200000,
        PBX_REG_PBXUSER = AccessEnabled | 0x400000,
        RemoteBusy = AccessEnabled | 0x800000,
        RemoteIdle = AccessEnabled | 0x1000000,
        SP_ASSIST_ACTIVATED = 0x2000000,
        XPHONE_CALLBACK_ENABLED = AccessEnabled | 0x4000000,
        CallDelivery = AccessEnabled | 0x8000000,
        /// <summary>
        /// Consultation reaches bit 0x10000000. In this int-based enum, a literal of 0x80000000
        /// would not compile without a cast.
        /// </summary>
        Consultation = AccessEnabled | 0x10000000,
    }

    [Flags]
    public enum enumCallStates
    {
        Undefined = 0,
        Initializing = 0x1,
        Idle = 0x2,
        /// <summary>
        /// Disconnected is Idle (0x2), so a disconnected call and an idle call carry the same
        /// value.
        /// </summary>
        Disconnected = Idle,
        OnAlerting = 0x4,
        Dialing = 0x8,
        Collecting = 0x10,
        Connected = 0x20,
        OnHold = 0x40,
        Held = OnHold,
        OnHookError = 0x80,
        OnHookForced = 0x100,
        Redirected = 0x200,
        // Spellings of the FreeSWITCH gateway and FMC line (003)
        Null = Undefined,
        CS_INVALID = Undefined,
        Initial = Initializing,
        CS_IDLE = Idle,
        CS_OFFERED = OnAlerting,
        Offering = OnAlerting,
        Ringing = OnAlerting,
        CS_DIALING = Dialing,
        CS_CONNECTED = Connected,
        CS_HELD = OnHold,
        Hold = OnHold,
        ON_HOLD = OnHold,
        /// <summary>
        /// Alerting and its alias CALLED are bit 0x400, not the OnAlerting bit (0x4) that Ringing,
        /// Offering and CS_OFFERED name. For a state of Alerting, (state &amp; Ringing) != 0 is
        /// false.
        /// </summary>
        Alerting = 0x400,
        CALLED = Alerting,
        /// <summary>
        /// CS_DISCONNECTED and Dropped are bit 0x800, separate from Disconnected, which is Idle
        /// (0x2).
        /// </summary>
        CS_DISCONNECTED = 0x800,
        Dropped = CS_DISCONNECTED,
        CS_BUSY = 0x1000,
        CS_CONFERENCED = 0x2000,
        CS_HELD_TIME = 0x4000,
    }

    /// <summary>
    /// Base type long because the bits reach 0x80000000000 (bit 43); CSF_ESTABLISHED at 0x80000000
    /// would already not fit an int.
    /// </summary>
    [Flags]
    public enum enumCallStateFlags : long
    {
        None = 0,
        Incoming = 0x1,
        Outgoing = 0x2,
        VoIP = 0x4,
        Network = 0x8,
        NotInternal = 0x10,
        NotAnswered = 0x20,
        RemoteHeld = 0x40,
        /// <summary>
        /// Bit 0x80 and bits 0x20000 to 0x80000 are not used by any member.
        /// </summary>
        Transfer = 0x100,
        Consult = 0x200,
        Conference = 0x400,
        ConferenceChild = 0x800,
        Redirect = 0x1000,
        DivertTransfer = 0x2000,
        Divert = 0x4000,
        Deflect = 0x8000,
        Forward = 0x10000,
        CapPickup = 0x100000,
        CapDrop = 0x200000,
        /// <summary>
        /// CapsMask is 0x100000 | 0x200000 = 0x300000, so (flags &amp; CapsMask) keeps only the
        /// pickup and drop capabilities.
        /// </summary>
        CapsMask = CapPickup | CapDrop,
        // Spellings of the FreeSWITCH gateway and FMC line (003)
        AssCTConsultation = 0x400000,
        AssCTHold = 0x800000,
        AssCTIsVoip = 0x1000000,
        AssistentsUsed = 0x2000000,
        CSF_ASSISTED = 0x4000000,
        CSF_CALL_QUEUE = 0x8000000,
        CSF_CAMPON = 0x10000000,
        CSF_DEST_NOT_OBTAINABLE = 0x20000000,
        CSF_DEST_OFFERED = 0x40000000,
        CSF_ESTABLISHED = 0x80000000,
        CSF_FAIL = 0x100000000,
        CSF_HELD = 0x200000000,
        CSF_LOCAL = 0x400000000,
        CSF_MEDIA_ACTIVE = 0x800000000,
        CSF_REMOTE = 0x1000000000,
        CSF_SCREENED = 0x2000000000,
        CallType = 0x4000000000,
        ForwardedOff = 0x8000000000,
        MonitorCall = 0x10000000000,
        RedirectingType = 0x20000000000,
        RemoteAssistedCapable = 0x40000000000,
        Unscreened = 0x80000000000,
        /// <summary>
        /// These last names are aliases: CSF_CONFERENCED is Conference (0x400), Consultation is
        /// Consult (0x200), External is NotInternal (0x10), and Failed and Held are CSF_FAIL and
        /// CSF_HELD.
        /// </summary>
        CSF_CONFERENCED = Conference,
        Consultation = Consult,
        External = NotInternal,
        Failed = CSF_FAIL,
        Held = CSF_HELD,
    }

    /// <summary>Transfer modes; the line lists what it offers, a call what it allows now (names of one bit are aliases).</summary>
    [Flags]
    public enum enumTransferModes
    {
        None = 0,
        Blind = 0x1,
        Consultative = 0x2,
        /// <summary>
        /// Consult, Swap, Consult_Transfer, Divert and ToVoiceMail each name the bit just before
        /// them and add no bit of their own.
        /// </summary>
        Consult = Consultative,
        Conference = 0x4,
        QueryReconnect = 0x8,
        Swap = QueryReconnect,
        AlwaysOnHold = 0x10,
        ReconnectTransfer = 0x20,
        Consult_Transfer = ReconnectTransfer,
        Deflect = 0x40,
        Divert = Deflect,
        VoiceMail = 0x80,
        ToVoiceMail = VoiceMail,
        /// <summary>
        /// Park (0x800) and Split (0x4000) leave bits 0x100 to 0x400 and 0x1000 to 0x2000 unused.
        /// </summary>
        Park = 0x800,
        Split = 0x4000,
        none = None, TM_BLIND = Blind, TM_ATTENDED = Consultative,
        // Spellings of the FreeSWITCH gateway and FMC line (003)
        TM_NONE = None,
        TM_PURE = Blind,
        TM_CONSULTATION = Consultative,
        TM_CONFERENCE = Conference,
        /// <summary>
        /// From TM_BRIDGE (0x8000) up to RequestCalltype (0x2000000), each name is a new single
        /// bit; the TM_ names just above are aliases.
        /// </summary>
        TM_BRIDGE = 0x8000,
        TM_PARTYCHANGE = 0x10000,
        TM_TONEDIAL = 0x20000,
        BLIND_INIT = 0x40000,
        CONSULT_INIT = 0x80000,
        BlindAction = 0x100000,
        ConsultationAction = 0x200000,
        ConferenceAction = 0x400000,
        TransferAction = 0x800000,
        EnableIbt = 0x1000000,
        RequestCalltype = 0x2000000,
    }

    /// <summary>
    /// Base type long because bits run up to 1L &lt;&lt; 57. The shifts must stay 1L: in int, 1
    /// &lt;&lt; 39 would shift by 39 mod 32 = 7 and give 0x80, which is CallControl.
    /// </summary>
    [Flags]
    public enum enumFeatures : long
    {
        None = 0,
        DivertDestination = 0x1,
        DivertAll = 0x2,
        DivertOff = 0x4,
        DivertSalutation = 0x8,
        DivertMSN = 0x10,
        AlwaysForward = 0x20,
        DND = 0x40,
        CallControl = 0x80,
        TransferEnlargedShow = 0x100,
        /// <summary>
        /// FT_CFNOANSWER shares 0x100 with TransferEnlargedShow.
        /// </summary>
        FT_CFNOANSWER = TransferEnlargedShow,
        // Spellings of the FreeSWITCH gateway and FMC line (003)
        // FEATURE_NN is bit NN; the default line features of the gateway (2096) are FEATURE_04_FORWARD, CUSTOMER and FMC_CONTROLL
        FEATURE_04_FORWARD = 0x10L,
        CUSTOMER = 0x20L,
        FMC_CONTROLL = 0x800L,
        FEATURE_16_AUTO_ANSWER_RCV = 1L << 16,
        FEATURE_17_AUTO_ANSWER = 1L << 17,
        FEATURE_29_SET_BUSY = 1L << 29,
        FEATURE_39_LOGOUT = 1L << 39,
        FORWARDING = FEATURE_04_FORWARD,
        // The features the softphone line's handlers set mute (LSM) and speaker (AS) by: the bits it reports them as.
        AS = FEATURE_16_AUTO_ANSWER_RCV,
        /// <summary>
        /// FEATURE_FLASHING through XpectPhoneFeature use bits 41 to 57, leaving out 46, 47 and 54.
        /// </summary>
        FEATURE_FLASHING = 1L << 41,
        FMC = 1L << 42,
        FMC_fwd = 1L << 43,
        FMC_na = 1L << 44,
        FORWARDED_CALL_LIST = 1L << 45,
        // Mute and speaker are features of a softphone line (its SIP softphone reads them): two of the bits the line adds
        // for its softphone, the two its client may set (busy and logout are read-only).
        FeatMute = FEATURE_17_AUTO_ANSWER,
        FeatSpeaker = FEATURE_16_AUTO_ANSWER_RCV,
        Features_Consult = 1L << 48,
        Features_Consult2 = 1L << 49,
        Features_OneStepConference = 1L << 50,
        Features_OneStepTransfer = 1L << 51,
        Features_Transfer = 1L << 52,
        Features_Transfer2 = 1L << 53,
        /// <summary>
        /// LSM is FeatMute (bit 17) and AS is FeatSpeaker (bit 16), the same bits as the two
        /// FEATURE_1x auto-answer names.
        /// </summary>
        LSM = FEATURE_17_AUTO_ANSWER,
        SELECT_SOFTPHONE_SIP = 1L << 55,
        SoftphoneClientConfig = 1L << 56,
        XpectPhoneFeature = 1L << 57,
        /// <summary>
        /// Forwarding is FORWARDING, which is FEATURE_04_FORWARD (0x10).
        /// </summary>
        Forwarding = FORWARDING,
    }

    public enum enumFeatureStates
    {
        /// <summary>
        /// Not a [Flags] enum: the values 0 to 7 are distinct states compared for equality, and
        /// SON/SOFF, On/Off and the other aliases name 2 or 1.
        /// </summary>
        UnknownOrInvalid = 0,
        Disabled = 1,
        Enabled = 2,
        Toogle = 3,
        SON = Enabled, SOFF = Disabled,
        // Spellings of the FreeSWITCH gateway and FMC line (003)
        NotDefined = UnknownOrInvalid,
        Off = Disabled,
        On = Enabled,
        FSTATE_ON = Enabled,
        eActive = Enabled,
        Activate = Enabled,
        Toggle = Toogle,
        /// <summary>
        /// NotAvailable to uninstalled take 4 to 7 explicitly, so the aliases before them do not
        /// move them.
        /// </summary>
        NotAvailable = 4,
        Supported = 5,
        installed = 6,
        uninstalled = 7,
    }

    [Flags]
    public enum enumFeatureForwardFlags
    {
        /// <summary>
        /// Every member from ForwardAlways to UNCOND_2 (0x4000000) is its own bit; Empty is the
        /// only alias.
        /// </summary>
        None = 0,
        SendDestination = 0x1,
        VoiceMail = 0x2,
        Uri = 0x4,
        Contact = 0x8,
        // Spellings of the FreeSWITCH gateway and FMC line (003)
        Empty = None,
        ForwardAlways = 0x10,
        ForwardBusy = 0x20,
        ForwardNoAnswer = 0x40,
        ForwardUnavailable = 0x80,
        ForwardInactive = 0x100,
        ForwardLowBalance = 0x200,
        ForwardSimpleTimeFrame = 0x400,
        ForwardExternal = 0x800,
        ForwardInternal = 0x1000,
        ForwardModifierNotWhileInCall = 0x2000,
        ForwardModifierVoiceMail = 0x4000,
        Forward_FeatureActive = 0x8000,
        Forward_FeatureCancel = 0x10000,
        Forward_HasBusyForward = 0x20000,
        Forward_HasNoAnswerForward = 0x40000,
        Forward_HasStaticForward = 0x80000,
        Forward_HasUnavailableForward = 0x100000,
        NO_ANSWER = 0x200000,
        BUSY = 0x400000,
        BUSY_2 = 0x800000,
        BUSY_3 = 0x1000000,
        UNCOND = 0x2000000,
        UNCOND_2 = 0x4000000,
    }

    [Flags]
    public enum enumCallInfo
    {
        Empty = 0,
        TrackingID = 0x1,
        PartnerName = 0x2,
        InitialAddr = 0x4,
        DisplayedName = 0x8,
        Priority = 0x10,
        Service = 0x20,
        TransferList = 0x40,
        ConfList = 0x80,
        SupportsPrivateChat = 0x100, SupportsIModerate = 0x200, SupportsBackgroundMusic = 0x400, Readonly = 0x800,
        /// <summary>
        /// All_BroadSoft is 0xFF, the eight bits TrackingID to ConfList. The Supports… bits and
        /// Readonly (0x100 to 0x800) are outside it.
        /// </summary>
        All_BroadSoft = TrackingID | PartnerName | InitialAddr | DisplayedName | Priority | Service | TransferList | ConfList,
        // Spellings of the FreeSWITCH gateway and FMC line (003)
        CALLED_NUMBER_EVENT = 0x1000,
        CALL_FORWARDING_EVENT = 0x2000,
        CALL_FORWARDING_INSTALLED_ALL = 0x4000,
        CI_CALLERRORINFO = 0x8000,
        CI_CALLSTATEFLAGS2 = 0x10000,
        CI_CAMPON_DATA = 0x20000,
        CI_CONFERENCEPROPERTYDATA = 0x40000,
        CI_FLAGS2_DATA = 0x80000,
        CI_FMCNUMBER = 0x100000,
        REJECT = 0x200000,
        SELECT_SOFTPHONE_SIP = 0x400000,
        SET_FWD_BUSY = 0x800000,
        SET_FWD_BUSY_2 = 0x1000000,
        SET_FWD_BUSY_3 = 0x2000000,
        SET_FWD_NOANSWER = 0x4000000,
        SET_FWD_UNCOND = 0x8000000,
        SET_FWD_UNCOND_2 = 0x10000000,
        SET_FWD_UNCOND_3 = 0x20000000,
    }

    [Flags]
    public enum enumCallNumbers
    {
        None = 0,
        Partner = 0x1,
        Called = 0x2,
        Dialled = 0x4,
        Redirecting = 0x8,
        /// <summary>
        /// All is 0xF. The CN_LOCAL, CN_MONITOR and CN_TRANSFERREDTO bits (0x10 to 0x40) are in
        /// neither All nor Address_All.
        /// </summary>
        All = Partner | Called | Dialled | Redirecting,
        // Spellings of the FreeSWITCH gateway and FMC line (003)
        Address_All = All,
        CN_DESTINATION = Called,
        CN_REDIRECTING = Redirecting,
        CN_LOCAL = 0x10,
        CN_MONITOR = 0x20,
        CN_TRANSFERREDTO = 0x40,
    }

    /// <summary>
    /// CC_CALLSTATE and CC_INFO are State and Info; CC_CONNECTIVITY (0x10) and Capabilities (0x20)
    /// are new bits.
    /// </summary>
    [Flags] public enum enumCallChange { None = 0, State = 0x1, Flags = 0x2, Number = 0x4, Info = 0x8,
        CC_CALLSTATE = State, CC_INFO = Info, CC_CONNECTIVITY = 0x10, Capabilities = 0x20 }
    [Flags] public enum enumLineChange { None = 0, State = 0x1, Feature = 0x2 }
    /// <summary>
    /// enumPhoneChange, enumAgentChange and enumPickup hold only a zero member, and None and Empty
    /// of enumPhoneChange are one value.
    /// </summary>
    [Flags] public enum enumPhoneChange { Empty = 0, None = Empty }
    [Flags] public enum enumAgentChange { Empty = 0 }
    /// <summary>
    /// All is 0x7 and covers only Line, Call and Feature. The three _Event names after it are their
    /// aliases, and Agent_Event (0x8) through Unknown_Event (0x8000) lie outside All.
    /// </summary>
    [Flags] public enum enumEventFilter { None = 0, Line = 0x1, Call = 0x2, Feature = 0x4, All = Line | Call | Feature,
        Line_Event = Line, Call_State_Event = Call, Feature_Forward = Feature,
        Agent_Event = 0x8,
        CallParkRetrieved_Event = 0x10,
        Call_Info_Event = 0x20,
        Clear_CallInfo_Event = 0x40,
        Couple_Event = 0x80,
        Device_Specific_Event = 0x100,
        Digit_Event = 0x200,
        Line_State_Event = 0x400,
        Message_Waiting_Event = 0x800,
        OneStepConference_Event = 0x1000,
        OneStepTransfer_Event = 0x2000,
        Phone_Event = 0x4000,
        Unknown_Event = 0x8000,
    }
    [Flags] public enum enumPickup { Empty = 0 }
    [Flags] public enum enumLinePickupFlags { None = 0, Directed = 0x1 }

    /// <summary>
    /// Not [Flags], yet the hash members are bits 0x4 and 0x8, apart from the modes 0 to 2; a
    /// combination such as Normal | LOG_MODE2_ADD_UNIQUE_HASH = 5 has no name.
    /// </summary>
    public enum enumLogModes2 { Off = 0, Normal = 1, Append = 2, LOG_MODE2_NORMAL = Normal, LOG_MODE2_ADD_UNIQUE_HASH = 0x4, LOG_MODE2_ADD_ALWAYS_UNIQUE_HASH = 0x8 }
    /// <summary>
    /// Unknown is None (0).
    /// </summary>
    public enum enumLogCommands { None = 0, Flush = 1, Reopen = 2, Unknown = None }
    /// <summary>Log levels as the trace levels they are passed as.</summary>
    public enum enumLogLevel { Off = 0, Error = 1, Warning = 2, Progress = 3, Debug = 4 }

    /// <summary>
    /// Unset values count up from the member before: Success 0, Error 1 and so on,
    /// Conference_Failed_Pbx 22, and the FSTC_ codes 23 to 34.
    /// </summary>
    public enum enumTelErrors
    {
        Success = 0,
        Error,
        TEL_E_IO,
        InvalidParameter,
        Invalid_Argument,
        Invalid_Call,
        Property_Denied,
        Not_Initialized,
        Line_Open_Invalid_State,
        Line_Open_Failed,
        Line_OutOfService,
        Line_Not_Supported,
        Line_MakeCall_Failed,
        Line_Directed_Pickup_Failed,
        Line_Feature_Failed,
        Call_HasNot_Desired_State,
        New_Failed_Pbx,
        Drop_Failed_Pbx,
        Pickup_Failed_Pbx,
        Dial_Failed_Pbx,
        Hold_Failed_Pbx,
        Transfer_Failed_Pbx,
        Conference_Failed_Pbx,
        FSTC_NOT_REGISTERED, FSTC_OUT_OF_SERVICE, FSTC_INVALID_DIALING_STANDARD, FSTC_INVALID_CAPABILITY_CONFIG, FSTC_INVALID_LINE_CONFIG,
        FSTC_INVALID_CAPABILITY_LIST, FSTC_MISSING_CAPABILITY_LIST, FSTC_CAPABILITY_LIST_FULL, FSTC_DUPLICATE_CAPABILITY, FSTC_CAPABILITY_NOT_FOUND,
        FSTC_TRANSFER_FAILED, FSTC_DUPLICATE_CONNECTION,
        /// <summary>
        /// Every name on this line aliases a code above; NOT_ONLINE is 10 and NO_DEVICE_CAPS is 11.
        /// </summary>
        CTEC_NOERROR = Success, CTEC_GENERAL = Error, NOT_ONLINE = Line_OutOfService, NO_DEVICE_CAPS = Line_Not_Supported,
        // Spellings of the FreeSWITCH gateway and FMC line (003)
        UnspecifiedError = Error,
        INVALID_ARGUMENT = Invalid_Argument,
        TELERR_INVALIDARG = Invalid_Argument,
        NOT_SUPPORTED = Line_Not_Supported,
        LineFeaturesNotSupported = Line_Not_Supported,
        /// <summary>
        /// A new member without a value placed right after TE_CONFERENCE (22) would get 23 and
        /// collide with FSTC_NOT_REGISTERED.
        /// </summary>
        TE_CONFERENCE = Conference_Failed_Pbx,
        /// <summary>
        /// Set to 100, so the members after it count on from there: OperationNotValidInCurrentState
        /// is 101 and TE_INTERNAL is 107, clear of 0 to 34.
        /// </summary>
        OPERATION_FAILED = 100,
        Operation_Failed = OPERATION_FAILED,
        OperationNotValidInCurrentState,
        LinePbxInconsistent,
        TAPIERR_USE,
        TELERR_MEDIA_CONNECTION_FAILED,
        TE_APPL,
        TE_CONNECT,
        TE_INTERNAL,
    }

    /// <summary>
    /// Holds only the nested DeviceCategory enum, reached as CSTA.DeviceCategory.
    /// </summary>
    public static class CSTA
    {
        public enum DeviceCategory { Unknown = 0, Phone = 1 }
    }
}
