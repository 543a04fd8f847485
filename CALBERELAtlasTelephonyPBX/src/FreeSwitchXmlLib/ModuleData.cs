// The call controller module's own data, as XML: database commands (dbApiCmd) and the objects they carry (conferences
// with their members, a line's one-number (FMC) settings, forwardings, the gateway's number format and internal numbers),
// which the module also sends back in its events (xcc::conference, xcc::line).
using System;
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib
{
    /// <summary>What a database command does with its items.</summary>
    public enum Action { @new, update, remove, delete, set, create, cleanup }

    /// <summary>A database command of the module: the action and its items.</summary>
    [XmlRoot("dbApiCmd")]
    public class dbApiCmd
    {
        [XmlAttribute] public Action action;

        [XmlElement("Conference", typeof(Conference))]
        [XmlElement("FmcGw", typeof(FmcGw))]
        [XmlElement("FmcForwarding", typeof(FmcForwarding))]
        [XmlElement("CnoData", typeof(CnoData))]
        [XmlElement("InternalNumberMap", typeof(InternalNumberMap))]
        [XmlElement("CommonDB", typeof(CommonDB))]
        public object[] Items;
    }

    // ----- conferences -------------------------------------------------------------------------

    public enum Language { en, de, fr, it }

    public enum Locked { Unlocked, Locked }

    /// <summary>The recording of a room: Inactive as the module reports a started recording, then Paused/Resumed, Terminated.</summary>
    public enum RecordingActionType { None, Inactive, Paused, Resumed, Terminated }

    /// <summary>Which part of a conference an update carries.</summary>
    public enum ActionExtension { room, members }

    [Flags]
    public enum ConferenceFlags { none = 0, Locked = 1, HasModerator = 2, EWaitingRoom = 4, ending = 8 }

    /// <summary>A member's role; Moderator is the spelling some callers use for moderator.</summary>
    public enum Role { unknown, member, moderator, organizer, owner, ModeratorFake, ParticipanteFake, Moderator = moderator }

    /// <summary>Whether the module could take a member (Error: the member's message tells why).</summary>
    public enum Result { Ok, Error }

    [Flags]
    public enum ConferenceMemberExtendedFlags { none = 0, activator = 1, creator = 2, idIsSecure = 4, idIsInsecure = 8, HasModerator = 16 }

    /// <summary>A member's flags in the switch's conference (as FreeSWITCH's speak/hear/talking/moderator).</summary>
    [Flags]
    public enum ConfMemberFlags { none = 0, speak = 1, hear = 2, talking = 4, moderator = 8 }

    /// <summary>Which volume a member event changed.</summary>
    public enum VolumeTypeChange { none, input, output }

    /// <summary>A conference: guid = the room's call guid, name = its database guid (and the switch's conference name).</summary>
    public class Conference
    {
        [XmlAttribute] public string guid;
        [XmlAttribute] public string name;
        [XmlAttribute] public string subject;
        [XmlAttribute] public string groupName;
        [XmlAttribute] public long startTime;
        [XmlAttribute] public long endTime;
        [XmlAttribute] public string cnoServiceId;
        [XmlAttribute] public string profileName;
        [XmlAttribute] public int capabilities;
        [XmlAttribute] public string moderatorPassword;
        [XmlAttribute] public string memberPassword;
        [XmlAttribute] public ConferenceFlags flags;
        [XmlAttribute] public string extended;
        [XmlAttribute] public Language language;
        [XmlAttribute] public Locked locked;
        [XmlAttribute] public bool isActive;
        [XmlAttribute] public RecordingActionType recordingType;
        [XmlAttribute] public string recordingPath;

        private ActionExtension m_actionExtension;
        [XmlAttribute] public ActionExtension actionExtension { get => m_actionExtension; set { m_actionExtension = value; actionExtensionSpecified = true; } }
        [XmlIgnore] public bool actionExtensionSpecified;

        [XmlArray("members"), XmlArrayItem("member")] public ConferenceMember[] members;
    }

    /// <summary>A conference member: guid = its call guid, name = its database guid, id = the user (or the switch's member id in events).</summary>
    public class ConferenceMember
    {
        [XmlAttribute] public string guid;
        [XmlAttribute] public string name;
        [XmlAttribute] public string id;
        [XmlAttribute] public string uuid;
        [XmlAttribute] public bool idIsXPhoneUser;
        [XmlAttribute] public Role type;
        [XmlAttribute] public Result result;
        [XmlAttribute] public string message;
        [XmlAttribute] public string dialinId;
        [XmlAttribute] public string toHeader;
        [XmlAttribute] public string alternativeDialInData;
        [XmlAttribute] public string conferenceCallingNumberExt;
        [XmlAttribute] public int capabilities;
        [XmlAttribute] public string xmppAddress;
        [XmlAttribute] public string displayName;
        [XmlAttribute] public string dnReference;
        [XmlAttribute] public ConferenceMemberExtendedFlags extendedFlags;
        [XmlElement("emailAddress")] public string[] emailAddresses;
        [XmlElement("fromHeader")] public string[] fromHeaders;
        [XmlElement("dependCallGuid")] public string[] dependCallGuids;
        public ConferenceMemberProperty property;
    }

    /// <summary>The member's state in the switch's conference.</summary>
    public class ConferenceMemberProperty
    {
        [XmlAttribute] public ConfMemberFlags flags;
        [XmlAttribute] public int energy;
        [XmlAttribute] public int currentEnergy;
        [XmlAttribute] public int volume;
        [XmlAttribute] public VolumeTypeChange volumeType;
    }

    // ----- one number (FMC) --------------------------------------------------------------------

    public enum FollowMe { None, Disabled, Enabled, eOn, eOff, eAuto }

    /// <summary>A gateway's one-number settings with one line's (FmcUser).</summary>
    public class FmcGw
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public string inPrefix;
        [XmlAttribute] public string outPrefix;
        [XmlAttribute] public bool useRedirectingId;
        [XmlAttribute] public string diversionPattern;
        [XmlAttribute] public string globalExtension;
        [XmlAttribute] public bool changed;
        public FmcGwFmcUser FmcUser;
    }

    public class FmcGwFmcUser
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public bool isActive;
        [XmlAttribute] public string extension;
        [XmlAttribute] public string fmcNumber;
        [XmlAttribute] public FollowMe followMe;
        [XmlAttribute] public bool isFollowMeEnabled;
        [XmlAttribute] public string fromNumber;
        [XmlAttribute] public string fromName;
        [XmlAttribute] public string redirectingId;
        [XmlAttribute] public bool isSoftphoneEnabled;
        [XmlAttribute] public bool isVideoSupported;
        [XmlAttribute] public string tag;
        [XmlAttribute] public bool changed;
        [XmlElement("param")] public FmcGwFmcUserParam[] param;
    }

    public class FmcGwFmcUserParam : NameValue { }

    // ----- forwarding --------------------------------------------------------------------------

    public enum ForwardingType
    {
        None, Inactive, Always, Busy, NoAnswer, Unavailable, Lowbalance, SimpleTimeframe, ComplexTimeframe,
        FollowMe, dialOneNumber, nonReachable,
    }

    /// <summary>A forwarding's state: enabled for internal/external callers, to voice mail, not while in a call; On/CallList_On for the one-number entries.</summary>
    [Flags]
    public enum ForwardState
    {
        Inactive = 0, EnabledInternal = 1, EnabledExternal = 2, ForwardToVoiceMail = 4, ForwardToVoiceMailIntern = 8,
        ComplexTimeframeNotWhileInCallExtern = 16, ComplexTimeframeNotWhileInCallIntern = 32, On = 64, CallList_On = 128,
        enabled = On,
    }

    public class FmcForwarding
    {
        [XmlAttribute] public string gwName;
        [XmlAttribute] public string lineName;
        [XmlAttribute] public ForwardingType type;
        [XmlAttribute] public ForwardState state;
        [XmlAttribute] public string numberInt;
        [XmlAttribute] public string numberExt;
        /// <summary>No-answer delay (seconds).</summary>
        [XmlAttribute] public int time;
    }

    // ----- gateway data ------------------------------------------------------------------------

    /// <summary>The number format of a gateway's location (the module formats numbers with it).</summary>
    public class CnoData
    {
        [XmlAttribute] public string gwName;
        [XmlAttribute] public string countryCode;
        [XmlAttribute] public string areaCode;
        [XmlAttribute] public string homeNumber;
        [XmlAttribute] public uint internalCnoLength;
        [XmlAttribute] public string internationalDialPrefix;
        [XmlAttribute] public string longDistanceDialPrefix;
        /// <summary>More settings as "name=value;".</summary>
        [XmlAttribute] public string additional;
    }

    /// <summary>Numbers a gateway routes internally (conference and call-center dial-ins).</summary>
    public class InternalNumberMap
    {
        [XmlAttribute] public string gwName;
        [XmlElement("number")] public string[] numbers;
    }

    /// <summary>The module's common database.</summary>
    public class CommonDB { }

    // ----- other -------------------------------------------------------------------------------

    /// <summary>Kinds of softphone a line can use, and how calls ring on them (all or any; also for outgoing calls).</summary>
    [Flags]
    public enum SoftphoneType
    {
        // The line's checks (SoftphoneIsRingingTypeAvailable) read the types as sets: every type, and those reached by
        // calling out (the mobile softphone, whose registration must be fresh).
        None = 0, Desktop = 1, Mobile = 2, All = Desktop | Mobile, All_CallOut = Mobile, Any = Desktop | Mobile, Any_CallOut = Mobile,
        UNKNOWN = None, SOFTPHONE_DESKTOP = Desktop, SOFTPHONE_MOBILE = Mobile,
    }

    public enum SipTransport { UDP, TCP, TLS }
}
