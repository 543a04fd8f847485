/*
 * Defines the call event payloads of the B2BUA. B2BuaCallEventArgs adds the call's Guid,
 * direction, SDP body and optional lists of UUIDs and unknown headers to the base event, and
 * B2BuaInitialCallEventArgs adds To and From. Each concrete subclass fixes its EnumEventArgsType,
 * and most also fix the direction. Callers therefore pass only the sender, the Guid and whatever
 * data that step carries. Every property except RemotePartyId is read-only after construction.
 */
using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.SipB2Bua.Events {

    /// <summary>
    /// Middle layer between B2BuaEventArgs and the per-step classes; every subclass here must
    /// supply the Guid for ID, as no constructor gives it a default.
    /// </summary>
    public class B2BuaCallEventArgs : B2BuaEventArgs {

        public string SDP { get; private set; }
        public EnumCallDirection Direction { get; private set; }

        public Guid ID { get; private set; }

        public List<string> Uuids { get; private set; }

        public List<string> UnknownHeaders { get; private set; }

        /// <summary>
        /// SDP defaults to an empty string but, unlike Message, is stored as given, so an explicit
        /// null stays null. Uuids and UnknownHeaders stay null when omitted rather than becoming
        /// empty lists, so readers have to check for null. The lists are kept by reference, so
        /// later changes by the caller show through.
        /// </summary>
        public B2BuaCallEventArgs(object a_sender, EnumEventArgsType a_evtType, Guid a_id, EnumCallDirection a_direction, string a_sdp = "", object a_tag = null, string a_message = "", List<string> a_uuids = null, List<string> a_unkonwnHeaders = null) : base(a_sender, a_evtType, a_tag, a_message) {

            SDP = a_sdp;
            Direction = a_direction;
            ID = a_id;
            Uuids = a_uuids;
            UnknownHeaders = a_unkonwnHeaders;


        }

        /// <summary>
        /// Shorthand for an event that carries only text: direction UNKNOWN, empty SDP, no tag and
        /// null lists.
        /// </summary>
        public B2BuaCallEventArgs(object a_sender, EnumEventArgsType a_evtType, Guid a_id,string a_message) : this(a_sender,a_evtType, a_id, EnumCallDirection.UNKNOWN, "", null, a_message, null, null) {
}
    }
    public class B2BuaInitialCallEventArgs : B2BuaCallEventArgs {

        public string To { get; private set; }
        public string From { get; private set; }

        /// <summary>
        /// Adds To and From, stored as given with no null handling; CallNewEventArgs builds on this
        /// layer.
        /// </summary>
        public B2BuaInitialCallEventArgs(object a_sender, EnumEventArgsType a_type, Guid a_id, EnumCallDirection a_direction,string a_to,string a_from,string a_sdp = "", object a_tag = null, string a_message = "", List<string> a_uuids = null, List<string> a_unkonwnHeaders = null) : base(a_sender,a_type,a_id,a_direction,a_sdp,a_tag,a_message,a_uuids,a_unkonwnHeaders) {
            To = a_to;
            From = a_from;
        }

    }
    public class CallNewEventArgs : B2BuaInitialCallEventArgs {


        /// <summary>
        /// Always CALL_NEW and INBOUND, and the only subclass here that forwards both the UUID list
        /// and the unknown-header list.
        /// </summary>
        public CallNewEventArgs(object a_sender, Guid a_id, string a_to, string a_from, string a_sdp = "", object a_tag = null, string a_message = "", List<string> a_uuids = null, List<string> a_unkonwnHeaders = null) : base(a_sender, EnumEventArgsType.CALL_NEW, a_id, EnumCallDirection.INBOUND, a_to,a_from,a_sdp, a_tag, a_message, a_uuids, a_unkonwnHeaders) {
        }
    }
    public class CallOriginatedEventArgs : B2BuaCallEventArgs {
        /// <summary>
        /// Fixed to CALL_ORIGINATED and OUTBOUND, the only subclass here with OUTBOUND direction;
        /// both lists stay null.
        /// </summary>
        public CallOriginatedEventArgs(object a_sender, Guid a_id, string a_sdp = "", object a_tag = null, string a_message = "") : base(a_sender, EnumEventArgsType.CALL_ORIGINATED,a_id, EnumCallDirection.OUTBOUND, a_sdp, a_tag, a_message, null, null) {
        }
    }
    public class CallTryingEventArgs : B2BuaCallEventArgs {
        /// <summary>
        /// Trying, Ringing, Established, Answered and Update are the five subclasses where the
        /// caller supplies the direction.
        /// </summary>
        public CallTryingEventArgs(object a_sender, Guid a_id, EnumCallDirection a_direction, string a_sdp = "", object a_tag = null, string a_message = "") : base(a_sender, EnumEventArgsType.CALL_TRYING,a_id, a_direction, a_sdp, a_tag, a_message, null, null) {
        }
    }
    public class CallRingingEventArgs : B2BuaCallEventArgs {
        public string RemotePartyId { get; set; }
        public CallRingingEventArgs(object a_sender, Guid a_id, EnumCallDirection a_direction, string a_sdp = "", object a_tag = null, string a_message = "",string a_remotePartyId = "") : base(a_sender, EnumEventArgsType.CALL_RINGING,a_id, a_direction, a_sdp, a_tag, a_message, null, null) {
            // A null remote party id is stored as empty, so the property is non-null right after
            // construction.
            RemotePartyId = a_remotePartyId != null ? a_remotePartyId : string.Empty;
        }
    }
    public class CallEstablishedEventArgs : B2BuaCallEventArgs {
        /// <summary>
        /// Established and Answered forward the UUID list but pass null for unknown headers.
        /// </summary>
        public CallEstablishedEventArgs(object a_sender, Guid a_id, EnumCallDirection a_direction, string a_sdp = "", object a_tag = null, string a_message = "", List<string> a_uuids = null) : base(a_sender, EnumEventArgsType.CALL_ESTABLISHED, a_id, a_direction, a_sdp, a_tag, a_message, a_uuids, null) {
        }
    }
    public class CallAnsweredEventArgs : B2BuaCallEventArgs {
        public CallAnsweredEventArgs(object a_sender, Guid a_id, EnumCallDirection a_direction, string a_sdp = "", object a_tag = null, string a_message = "", List<string> a_uuids = null) : base(a_sender, EnumEventArgsType.CALL_ANSWERED, a_id, a_direction, a_sdp, a_tag, a_message, a_uuids, null) {
        }
    }
    public class CallUpdateEventArgs : B2BuaCallEventArgs {
        public CallUpdateEventArgs(object a_sender, Guid a_id, EnumCallDirection a_direction, string a_sdp = "", object a_tag = null, string a_message = "") : base(a_sender, EnumEventArgsType.CALL_UPDATE, a_id, a_direction, a_sdp, a_tag, a_message, null, null) {
        }
    }
    public class CallMediaUpdated : B2BuaCallEventArgs {
        /// <summary>
        /// Direction is fixed to UNKNOWN; besides tag and message, the SDP string is the payload.
        /// </summary>
        public CallMediaUpdated(object a_sender, Guid a_id, string a_sdp = "", object a_tag = null, string a_message = "") : base(a_sender, EnumEventArgsType.CALL_MEDIA_UPDATED, a_id, EnumCallDirection.UNKNOWN, a_sdp, a_tag, a_message, null, null) {
        }
    }
    public class CallInitiatedEventArgs : B2BuaCallEventArgs {
        /// <summary>
        /// Initiated, Redirected and Transferred all fix direction to INBOUND and pass no lists.
        /// </summary>
        public CallInitiatedEventArgs(object a_sender, Guid a_id, string a_sdp = "", object a_tag = null, string a_message = "" ) : base(a_sender, EnumEventArgsType.CALL_INITIATED,a_id, EnumCallDirection.INBOUND, a_sdp, a_tag, a_message, null, null) {
        }
    }
    public class CallRedirectedEventArgs : B2BuaCallEventArgs {
        public CallRedirectedEventArgs(object a_sender, Guid a_id, string a_sdp = "", object a_tag = null, string a_message = "") : base(a_sender, EnumEventArgsType.CALL_REDIRECTED, a_id, EnumCallDirection.INBOUND, a_sdp, a_tag, a_message, null, null) {
        }
    }
    public class CallTransferredEventArgs : B2BuaCallEventArgs {
        public CallTransferredEventArgs(object a_sender, Guid a_id, string a_sdp = "", object a_tag = null, string a_message = "") : base(a_sender, EnumEventArgsType.CALL_TRANSFERRED,a_id, EnumCallDirection.INBOUND, a_sdp, a_tag, a_message, null, null) {
            }
    }
    public class CallCandidateAddedEventArgs : B2BuaCallEventArgs {
        /// <summary>
        /// Like CallMediaUpdated, this uses UNKNOWN direction and carries an SDP string.
        /// </summary>
        public CallCandidateAddedEventArgs(object a_sender, Guid a_id, string a_sdp = "", object a_tag = null, string a_message = "") : base(a_sender, EnumEventArgsType.CALL_CANDIDATE_ADDED,a_id, EnumCallDirection.UNKNOWN, a_sdp, a_tag, a_message, null, null) {
        }
    }
    public class CallDtmfSendEventArgs : B2BuaCallEventArgs {
        /// <summary>
        /// No SDP or tag can be passed; the message text is the only payload, with direction
        /// UNKNOWN.
        /// </summary>
        public CallDtmfSendEventArgs(object a_sender, Guid a_id, string a_message = "") : base(a_sender, EnumEventArgsType.CALL_SEND_DTMF,a_id, EnumCallDirection.UNKNOWN, "", null, a_message, null, null) {
        }
    }
    public class CallRingingSendEventArgs : B2BuaCallEventArgs {
        /// <summary>
        /// Fixed to CALL_SEND_RINGING and INBOUND, with empty SDP, no tag and no lists.
        /// </summary>
        public CallRingingSendEventArgs(object a_sender, Guid a_id,  string a_message = "") : base(a_sender, EnumEventArgsType.CALL_SEND_RINGING,a_id, EnumCallDirection.INBOUND, "", null, a_message, null, null) {
        }
    }
    public class CallDroppedEventArgs : B2BuaCallEventArgs {
        /// <summary>
        /// Dropped, Clear, Canceld and Failed share one shape: UNKNOWN direction, empty SDP, null
        /// tag and null lists, with only a message.
        /// </summary>
        public CallDroppedEventArgs(object a_sender, Guid a_id,string a_message = "") : base(a_sender, EnumEventArgsType.CALL_DROPPED,a_id, EnumCallDirection.UNKNOWN, "", null, a_message, null, null) {
        }
    }
    public class CallClearEventArgs : B2BuaCallEventArgs {
        public CallClearEventArgs(object a_sender,Guid a_id, string a_message = "") : base(a_sender, EnumEventArgsType.CALL_CLEARED,a_id, EnumCallDirection.UNKNOWN, "", null, a_message, null, null) {
        }
    }
    public class CallCanceldEventArgs : B2BuaCallEventArgs {
        public CallCanceldEventArgs(object a_sender, Guid a_id,string a_message = "") : base(a_sender, EnumEventArgsType.CALL_CANCELED,a_id, EnumCallDirection.UNKNOWN, "", null, a_message, null, null) {
        }
    }
    public class CallFailedEventArgs : B2BuaCallEventArgs {
        /// <summary>
        /// Unlike the other three, the message has no default and must be passed explicitly; a null
        /// still becomes empty in the base class.
        /// </summary>
        public CallFailedEventArgs(object a_sender, Guid a_id, string a_message) : base(a_sender, EnumEventArgsType.CALL_FAILED, a_id, EnumCallDirection.UNKNOWN, "", null, a_message, null, null) {
        }
    }
}
