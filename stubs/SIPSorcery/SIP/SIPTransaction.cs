// Stand-in for the SIPSorcery library (not served here): client and server transactions with
// retransmissions over UDP (RFC 3261 timers A/E/G from T1, doubling up to T2) and timeouts (64*T1).
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SIPSorcery.Sys;

namespace SIPSorcery.SIP
{
    public delegate Task<SocketError> SIPTransactionResponseAsyncDelegate(SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, SIPTransaction a_transaction, SIPResponse a_sipResponse);
    public delegate Task<SocketError> SIPTransactionRequestAsyncDelegate(SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, SIPTransaction a_transaction, SIPRequest a_sipRequest);
    public delegate void SIPTransactionTimeoutDelegate(SIPTransaction a_transaction);

    public abstract partial class SIPTransaction
    {
        protected readonly SIPTransport m_transport;
        private Timer m_retransmitTimer;
        private Timer m_timeoutTimer;
        private int m_interval;
        protected readonly object m_lock = new object();

        public string TransactionId { get; }
        public SIPRequest TransactionRequest { get; }
        public SIPResponse TransactionFinalResponse { get; protected set; }
        public SIPTransactionStatesEnum TransactionState { get; protected set; }
        /// <summary>Where the request goes (outbound proxy, else route or request URI).</summary>
        public SIPEndPoint RemoteEndPoint { get; protected set; }
        internal virtual bool IsServerTransaction => false;

        protected SIPTransaction(SIPTransport a_transport, SIPRequest a_request, SIPEndPoint a_outboundProxy)
        {
            m_transport = a_transport ?? throw new ArgumentNullException(nameof(a_transport));
            TransactionRequest = a_request ?? throw new ArgumentNullException(nameof(a_request));
            RemoteEndPoint = a_outboundProxy ?? a_request.RemoteSIPEndPoint ?? SIPTransport.GetRequestEndPoint(a_request);
            if (a_request.Header.Vias.Length == 0)
            {
                var channel = a_transport.GetChannel(RemoteEndPoint?.Protocol ?? SIPProtocolsEnum.udp);
                if (channel != null) { a_request.Header.Vias.PushViaHeader(new SIPViaHeader(channel.ListeningSIPEndPoint, CallProperties.CreateBranchId())); }
            }
            TransactionId = GetRequestTransactionId(a_request.Header.Vias.TopViaHeader?.Branch, a_request.Method);
        }

        public static string GetRequestTransactionId(string a_branch, SIPMethodsEnum a_method) =>
            (a_branch ?? "") + " " + (a_method == SIPMethodsEnum.ACK ? SIPMethodsEnum.INVITE : a_method);

        internal virtual void SendRequest() { }
        internal virtual void GotResponse(SIPEndPoint a_local, SIPEndPoint a_remote, SIPResponse a_response) { }
        internal virtual void GotRetransmittedRequest() { }

        protected bool IsUnreliable => RemoteEndPoint == null || RemoteEndPoint.Protocol == SIPProtocolsEnum.udp;

        /// <summary>Repeats a send at T1, 2*T1, ... (capped at T2 when a_capAtT2) until stopped; UDP only.</summary>
        protected void StartRetransmit(Func<Task> a_send, bool a_capAtT2)
        {
            if (!IsUnreliable) { return; }
            m_interval = SIPConstants.T1;
            lock (m_lock)
            {
                m_retransmitTimer?.Dispose();
                m_retransmitTimer = new Timer(_ =>
                {
                    lock (m_lock)
                    {
                        if (m_retransmitTimer == null) { return; }
                        m_interval = a_capAtT2 ? Math.Min(m_interval * 2, SIPConstants.T2) : m_interval * 2;
                        m_retransmitTimer.Change(m_interval, Timeout.Infinite);
                    }
                    SIPTransport.Observe(a_send());
                }, null, m_interval, Timeout.Infinite);
            }
        }

        protected void StopRetransmit()
        {
            lock (m_lock) { m_retransmitTimer?.Dispose(); m_retransmitTimer = null; }
        }

