/*
 * Declares service, session-end, session-event and session-type enums. Each starts with Unknown =
 * 0, so a default value reads as Unknown and later members count up from 1.
 */
namespace CALBEREL.Atlas.Telephony.PBX.Internal
{

    public enum ServiceState
    {
        Unknown = 0,
        InService,
        OutOfService
    }

    public enum SessionEndCause
    {
        Unknown = 0,
        SessionFailed,
        SessionDisconnected,
        Canceld,
        CallError,
        SdpProcessingError
    }

    public enum SessionEventType
    {
        Unknown = 0,
        Connecting,
        Connected,
        Update,
        Failed,
        Disconnected
    }
    public enum SessionType
    {
        Unknown = 0,
        Screenharing,
        AudioVideo
    }


}
