// Names of the line properties the plug-ins share, by group (the constant is the property name).
namespace CALBEREL.Atlas.Telephony
{
    /// <summary>
    /// These four values are the same strings as the CallInfos constants in Prop, so either class
    /// can key the same property. Like every constant in these classes, they are compile-time
    /// constants, so a caller in another assembly keeps the value it was built against until it is
    /// rebuilt.
    /// </summary>
    public static class CALLINFOS_RESOURCES
    {
        public const string CallInfos = "CallInfos";
        public const string CallInfosExternal = "CallInfosExternal";
        public const string CallInfosReadonly = "CallInfosReadonly";
        public const string CallInfosWithEvents = "CallInfosWithEvents";
    }
    /// <summary>
    /// Each value equals its constant's own name. PropertyCollection lookups ignore case, so the
    /// property definitions may spell these names with different casing.
    /// </summary>
    public static class CONFERENCE_RESOURCES
    {
        public const string ConferenceActivationCheckInterval = "ConferenceActivationCheckInterval";
        public const string ConferenceActivationDeltaPost = "ConferenceActivationDeltaPost";
        public const string ConferenceActivationDeltaPre = "ConferenceActivationDeltaPre";
        public const string ConferenceAutoAuthEnabled = "ConferenceAutoAuthEnabled";
        public const string ConferenceCheckTime = "ConferenceCheckTime";
        public const string ConferenceComfortNoise = "ConferenceComfortNoise";
        public const string ConferenceDeleteAfterDays = "ConferenceDeleteAfterDays";
        public const string ConferenceDeleteAfterDaysShort = "ConferenceDeleteAfterDaysShort";
        public const string ConferenceDialInIdLength = "ConferenceDialInIdLength";
        public const string ConferenceEnableCheckCalls = "ConferenceEnableCheckCalls";
        public const string ConferenceFlags = "ConferenceFlags";
        public const string ConferenceIntervalCheckCalls = "ConferenceIntervalCheckCalls";
        public const string ConferenceMemberCaps = "ConferenceMemberCaps";
        public const string ConferencePinLength = "ConferencePinLength";
        public const string ConferenceRoomCaps = "ConferenceRoomCaps";
    }
    /// <summary>
    /// Same string as Prop.Features and FEATURE_RESOURCES' counterpart in Prop, so both key the
    /// same property.
    /// </summary>
    public static class FEATURE_RESOURCES
    {
        public const string Features = "Features";
    }
    /// <summary>
    /// The ScreenShare names mirror the Video names one to one. The one exception is the mode pair,
    /// which is ScreenShareVideoMode against VideoMode.
    /// </summary>
    public static class VIDEO_RESOURCES
    {
        public const string ScreenShareCanvasSize = "ScreenShareCanvasSize";
        public const string ScreenShareCodecBandwidth = "ScreenShareCodecBandwidth";
        public const string ScreenShareEnabled = "ScreenShareEnabled";
        public const string ScreenShareFlags = "ScreenShareFlags";
        public const string ScreenShareFps = "ScreenShareFps";
        public const string ScreenShareLayoutName = "ScreenShareLayoutName";
        public const string ScreenShareQuality = "ScreenShareQuality";
        public const string ScreenShareVideoMode = "ScreenShareVideoMode";
        public const string VideoCanvasSize = "VideoCanvasSize";
        public const string VideoCodecBandwidth = "VideoCodecBandwidth";
        public const string VideoEnabled = "VideoEnabled";
        public const string VideoFlags = "VideoFlags";
        public const string VideoFps = "VideoFps";
        public const string VideoLayoutName = "VideoLayoutName";
        public const string VideoMode = "VideoMode";
        public const string VideoQuality = "VideoQuality";
    }
}
