// Stand-in for the SIPSorcery library (not served here): the transport that owns the channels, sends
// and receives messages and hands them to transactions or to the request/response events.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SIPSorcery.Sys;

namespace SIPSorcery.SIP
{
    /// <summary>Request handler that returns a task (awaited by nobody; errors are logged).</summary>
    public delegate Task SIPTransportRequestAsyncDelegate(SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, SIPRequest a_sipRequest);
    public delegate Task SIPTransportResponseAsyncDelegate(SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, SIPResponse a_sipResponse);
    /// <summary>Void-returning handler form.</summary>
    public delegate void SIPTransportRequestDelegate(SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, SIPRequest a_sipRequest);
    public delegate void SIPTransportResponseDelegate(SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, SIPResponse a_sipResponse);

    /// <summary>
    /// Handler list of SIPTransportRequestReceived. `+=` and `-=` take either handler form
    /// (returning Task or void); each received request goes to every handler.
    /// </summary>
    public sealed partial class SIPTransportRequestEvent
    {
        private readonly List<Delegate> m_handlers = new List<Delegate>();

        public static SIPTransportRequestEvent operator +(SIPTransportRequestEvent e, SIPTransportRequestAsyncDelegate h) => e.Add(h);
        public static SIPTransportRequestEvent operator -(SIPTransportRequestEvent e, SIPTransportRequestAsyncDelegate h) => e.Remove(h);
        public static SIPTransportRequestEvent operator +(SIPTransportRequestEvent e, SIPTransportRequestDelegate h) => e.Add(h);
        public static SIPTransportRequestEvent operator -(SIPTransportRequestEvent e, SIPTransportRequestDelegate h) => e.Remove(h);

        private SIPTransportRequestEvent Add(Delegate h) { lock (m_handlers) { m_handlers.Add(h); } return this; }
        private SIPTransportRequestEvent Remove(Delegate h) { lock (m_handlers) { m_handlers.Remove(h); } return this; }
        internal bool HasHandlers { get { lock (m_handlers) { return m_handlers.Count > 0; } } }

        internal void Raise(SIPEndPoint a_local, SIPEndPoint a_remote, SIPRequest a_request)
        {
            Delegate[] handlers;
            lock (m_handlers) { handlers = m_handlers.ToArray(); }
            foreach (var h in handlers)
            {
                try
                {
                    if (h is SIPTransportRequestAsyncDelegate t) { SIPTransport.Observe(t(a_local, a_remote, a_request)); }
                    else { ((SIPTransportRequestDelegate)h)(a_local, a_remote, a_request); }
                }
                catch (Exception x) { Log.Logger.LogError("SIP request handler: {0}", x); }
            }
        }
    }

    /// <summary>Handler list of SIPTransportResponseReceived, like SIPTransportRequestEvent.</summary>
    public sealed partial class SIPTransportResponseEvent
    {
        private readonly List<Delegate> m_handlers = new List<Delegate>();

        public static SIPTransportResponseEvent operator +(SIPTransportResponseEvent e, SIPTransportResponseAsyncDelegate h) => e.Add(h);
        public static SIPTransportResponseEvent operator -(SIPTransportResponseEvent e, SIPTransportResponseAsyncDelegate h) => e.Remove(h);
        public static SIPTransportResponseEvent operator +(SIPTransportResponseEvent e, SIPTransportResponseDelegate h) => e.Add(h);
        public static SIPTransportResponseEvent operator -(SIPTransportResponseEvent e, SIPTransportResponseDelegate h) => e.Remove(h);

        private SIPTransportResponseEvent Add(Delegate h) { lock (m_handlers) { m_handlers.Add(h); } return this; }
        private SIPTransportResponseEvent Remove(Delegate h) { lock (m_handlers) { m_handlers.Remove(h); } return this; }

        internal void Raise(SIPEndPoint a_local, SIPEndPoint a_remote, SIPResponse a_response)
        {
            Delegate[] handlers;
            lock (m_handlers) { handlers = m_handlers.ToArray(); }
            foreach (var h in handlers)
            {
                try
                {
                    if (h is SIPTransportResponseAsyncDelegate t) { SIPTransport.Observe(t(a_local, a_remote, a_response)); }
                    else { ((SIPTransportResponseDelegate)h)(a_local, a_remote, a_response); }
                }
                catch (Exception x) { Log.Logger.LogError("SIP response handler: {0}", x); }
            }
        }
    }

    public partial class SIPTransport
    {
        private readonly List<SIPChannel> m_channels = new List<SIPChannel>();
        internal readonly ConcurrentDictionary<string, SIPTransaction> Transactions = new ConcurrentDictionary<string, SIPTransaction>();
        private bool m_shutdown;

