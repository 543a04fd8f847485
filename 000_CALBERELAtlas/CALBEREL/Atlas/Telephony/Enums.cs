using System;

// Enums of the telephony framework. Plug-ins spell some members differently; a further spelling
// is added as a member with the same value.
namespace CALBEREL.Atlas.Telephony
{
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
        BS_AuthenticationUsed = 0x10000,
        BS_AuthenticationAvailable = 0x20000,
        BS_AuthenticationUnauthorized = 0x40000,
        BS_AuthenticationLocked = 0x80000,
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
        CriticalError = CallControlOutOfService,
        InAllCases = LineAvailable | Capability_Pickup | Active | Ringing | Held,
        LS_UNKNOWN = None, LS_IDLE = Idle, LS_ONHOOK = Idle, SON = AccessEnabled, SO_FORWARDINGALL = LineAvailable, LSA_ALLOWSINCOMINGCALLS = LineAvailable,
        LSA_ALLOWSOUTGOINGCALLS = LineAvailable, LSA_OUTOFSERVICE = LineOutOfService, LS_DISABLED = LineOutOfService, LS_ERROR_HW = CallControlOutOfService,
    }

    [Flags]
    public enum enumCallStates
    {
        Undefined = 0,
        Initializing = 0x1,
        Idle = 0x2,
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
    }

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
        CapsMask = CapPickup | CapDrop,
    }

    /// <summary>Transfer modes; the line lists what it offers, a call what it allows now (names of one bit are aliases).</summary>
    [Flags]
    public enum enumTransferModes
    {
        None = 0,
        Blind = 0x1,
        Consultative = 0x2,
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
        Park = 0x800,
        Split = 0x4000,
        none = None, TM_BLIND = Blind, TM_ATTENDED = Consultative,
    }

    [Flags]
    public enum enumFeatures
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
        FT_CFNOANSWER = TransferEnlargedShow,
    }

    public enum enumFeatureStates
    {
        UnknownOrInvalid = 0,
        Disabled = 1,
        Enabled = 2,
        Toogle = 3,
        SON = Enabled, SOFF = Disabled,
    }

    [Flags]
    public enum enumFeatureForwardFlags
    {
        None = 0,
        SendDestination = 0x1,
        VoiceMail = 0x2,
        Uri = 0x4,
        Contact = 0x8,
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
        All_BroadSoft = TrackingID | PartnerName | InitialAddr | DisplayedName | Priority | Service | TransferList | ConfList,
    }

    [Flags]
    public enum enumCallNumbers
    {
        None = 0,
        Partner = 0x1,
        Called = 0x2,
        Dialled = 0x4,
        Redirecting = 0x8,
        All = Partner | Called | Dialled | Redirecting,
    }

    [Flags] public enum enumCallChange { None = 0, State = 0x1, Flags = 0x2, Number = 0x4, Info = 0x8 }
    [Flags] public enum enumLineChange { None = 0, State = 0x1, Feature = 0x2 }
    [Flags] public enum enumPhoneChange { Empty = 0, None = Empty }
    [Flags] public enum enumAgentChange { Empty = 0 }
    [Flags] public enum enumEventFilter { None = 0, Line = 0x1, Call = 0x2, Feature = 0x4, All = Line | Call | Feature }
    [Flags] public enum enumPickup { Empty = 0 }
    [Flags] public enum enumLinePickupFlags { None = 0, Directed = 0x1 }

    public enum enumLogModes2 { Off = 0, Normal = 1, Append = 2, LOG_MODE2_NORMAL = Normal, LOG_MODE2_ADD_UNIQUE_HASH = 0x4, LOG_MODE2_ADD_ALWAYS_UNIQUE_HASH = 0x8 }
    public enum enumLogCommands { None = 0, Flush = 1, Reopen = 2, Unknown = None }
    /// <summary>Log levels as the trace levels they are passed as.</summary>
    public enum enumLogLevel { Off = 0, Error = 1, Warning = 2, Progress = 3, Debug = 4 }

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
        CTEC_NOERROR = Success, CTEC_GENERAL = Error, NOT_ONLINE = Line_OutOfService, NO_DEVICE_CAPS = Line_Not_Supported,
    }

    public static class CSTA
    {
        public enum DeviceCategory { Unknown = 0, Phone = 1 }
    }
}