        protected void StartTimeout(Action a_onTimeout)
        {
            lock (m_lock)
            {
                m_timeoutTimer?.Dispose();
                m_timeoutTimer = new Timer(_ =>
                {
                    Stop();
                    m_transport.RemoveTransaction(this);
                    try { a_onTimeout(); } catch (Exception x) { Log.Logger.LogError("SIP transaction timeout handler: {0}", x); }
                }, null, 64 * SIPConstants.T1, Timeout.Infinite);
            }
        }

        internal void Stop()
        {
            lock (m_lock)
            {
                m_retransmitTimer?.Dispose(); m_retransmitTimer = null;
                m_timeoutTimer?.Dispose(); m_timeoutTimer = null;
            }
        }

        /// <summary>Drops the transaction from the transport after 64*T1, to absorb late retransmissions.</summary>
        protected void RemoveLater()
        {
            Task.Delay(64 * SIPConstants.T1).ContinueWith(_ => m_transport.RemoveTransaction(this));
        }

        protected Task<SocketError> Send(SIPRequest a_request, SIPEndPoint a_destination = null) =>
            m_transport.SendRequestAsync(a_destination ?? RemoteEndPoint, a_request);
    }

    /// <summary>Client transaction for any request but INVITE and ACK.</summary>
    public partial class SIPNonInviteTransaction : SIPTransaction
    {
        public event SIPTransactionResponseAsyncDelegate NonInviteTransactionInfoResponseReceived;
        // Event holders taking the newer and the older handler kinds (Legacy/LegacyTransport.cs).
        public SIPTransactionResponseEvent NonInviteTransactionFinalResponseReceived { get; set; } = new SIPTransactionResponseEvent();
        public SIPTransactionTimeoutEvent NonInviteTransactionTimedOut { get; set; } = new SIPTransactionTimeoutEvent();

        public SIPNonInviteTransaction(SIPTransport a_transport, SIPRequest a_request, SIPEndPoint a_outboundProxy)
            : base(a_transport, a_request, a_outboundProxy)
        {
            TransactionState = SIPTransactionStatesEnum.Trying;
        }

        internal override void SendRequest()
        {
            SIPTransport.Observe(Send(TransactionRequest));
            StartRetransmit(() => Send(TransactionRequest), true);
            StartTimeout(() => { TransactionState = SIPTransactionStatesEnum.Terminated; NonInviteTransactionTimedOut?.Invoke(this); });
        }

        internal override void GotResponse(SIPEndPoint a_local, SIPEndPoint a_remote, SIPResponse a_response)
        {
            if (a_response.StatusCode < 200)
            {
                TransactionState = SIPTransactionStatesEnum.Proceeding;
                SIPTransport.Observe(NonInviteTransactionInfoResponseReceived?.Invoke(a_local, a_remote, this, a_response));
                return;
            }
            lock (m_lock)
            {
                if (TransactionFinalResponse != null) { return; }
                TransactionFinalResponse = a_response;
            }
            Stop();
            TransactionState = SIPTransactionStatesEnum.Completed;
            m_transport.RemoveTransaction(this);
            SIPTransport.Observe(NonInviteTransactionFinalResponseReceived?.Invoke(a_local, a_remote, this, a_response));
        }
    }

    /// <summary>Client INVITE transaction: retransmits until a response, ACKs the final one, can be cancelled.</summary>
    public partial class UACInviteTransaction : SIPTransaction
    {
        private readonly bool m_sendOkAckManually;

        public event SIPTransactionResponseAsyncDelegate UACInviteTransactionInformationResponseReceived;
        public event SIPTransactionResponseAsyncDelegate UACInviteTransactionFinalResponseReceived;
        public event SIPTransactionTimeoutDelegate UACInviteTransactionTimedOut;

        public SIPRequest AckRequest { get; private set; }
        public bool CancelRequested { get; private set; }

        public UACInviteTransaction(SIPTransport a_transport, SIPRequest a_request, SIPEndPoint a_outboundProxy, bool a_sendOkAckManually = false, bool a_disablePrackSupport = false)
            : base(a_transport, a_request, a_outboundProxy)
        {
            // a_disablePrackSupport is ignored here, so this stub never sends PRACK; SIPSorcery's
            // UACInviteTransaction answers reliable provisional responses with PRACK unless that
            // support is disabled.
            m_sendOkAckManually = a_sendOkAckManually;
            TransactionState = SIPTransactionStatesEnum.Calling;
        }

