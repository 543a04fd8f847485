namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
    /// <summary>Call-leg events, turned from FreeSWITCH's channel events (two spellings where callers use two).</summary>
    public enum CallLegMsg
    {
        Create, Outgoing, Progress, ProgressMedia, Ring, Ringing, Active, Hold, MohStop, Join, LegUpdate, Hangup, Destroy,
        Replace, Forwarding, Forwarded, NoAnswer, VdKitCommands, CallQualityInfo,
        callChannelCallState, callMediaBugStart, callMediaBugStop, callStreamNoMedia,
        callChannelDestroy = Destroy, callChannelReplace = Replace, callUpdate = LegUpdate,
    }

    public enum CallLegCALBERELMsg { None, CallForwarding }

    public enum CallDirection { Inbound, Outbound }

    public enum LegControlMsg { ConnectionStateChanged, FreeSwitchNodeStatus, GatewayStatus }

    public enum GatewayControlMsg { Status, GatewayPublish, ConfigurationWritten, GatewayConfigurationReceived, EventNetworkInformationNeeded }

    public enum LineControlMsg { Connected, Config, Fmc_Number, Fmc_Forwarding }

    public enum ConfigurationAction { Add, Delete }

    /// <summary>Conference session events (names as the conference module and its callers spell them).</summary>
    public enum ConfSessionEventType
    {
        Init, New, Change, Delete, Added, Deleted, Kicked, Ringing, EnergyLevel, VideoFloorChange, FilesEnd, Discoved, ResourceListE,
        // The module's answer to a booked ad-hoc room (its members' dial-in numbers), as the softphone calls wait for it.
        Join = ResourceListE,
    }

    /// <summary>Configuration sections the call controller's module takes as XML (FreeSWITCH's own names, lower case, where callers use them).</summary>
    public enum enumConfigurationType
    {
        configuration, sofia_configs, console_conf, opus, VC4bConferenceConfService, C4BFMCLine_USER_DIRECTORY,
        Gateway, Profile, Directory,
        Dialplan, Acl,
        dialplan = Dialplan, dialplans = Dialplan, acl = Acl,
    }

    public enum enumJobType
    {
        Call, BridgeSeamless, BypassMedia, ConferenceCall, ConsultationCall, DropBridge, DropConsultation, HoldBridge, UnholdBridge,
        SwapHoldBridge, TransferConsulation, BlindTransfer, Redirect, SendDigits,
        sctConferenceConnect, sctConsultationTransfer, sctHoldViaDisplace, sctUnholdViaDisplace, sctSendDtmf,
        MAKE_CALL = Call,
    }

    public enum enumJobResult { Pending, Success, Error, DONE = Success }

    /// <summary>What happened to an AsyncCmd: sent to the switch, or finished without being kept as a job (UNSAVE).</summary>
    [System.Flags]
    public enum enumAsyncCmdState { None = 0, Sent = 1, UNSAVE = 2 }

    public enum SessionControlError
    {
        noError, Unhandled, NotRegistered, InvalidLineAddress, InvalidDialingStandard, InvalidCapabilityConfig, InvalidLineConfig,
        InvalidCapabilityList, MissingCapabilityList, CapabilityListFull, DuplicateCapability, CapabilityNotFound, TransferFailed,
        DuplicateConnection, CALL_ATTEMPT_FAILED, Cancel,
        NoError = noError,
    }
}
