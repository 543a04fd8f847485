/*
 * Value sets the SIP code shares for call direction, event kinds, functions, message outcomes,
 * reject causes, caller-ID choice, log level, SIP event source and transport. Members without an
 * explicit value are numbered from 0 in declaration order.
 */
namespace CALBEREL.Atlas.SipB2Bua
{
	public enum EnumCallDirection
	{
		UNKNOWN,
		INBOUND,
		OUTBOUND,
		REDIRECT
	}

	/// <summary>
	/// Names from Error onward add no values, e.g. Calling and Disposed both equal CALL_ORIGINATED
	/// (7), so a switch cannot list both and ToString may return either name.
	/// </summary>
	public enum EnumEventArgsType
	{
		UNKNOWN,
		STATUS,
		ERROR,
		GENERATE,
		DELETE,
		START,
		STOP,
		CALL_ORIGINATED,
		CALL_NEW,
		CALL_INITIATED,
		CALL_TRYING,
		CALL_RINGING,
		CALL_ESTABLISHED,
		CALL_ANSWERED,
		CALL_FAILED,
		CALL_UPDATE,
		CALL_CANCELED,
		CALL_DROPPED,
		CALL_CLEARED,
		CALL_REDIRECTED,
		CALL_TRANSFERRED,
		CALL_SEND_DTMF,
		CALL_SEND_RINGING,
		CALL_MEDIA_UPDATED,
		CALL_CANDIDATE_ADDED,
		UpdateResponseFailed,
		LocalUpdate,
		// Spellings the PBX plug-ins use for the same events
		Error = ERROR, Deleted = DELETE, Disposed = CALL_ORIGINATED, Calling = CALL_ORIGINATED, CallNew = CALL_NEW, CallTrying = CALL_TRYING, Progress = CALL_TRYING,
		CallRinging = CALL_RINGING, EarlyMedia = CALL_RINGING, CallEstablished = CALL_ESTABLISHED, OfferResponseReceived = CALL_ESTABLISHED, FinalResponse = CALL_ANSWERED,
		/// <summary>
		/// CallRejected equals ERROR (2), not CALL_FAILED.
		/// </summary>
		CallRejected = ERROR, OfferResponseFailed = CALL_FAILED, UpdateReceived = CALL_UPDATE, CallDropped = CALL_DROPPED, CallTerminated = CALL_DROPPED, Terminated = CALL_DROPPED,
		Cxfr = CALL_CLEARED, Disjoining = CALL_CLEARED, CallRedirected = CALL_REDIRECTED, CallTransferred = CALL_TRANSFERRED, CallMediaUpdated = CALL_MEDIA_UPDATED,
		UpdateResponseReceived = CALL_MEDIA_UPDATED
	}

	public enum EnumFunction
	{
		UNKNOWN,
		START,
		STOP,
		GENERATE_SERVER,
		DELETE_SERVER,
		GENERATE_CLIENT,
		DELETE_CLIENT
	}

	public enum EnumMessageType
	{
		UNKNOWN,
		ERROR,
		SUCCESS,
		EXPECTED
	}

	public enum EnumRejectCause
	{
		UNKNOWN,
		REQUEST_TERMINATED,
		REQUEST_TIMEOUT,
		Busy
	}

	public enum EnumCallerIdType
	{
		/// <summary>
		/// With no UNKNOWN member, the default value 0 is RemotePartyId.
		/// </summary>
		RemotePartyId,
		PreferdIdentity,
		P_Asserted_Identity,
		P_Preferred_Identity
	}

	public enum EnumSipB2BuaLogLevel
	{
		DEBUG,
		INFO,
		WARNING,
		ERROR,
		FATAL
	}

	public enum EnumSipEventArgsType
	{
		UNKNOWN,
		RESPONSE,
		REQUEST,
		EVENT
	}

	public enum EnumSipProtocol
	{
		UDP,
		TCP,
		TLS,
		UDPv6,
		TCPv6,
		/// <summary>
		/// UDPv4 and TCPv4 equal UDP (0) and TCP (1).
		/// </summary>
		UDPv4 = UDP, TCPv4 = TCP
	}
}
