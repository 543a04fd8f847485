using System;
using CALBEREL.Atlas.IM;

namespace CALBEREL.Atlas.Federation.Chat
{
    /// <summary>
    /// Session of sending an IM to a receiver.
    /// </summary>
    internal class ImSession
    {
        /// <summary>
        /// No argument is checked, so a null sender is stored as given.
        /// </summary>
        public ImSession(DateTime a_sessionId, ATUri a_sender)
        {
            // The timestamp doubles as the session id, so two sessions created at the same instant
            // get the same id.
            SessionId = a_sessionId;
            Sender = a_sender;
        }

        /// <summary>
        /// Id of the session.
        /// </summary>
        public DateTime SessionId { get; }

        /// <summary>
        /// User which wants to send an IM.
        /// </summary>
        public ATUri Sender { get; }

        /// <inheritdoc />
        public override string ToString() => $"IMSession (SessionId = {IMChatSession.FormatSessionId(SessionId)}, Sender = {Sender})";
    }
}