        internal override void SendRequest()
        {
            SIPTransport.Observe(Send(TransactionRequest));
            StartRetransmit(() => Send(TransactionRequest), false);
            StartTimeout(() => { TransactionState = SIPTransactionStatesEnum.Terminated; UACInviteTransactionTimedOut?.Invoke(this); });
        }

        internal override void GotResponse(SIPEndPoint a_local, SIPEndPoint a_remote, SIPResponse a_response)
        {
            if (a_response.StatusCode < 200)
            {
                StopRetransmit();
                if (TransactionState == SIPTransactionStatesEnum.Calling) { TransactionState = SIPTransactionStatesEnum.Proceeding; }
                if (CancelRequested) { SendCancel(); }
                SIPTransport.Observe(UACInviteTransactionInformationResponseReceived?.Invoke(a_local, a_remote, this, a_response));
                return;
            }
            lock (m_lock)
            {
                if (TransactionFinalResponse != null)
                {
                    // a retransmitted final response gets the ACK again
                    if (AckRequest != null) { SIPTransport.Observe(m_transport.SendRequestAsync(AckRequest)); }
                    return;
                }
                TransactionFinalResponse = a_response;
            }
            Stop();
            TransactionState = a_response.IsSuccessStatusCode ? SIPTransactionStatesEnum.Confirmed : SIPTransactionStatesEnum.Completed;
            if (!a_response.IsSuccessStatusCode || !m_sendOkAckManually)
            {
                AckRequest = GetAckRequest(a_response);
                if (a_response.IsSuccessStatusCode) { SIPTransport.Observe(m_transport.SendRequestAsync(AckRequest)); }
                else { SIPTransport.Observe(Send(AckRequest)); }
            }
            RemoveLater();
            SIPTransport.Observe(UACInviteTransactionFinalResponseReceived?.Invoke(a_local, a_remote, this, a_response));
        }

        /// <summary>
        /// ACK of a final response: for a non-2xx it shares the INVITE's branch and hop; for a 2xx
        /// it is a new request to the answer's Contact along its record route.
        /// </summary>
        public SIPRequest GetAckRequest(SIPResponse a_response)
        {
            var invite = TransactionRequest;
            bool ok = a_response.IsSuccessStatusCode;
            var uri = ok && a_response.Header.Contact.Count > 0 ? a_response.Header.Contact[0].ContactURI.CopyOf() : invite.URI.CopyOf();
            var ack = new SIPRequest(SIPMethodsEnum.ACK, uri);
            ack.Header = new SIPHeader(invite.Header.From, a_response.Header.To, invite.Header.CSeq, invite.Header.CallId) { CSeqMethod = SIPMethodsEnum.ACK };
            ack.Header.Routes = ok ? a_response.Header.RecordRoutes?.Reversed() : invite.Header.Routes;
            ack.Header.ProxySendFrom = invite.Header.ProxySendFrom;
            if (ok)
            {
                var top = invite.Header.Vias.TopViaHeader;
                ack.Header.Vias.PushViaHeader(new SIPViaHeader(top.Host, top.Port, CallProperties.CreateBranchId(), top.Transport));
                if (uri.ToSIPEndPoint() == null || uri.Protocol != RemoteEndPoint.Protocol) { uri.Protocol = RemoteEndPoint.Protocol; }
            }
            else { ack.Header.Vias.PushViaHeader(invite.Header.Vias.TopViaHeader); }
            return ack;
        }

        /// <summary>Cancels the INVITE: sent once a provisional response has come, else as soon as one comes.</summary>
        public void CancelCall()
        {
            CancelRequested = true;
            if (TransactionState == SIPTransactionStatesEnum.Proceeding) { SendCancel(); }
        }

