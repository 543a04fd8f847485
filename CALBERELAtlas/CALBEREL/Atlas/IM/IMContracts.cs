/*
 * Declares the instant-messaging types that pass between the server's IM service and a module that
 * brings a chat channel: channels, chat and message states, send results, messages and the two
 * contracts. A module registers its channel with SrvRegister, then calls the service to create,
 * accept, message and close sessions. The service calls the module back through
 * IIMClientSrvCallbackContract. Sessions are identified throughout by the DateTime of their
 * creation. IMChatSession formats that DateTime as text and uses it to tell multi-user sessions
 * from one-to-one sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.IM
{
    public enum IMChannels
    {
        Chat,
        XMPP
    }

    public enum IMChatState
    {
        Active,
        Composing,
        Idle,
        Paused,
        /// <summary>
        /// invited, joined and left continue the numbering as 4, 5 and 6.
        /// </summary>
        invited,
        joined,
        left
    }

    public enum IMMessageState
    {
        Success,
        Error,
        Failed,
        RcvError,
        Undelivered
    }

    /// <summary>The protocol a message went out on. Two names stand for SIP.</summary>
    public enum IMSendMessageProtocol
    {
        XMPP,
        SIP,
        Sip = SIP,
        /// <summary>
        /// Sip reuses SIP's value 1, so OfficeCommunicator takes 2.
        /// </summary>
        OfficeCommunicator
    }

    [Flags]
    public enum IMSessionFlags
    {
        /// <summary>
        /// None, 0, is the only defined value.
        /// </summary>
        None = 0
    }

    [Flags]
    public enum IMMessageFlags
    {
        None = 0
    }

    /// <summary>The outcome of sending one message.</summary>
    public class IMSendMessageInfo
    {
        public IMSendMessageInfo(string messageId, IMMessageState state, IMSendMessageProtocol protocol, int errorCode, string errorMessage)
        {
            MessageId = messageId;
            State = state;
            Protocol = protocol;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public string MessageId { get; }
        public IMMessageState State { get; }
        public IMSendMessageProtocol Protocol { get; }
        public int ErrorCode { get; }
        public string ErrorMessage { get; }

        public override string ToString() => $"{MessageId}: {State} via {Protocol} ({ErrorCode} {ErrorMessage})";
    }

    /// <summary>One chat message.</summary>
    public class IMMessage
    {
        public string MessageId { get; set; }
        public ATUri Sender { get; set; }
        public string RawMessage { get; set; }

        /// <summary>The message for a trace: its length only, never its text.</summary>
        public string PrivacyTraceMessage => $"<{RawMessage?.Length ?? 0} characters>";
    }

    public class IMSessionInfo
    {
        public IMChannels Channel { get; set; }
    }

    /// <summary>Chat sessions are identified by their creation time.</summary>
    public static class IMChatSession
    {
        public static string FormatSessionId(DateTime a_sessionId) => FormatSessionId(a_sessionId, null);

        /// <summary>
        /// The 21 digits run from the four-digit year down to seven fractional-second digits, the
        /// DateTime's full tick precision, and a non-empty suffix follows a slash. Kind is not
        /// written, so a Local id and a Utc id with the same ticks give the same text.
        /// </summary>
        public static string FormatSessionId(DateTime a_sessionId, string a_suffix) =>
            a_sessionId.ToString("yyyyMMddHHmmssfffffff", CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(a_suffix) ? string.Empty : "/" + a_suffix);

        /// <summary>A multi-user chat session: its id carries DateTimeKind.Local (one-to-one sessions are Utc).</summary>
        public static bool IsMUCSession(DateTime a_sessionId) => a_sessionId.Kind == DateTimeKind.Local;
    }

    /// <summary>The server's IM service as a module that brings a channel sees it.</summary>
    public interface IIMClientSrvContract
    {
        void SrvRegister(IMChannels a_channel);
        void SrvUnregister();
        /// <summary>
        /// The DateTime in the result is the new session's id, which the other session calls take
        /// as a_sessionId.
        /// </summary>
        Task<Tuple<DateTime, IMSendMessageInfo>> CreateSessionAsync(ATUri a_sender, List<ATUri> a_members, IMChannels a_channel, string a_subject,
            string a_message, IMMessageFlags a_messageFlags, IMSessionFlags a_sessionFlags, string a_tag, object a_data1, object a_data2,
            object a_data3, object a_data4);
        Task AcceptSessionAsync(ATUri a_user, DateTime a_sessionId);
        Task<IMSendMessageInfo> SendMessageAsync(ATUri a_sender, DateTime a_sessionId, string a_message);
        Task SetSessionStateAsync(ATUri a_user, DateTime a_sessionId, IMChatState a_state);
        Task CloseSessionAsync(ATUri a_user, DateTime a_sessionId);
        Task SrvDetachSessionAsync(DateTime a_sessionId, bool a_close, string a_reason = null);
    }

    /// <summary>The IM service's calls into the module that brings a channel.</summary>
    public interface IIMClientSrvCallbackContract
    {
        Task<IMSendMessageInfo> NewSession(DateTime a_sessionId, Tuple<ATUri, string> a_from, List<ATUri> a_to, IMSessionInfo a_sessionInfo, IMMessage a_message, List<DateTime> a_mergeToMUC, ATUri a_creator);
        void MemberStateChanged(DateTime a_sessionId, Dictionary<ATUri, IMChatState> a_members);
        Task<IMSendMessageInfo> NewMessage(DateTime a_sessionId, List<IMMessage> a_messages);
        void CloseSession(DateTime a_sessionId, ATUri a_closer);
        void TagChanged(DateTime a_sessionId, string a_tag);
        void SubjectChanged(DateTime a_sessionId, string a_subject);
    }
}
