// Stand-in for the SIPSorcery library (not served here): client and server user agents, one per call,
// on top of the INVITE transactions and dialogues.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SIPSorcery.SIP.App
{
    public delegate void SIPCallResponseDelegate(ISIPClientUserAgent a_uac, SIPResponse a_response);
    public delegate void SIPCallFailedDelegate(ISIPClientUserAgent a_uac, string a_errorMessage);
    public delegate void SIPUASDelegate(ISIPServerUserAgent a_uas);
    /// <summary>Looks up an account for authenticating a request (callers may pass null: no check).</summary>
    public delegate object GetSIPAccountDelegate(string a_username, string a_domain);
    public delegate bool SIPAuthenticateRequestDelegate(SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, SIPRequest a_sipRequest, object a_sipAccount);

    public partial interface ISIPClientUserAgent
    {
        SIPDialogue SIPDialogue { get; }
    }

    public partial interface ISIPServerUserAgent
    {
        SIPDialogue SIPDialogue { get; }
        SIPRequest CallRequest { get; }
    }

    /// <summary>Places one call: sends the INVITE, reports the responses, cancels or hangs up.</summary>
    public partial class SIPClientUserAgent : ISIPClientUserAgent
    {
        protected readonly SIPTransport m_transport;

        public UACInviteTransaction ServerTransaction { get; private set; }
        public SIPDialogue SIPDialogue { get; private set; }
        public SIPResponse FinalResponse { get; private set; }
        public bool IsUACAnswered => SIPDialogue != null;

        public event SIPCallResponseDelegate CallTrying;
        public event SIPCallResponseDelegate CallRinging;
        public event SIPCallResponseDelegate CallAnswered;
        public event SIPCallFailedDelegate CallFailed;

        public SIPClientUserAgent(SIPTransport a_transport)
        {
            m_transport = a_transport ?? throw new ArgumentNullException(nameof(a_transport));
        }

        /// <summary>Sends the INVITE in a new transaction (to a_destination, else by route/URI).</summary>
        public void Call(SIPRequest a_invite, SIPEndPoint a_destination = null)
        {
            var tx = new UACInviteTransaction(m_transport, a_invite, a_destination);
            ServerTransaction = tx;
            tx.UACInviteTransactionInformationResponseReceived += (l, r, t, resp) =>
            {
                if (resp.Status == SIPResponseStatusCodesEnum.Trying) { CallTrying?.Invoke(this, resp); }
                else { CallRinging?.Invoke(this, resp); }
                return Task.FromResult(SocketError.Success);
            };
            tx.UACInviteTransactionFinalResponseReceived += (l, r, t, resp) =>
            {
                FinalResponse = resp;
                // Every failed final response goes straight to CallFailed in this stub, 401 and
                // 407 included; the library's client user agent, when it has credentials, instead
                // answers such a challenge by resending the INVITE with authorisation.
                if (resp.IsSuccessStatusCode)
                {
                    SIPDialogue = new SIPDialogue(tx);
                    CallAnswered?.Invoke(this, resp);
                }
                else { CallFailed?.Invoke(this, resp.Status.ToString()); }
                return Task.FromResult(SocketError.Success);
            };
            tx.UACInviteTransactionTimedOut += t => CallFailed?.Invoke(this, SIPResponseStatusCodesEnum.RequestTimeout.ToString());
            m_transport.SendTransaction(tx);
        }

        public void Cancel() => ServerTransaction?.CancelCall();

        public void Hangup() => SIPDialogue?.Hangup(m_transport, null);
    }

    /// <summary>Answers one incoming call: provisional and final responses, redirect, cancel, hang-up.</summary>
    public partial class SIPServerUserAgent : ISIPServerUserAgent
    {
        protected readonly SIPTransport m_transport;

        public UASInviteTransaction ClientTransaction { get; }
        public SIPRequest CallRequest => ClientTransaction.TransactionRequest;
        public SIPDialogue SIPDialogue { get; private set; }
        public SIPCallDirection CallDirection { get; }
        public string SIPUsername { get; }
        public string SIPDomain { get; }
        public bool IsCancelled { get; private set; }
        public bool IsUASAnswered => ClientTransaction.TransactionFinalResponse != null;

        public event SIPUASDelegate CallCancelled;

        /// <summary>
        /// The outbound proxy, account lookup and authentication delegates are accepted but ignored
        /// in this stub, so no INVITE is ever challenged or authenticated here; the library's
        /// server user agent uses those delegates to authenticate the caller.
        /// </summary>
        public SIPServerUserAgent(SIPTransport a_transport, SIPEndPoint a_outboundProxy, string a_sipUsername, string a_sipDomain,
                                  SIPCallDirection a_callDirection, GetSIPAccountDelegate a_getSIPAccount,
                                  SIPAuthenticateRequestDelegate a_sipAuthenticateRequest, UASInviteTransaction a_uasTransaction)
        {
            m_transport = a_transport ?? throw new ArgumentNullException(nameof(a_transport));
            ClientTransaction = a_uasTransaction ?? throw new ArgumentNullException(nameof(a_uasTransaction));
            SIPUsername = a_sipUsername;
            SIPDomain = a_sipDomain;
            CallDirection = a_callDirection;
        }

        private SIPResponse GetResponse(SIPResponseStatusCodesEnum a_status, string a_reason, IEnumerable<string> a_customHeaders, string a_contentType, string a_body)
        {
            var response = SIPResponse.GetResponse(CallRequest, a_status, a_reason);
            if (a_customHeaders != null) { response.Header.UnknownHeaders.AddRange(a_customHeaders); }
            response.Header.ContentType = string.IsNullOrEmpty(a_body) ? null : a_contentType;
            response.Body = string.IsNullOrEmpty(a_body) ? null : a_body;
            return response;
        }

        public Task<SocketError> Progress(SIPResponseStatusCodesEnum a_status, string a_reason, IEnumerable<string> a_customHeaders, string a_contentType, string a_body, SIPContactHeader a_contact = null)
        {
            var response = GetResponse(a_status, a_reason, a_customHeaders, a_contentType, a_body);
            if (a_contact != null) { response.Header.Contact.Add(a_contact); }
            return ClientTransaction.SendProvisionalResponse(response);
        }

        /// <summary>Sends the 200 OK and returns the dialogue it makes.</summary>
        public SIPDialogue Answer(string a_contentType, string a_body, SIPContactHeader a_contact, IEnumerable<string> a_customHeaders = null)
        {
            var response = GetResponse(SIPResponseStatusCodesEnum.Ok, null, a_customHeaders, a_contentType, a_body);
            if (a_contact != null) { response.Header.Contact.Add(a_contact); }
            SIPTransport.Observe(ClientTransaction.SendFinalResponse(response));
            SIPDialogue = new SIPDialogue(ClientTransaction);
            return SIPDialogue;
        }

        public Task<SocketError> Reject(SIPResponseStatusCodesEnum a_status, string a_reason, IEnumerable<string> a_customHeaders = null) =>
            ClientTransaction.SendFinalResponse(GetResponse(a_status, a_reason, a_customHeaders, null, null));

        public Task<SocketError> Redirect(SIPResponseStatusCodesEnum a_status, SIPURI a_target)
        {
            var response = GetResponse(a_status, null, null, null, null);
            response.Header.Contact.Add(new SIPContactHeader(null, a_target));
            return ClientTransaction.SendFinalResponse(response);
        }

        /// <summary>The caller sent CANCEL: answer the INVITE with 487 and tell CallCancelled.</summary>
        public void Cancel()
        {
            if (!ClientTransaction.CancelCall()) { return; }
            IsCancelled = true;
            CallCancelled?.Invoke(this);
        }

        public void Hangup() => SIPDialogue?.Hangup(m_transport, null);
    }
}