        private bool m_cancelSent;
        private void SendCancel()
        {
            lock (m_lock) { if (m_cancelSent || TransactionFinalResponse != null) { return; } m_cancelSent = true; }
            var invite = TransactionRequest;
            var cancel = new SIPRequest(SIPMethodsEnum.CANCEL, invite.URI);
            cancel.Header = new SIPHeader(invite.Header.From, invite.Header.To, invite.Header.CSeq, invite.Header.CallId) { CSeqMethod = SIPMethodsEnum.CANCEL };
            cancel.Header.Routes = invite.Header.Routes;
            cancel.Header.Vias.PushViaHeader(invite.Header.Vias.TopViaHeader);
            var tx = new SIPNonInviteTransaction(m_transport, cancel, RemoteEndPoint);
            m_transport.SendTransaction(tx);
        }
    }

    /// <summary>Server INVITE transaction: sends responses, repeats the final one until the ACK comes.</summary>
    public partial class UASInviteTransaction : SIPTransaction
    {
        public string LocalTag { get; }
        public SIPResponse LastResponse { get; private set; }
        public SIPRequest AckRequest { get; private set; }
        internal override bool IsServerTransaction => true;

        public event SIPTransactionRequestAsyncDelegate OnAckReceived;
        public event SIPTransactionTimeoutDelegate UASInviteTransactionTimedOut;

        public UASInviteTransaction(SIPTransport a_transport, SIPRequest a_request, SIPEndPoint a_outboundProxy = null)
            : base(a_transport, a_request, a_outboundProxy ?? a_request.RemoteSIPEndPoint)
        {
            LocalTag = a_request.Header.To?.ToTag ?? CallProperties.CreateNewTag();
            TransactionState = SIPTransactionStatesEnum.Proceeding;
            a_transport.AddTransaction(this);
        }

        private Task<SocketError> SendResponse(SIPResponse a_response)
        {
            a_response.Header.To.ToTag = LocalTag;
            LastResponse = a_response;
            return m_transport.SendResponseAsync(a_response);
        }

        public Task<SocketError> SendProvisionalResponse(SIPResponse a_response)
        {
            if (TransactionFinalResponse != null) { return Task.FromResult(SocketError.InvalidArgument); }
            return SendResponse(a_response);
        }

        public Task<SocketError> SendFinalResponse(SIPResponse a_response)
        {
            lock (m_lock)
            {
                if (TransactionFinalResponse != null) { return Task.FromResult(SocketError.InvalidArgument); }
                TransactionFinalResponse = a_response;
            }
            TransactionState = SIPTransactionStatesEnum.Completed;
            var sent = SendResponse(a_response);
            StartRetransmit(() => m_transport.SendResponseAsync(a_response), true);
            StartTimeout(() => { TransactionState = SIPTransactionStatesEnum.Terminated; UASInviteTransactionTimedOut?.Invoke(this); });
            return sent;
        }

        public SIPResponse GetOkResponse(string a_contentType, string a_body)
        {
            var ok = SIPResponse.GetResponse(TransactionRequest, SIPResponseStatusCodesEnum.Ok, null);
            ok.Header.ContentType = a_contentType;
            ok.Body = a_body;
            return ok;
        }

        /// <summary>Answers the INVITE with 487 after a CANCEL; false if it was already answered.</summary>
        public bool CancelCall()
        {
            if (TransactionFinalResponse != null) { return false; }
            SIPTransport.Observe(SendFinalResponse(SIPResponse.GetResponse(TransactionRequest, SIPResponseStatusCodesEnum.RequestTerminated, null)));
            return true;
        }

        internal void GotAck(SIPEndPoint a_local, SIPEndPoint a_remote, SIPRequest a_ack)
        {
            lock (m_lock)
            {
                if (AckRequest != null) { return; }
                AckRequest = a_ack;
            }
            Stop();
            TransactionState = SIPTransactionStatesEnum.Confirmed;
            RemoveLater();
            SIPTransport.Observe(OnAckReceived?.Invoke(a_local, a_remote, this, a_ack));
        }

        internal override void GotRetransmittedRequest()
        {
            if (LastResponse != null) { SIPTransport.Observe(m_transport.SendResponseAsync(LastResponse)); }
        }
    }
}