        public SIPTransportRequestEvent SIPTransportRequestReceived { get; set; } = new SIPTransportRequestEvent();
        public SIPTransportResponseEvent SIPTransportResponseReceived { get; set; } = new SIPTransportResponseEvent();

        public SIPTransport() { }

        // Hooks for other parts of this partial class (e.g. before-send/after-receive events).
        partial void OnRequestOut(ref SIPRequest a_request, SIPEndPoint a_destination);
        partial void OnResponseOut(ref SIPResponse a_response, SIPEndPoint a_destination);
        partial void OnRequestIn(ref SIPRequest a_request, SIPEndPoint a_local, SIPEndPoint a_remote);
        partial void OnResponseIn(ref SIPResponse a_response, SIPEndPoint a_local, SIPEndPoint a_remote);

        public IReadOnlyList<SIPChannel> GetSIPChannels() { lock (m_channels) { return m_channels.ToList(); } }

        public void AddSIPChannel(SIPChannel a_channel)
        {
            if (a_channel == null) { throw new ArgumentNullException(nameof(a_channel)); }
            lock (m_channels) { m_channels.Add(a_channel); }
            a_channel.SIPMessageReceived += OnMessageReceived;
        }

        public void Shutdown()
        {
            m_shutdown = true;
            foreach (var tx in Transactions.Values) { tx.Stop(); }
            Transactions.Clear();
            foreach (var c in GetSIPChannels()) { c.SIPMessageReceived -= OnMessageReceived; c.Close(); }
            lock (m_channels) { m_channels.Clear(); }
        }

