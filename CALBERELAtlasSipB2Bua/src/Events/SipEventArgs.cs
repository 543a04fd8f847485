/*
 * Event payloads for SIP-level traffic and server state, kept apart from the B2BuaEventArgs family
 * because SipEventArgs derives from EventArgs directly. Each carries an EnumSipEventArgsType and a
 * message. Message events add the local and remote SIPEndPoint. The request and response
 * subclasses add the SIPSorcery message object and fix the type to REQUEST or RESPONSE.
 */
using System;

using SIPSorcery.SIP;

namespace CALBEREL.Atlas.SipB2Bua.Events {

    public class SipEventArgs : EventArgs {

        public EnumSipEventArgsType Type { get; private set; }
        public string Message { get; private set; }

        public SipEventArgs(EnumSipEventArgsType a_type,string a_message = "") {
            Type = a_type;
            // Unlike B2BuaEventArgs, a null message is kept as null.
            Message = a_message;
        }
    

    }

    public class SipServerDownEventArgs : SipEventArgs {

        /// <summary>
        /// Adds an EnumMessageType on top of a caller-chosen event type.
        /// </summary>
        public EnumMessageType MessageType { get; private set; }

        public SipServerDownEventArgs(EnumSipEventArgsType a_type, EnumMessageType a_messageType, string a_message = "") : base(a_type,a_message) {
            MessageType = a_messageType;
        }

    }


    /// <summary>
    /// Having no access modifier, this class and its two subclasses are internal to the assembly.
    /// </summary>
    class SipMessageEventArgs : SipEventArgs {

        public SIPEndPoint LocalSIPEndPoint { get; private set; }
        public SIPEndPoint RemoteEndPoint{ get; private set; }

        public SipMessageEventArgs(EnumSipEventArgsType a_type, SIPEndPoint a_localEP, SIPEndPoint a_remoteEP, string a_message = "") : base(a_type,a_message) {
            LocalSIPEndPoint = a_localEP;
            RemoteEndPoint = a_remoteEP;
        }

    }

    class SipRequestEventArgs : SipMessageEventArgs {

        public SIPRequest Request { get; private set; }

        public SipRequestEventArgs(SIPRequest a_request, SIPEndPoint a_localEP, SIPEndPoint a_remoteEP, string a_message = "") : base(EnumSipEventArgsType.REQUEST,a_localEP,a_remoteEP,a_message) {
            Request = a_request;
        }
    }

    class SipResponseEventArgs : SipMessageEventArgs {

        public SIPResponse Response { get; private set; }

        /// <summary>
        /// Responses take no message argument, so their message is always empty.
        /// </summary>
        public SipResponseEventArgs(SIPResponse a_response, SIPEndPoint a_localEP, SIPEndPoint a_remoteEP) : base(EnumSipEventArgsType.RESPONSE,a_localEP,a_remoteEP,"") {
            Response = a_response;
        }
    }
}