        internal static void Observe(Task a_task)
        {
            a_task?.ContinueWith(t => Log.Logger.LogError("SIP handler: {0}", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        public SIPChannel GetChannel(SIPProtocolsEnum a_protocol) => GetSIPChannels().FirstOrDefault(c => c.SIPProtocol == a_protocol) ?? GetSIPChannels().FirstOrDefault();

        /// <summary>Where a request goes: its top loose route, else its request URI.</summary>
        public static SIPEndPoint GetRequestEndPoint(SIPRequest a_request)
        {
            var route = a_request.Header.Routes?.TopRoute;
            if (route != null && !route.IsStrictRouter) { return route.ToSIPEndPoint(); }
            return a_request.URI.ToSIPEndPoint();
        }

        public Task<SocketError> SendRequestAsync(SIPRequest a_request) => SendRequestAsync(GetRequestEndPoint(a_request), a_request);

        public async Task<SocketError> SendRequestAsync(SIPEndPoint a_destination, SIPRequest a_request)
        {
            LegacyResolve(a_request, ref a_destination);
            // In this stub, a destination is null when the top loose route or request URI has a
            // host that is not an IP address, and the send then returns HostNotFound. SIPSorcery
            // resolves such host names through DNS before it sends.
            if (a_destination == null) { Log.Logger.LogWarning("No destination for {0} {1}", a_request.Method, a_request.URI); return SocketError.HostNotFound; }
            var channel = GetChannel(a_destination.Protocol);
            if (channel == null || m_shutdown) { return SocketError.NotConnected; }
            if (a_request.Header.Vias.Length == 0)
            {
                a_request.Header.Vias.PushViaHeader(new SIPViaHeader(channel.ListeningSIPEndPoint, CallProperties.CreateBranchId()));
            }
            a_request.LocalSIPEndPoint = channel.ListeningSIPEndPoint;
            a_request.RemoteSIPEndPoint = a_destination;
            OnRequestOut(ref a_request, a_destination);
            return await Send(channel, a_destination, a_request).ConfigureAwait(false);
        }

        /// <summary>Sends a response back where its request came from (else to its top Via).</summary>
        public async Task<SocketError> SendResponseAsync(SIPResponse a_response)
        {
            var destination = a_response.RemoteSIPEndPoint;
            var via = a_response.Header.Vias.TopViaHeader;
            if (destination == null && via != null && System.Net.IPAddress.TryParse(via.ReceivedFromIPAddress ?? via.Host, out var ip))
            {
                destination = new SIPEndPoint(via.Transport, ip, via.Port);
            }
            if (destination == null) { return SocketError.HostNotFound; }
            var channel = GetChannel(destination.Protocol);
            if (channel == null || m_shutdown) { return SocketError.NotConnected; }
            OnResponseOut(ref a_response, destination);
            return await Send(channel, destination, a_response).ConfigureAwait(false);
        }

        private async Task<SocketError> Send(SIPChannel a_channel, SIPEndPoint a_destination, SIPMessage a_message)
        {
            LegacyBeforeSend(a_channel, a_destination, ref a_message);
            var text = a_message.ToString();
            Log.Logger.LogDebug("SIP send to {0}:\n{1}", a_destination, text);
            var result = await a_channel.SendAsync(a_destination.GetIPEndPoint(), Encoding.UTF8.GetBytes(text)).ConfigureAwait(false);
            if (result != SocketError.Success) { Log.Logger.LogWarning("SIP send to {0} failed: {1}", a_destination, result); }
            return result;
        }

        /// <summary>Registers a transaction and sends its request.</summary>
        public void SendTransaction(SIPTransaction a_transaction)
        {
            AddTransaction(a_transaction);
            a_transaction.SendRequest();
        }

        internal void AddTransaction(SIPTransaction a_transaction) => Transactions[a_transaction.TransactionId] = a_transaction;

        internal void RemoveTransaction(SIPTransaction a_transaction) => Transactions.TryRemove(a_transaction.TransactionId, out _);

        public SIPTransaction GetTransaction(string a_transactionId) =>
            a_transactionId != null && Transactions.TryGetValue(a_transactionId, out var tx) ? tx : null;

        private void OnMessageReceived(SIPChannel a_channel, SIPEndPoint a_remote, byte[] a_buffer)
        {
            var text = Encoding.UTF8.GetString(a_buffer);
            SIPMessage message;
            try { message = SIPMessage.ParseSIPMessage(text, a_channel.ListeningSIPEndPoint, a_remote); }
            catch (Exception x) { Log.Logger.LogWarning("Unparsable SIP message from {0}: {1}", a_remote, x.Message); LegacyBadMessage(a_channel.ListeningSIPEndPoint, a_remote, text, x.Message); return; }
            if (message == null) { return; }
            bool dispatched = false;
            LegacyDispatch(() => Handle(a_channel, a_remote, text, message), ref dispatched);
            // Unless the legacy dispatcher takes the message, this stub handles it at once on the
            // channel's receive callback. SIPSorcery puts received messages on a queue that a
            // separate thread works through.
            if (!dispatched) { Handle(a_channel, a_remote, text, message); }
        }

        // Hooks for the older API (Legacy/LegacyTransport.cs); no-ops where it is not built.
        partial void LegacyResolve(SIPRequest a_request, ref SIPEndPoint a_destination);
        partial void LegacyBeforeSend(SIPChannel a_channel, SIPEndPoint a_destination, ref SIPMessage a_message);
        partial void LegacyReceived(SIPEndPoint a_local, SIPEndPoint a_remote, ref SIPMessage a_message);
        partial void LegacyBadMessage(SIPEndPoint a_local, SIPEndPoint a_remote, string a_text, string a_error);
        partial void LegacyDispatch(Action a_handle, ref bool a_dispatched);

        private void Handle(SIPChannel a_channel, SIPEndPoint a_remote, string text, SIPMessage message)
        {
            LegacyReceived(a_channel.ListeningSIPEndPoint, a_remote, ref message);
            Log.Logger.LogDebug("SIP received from {0}:\n{1}", a_remote, text);
            var local = a_channel.ListeningSIPEndPoint;

            if (message is SIPResponse response)
            {
                OnResponseIn(ref response, local, a_remote);
                var branch = response.Header.Vias.TopViaHeader?.Branch;
                var tx = GetTransaction(SIPTransaction.GetRequestTransactionId(branch, response.Header.CSeqMethod));
                if (tx != null) { tx.GotResponse(local, a_remote, response); }
                else { SIPTransportResponseReceived.Raise(local, a_remote, response); }
                return;
            }

            var request = (SIPRequest)message;
            OnRequestIn(ref request, local, a_remote);
            var requestBranch = request.Header.Vias.TopViaHeader?.Branch;
            if (request.Method == SIPMethodsEnum.ACK)
            {
                // ACK of a non-2xx answer shares the INVITE's branch; ACK of a 2xx is matched by dialogue.
                var invite = GetTransaction(SIPTransaction.GetRequestTransactionId(requestBranch, SIPMethodsEnum.INVITE)) as UASInviteTransaction
                             ?? Transactions.Values.OfType<UASInviteTransaction>().FirstOrDefault(t =>
                                    t.TransactionRequest.Header.CallId == request.Header.CallId &&
                                    t.TransactionRequest.Header.CSeq == request.Header.CSeq);
                if (invite != null) { invite.GotAck(local, a_remote, request); return; }
            }
            else if (request.Method != SIPMethodsEnum.CANCEL)
            {
                var existing = GetTransaction(SIPTransaction.GetRequestTransactionId(requestBranch, request.Method));
                if (existing != null && existing.IsServerTransaction) { existing.GotRetransmittedRequest(); return; }
            }
            SIPTransportRequestReceived.Raise(local, a_remote, request);
        }
    }
}
