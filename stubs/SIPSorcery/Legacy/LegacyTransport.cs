// Stand-in for SIPSorcery (older API used by the federation module): the transport built with a DNS resolver,
// transaction engine and task scheduler, its message hooks and trace events, and the transaction factories.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SIPSorcery.SIP.App;
using SIPSorcery.Sys;

namespace SIPSorcery.SIP
{
    /// <summary>Drops the finished transactions of the transport it serves.</summary>
    public class SIPTransactionEngine
    {
        internal SIPTransport Transport { get; set; }

        public void RemoveExpiredTransactions()
        {
            var transport = Transport;
            if (transport == null) { return; }
            foreach (var tx in transport.Transactions.Values.Where(t => t.TransactionState == SIPTransactionStatesEnum.Terminated
                         || (t.TransactionState >= SIPTransactionStatesEnum.Completed && DateTime.Now - t.TransactionRequest.Created > TimeSpan.FromMilliseconds(64 * SIPConstants.T1))).ToList())
            {
                transport.RemoveTransaction(tx);
            }
        }
    }

    public partial class SIPTransport
    {
        private readonly ResolveSIPEndPointDelegate m_resolver;
        private readonly TaskScheduler m_scheduler;

        public event SIPTransportSIPRequestInDelegate SIPRequestInBeforeUseEvent;
        public event SIPTransportSIPResponseInDelegate SIPResponseInBeforeUseEvent;
        public event SIPTransportSIPRequestOutDelegate SIPRequestOutBeforeSendEvent;
        public event SIPTransportSIPResponseOutDelegate SIPResponseOutBeforeSendEvent;
        public event SIPTransportRequestDelegate SIPRequestInTraceEvent;
        public event SIPTransportResponseDelegate SIPResponseInTraceEvent;
        public event SIPTransportRequestDelegate SIPRequestOutTraceEvent;
        public event SIPTransportResponseDelegate SIPResponseOutTraceEvent;
        public event SIPTransportSIPBadMessageDelegate SIPBadRequestInTraceEvent;
        public event SIPTransportSIPBadMessageDelegate SIPBadResponseInTraceEvent;

        /// <summary>A transport whose requests are routed by a_resolver and whose received messages are handled on a_scheduler.</summary>
        public SIPTransport(ResolveSIPEndPointDelegate a_resolver, SIPTransactionEngine a_engine, TaskScheduler a_scheduler) : this()
        {
            m_resolver = a_resolver;
            m_scheduler = a_scheduler;
            if (a_engine != null) { a_engine.Transport = this; }
        }

        public static SIPResponse GetResponse(SIPRequest a_request, SIPResponseStatusCodesEnum a_status) => SIPResponse.GetResponse(a_request, a_status, null);

        public static SIPResponse GetResponse(SIPRequest a_request, SIPResponseStatusCodesEnum a_status, string a_reasonPhrase) =>
            SIPResponse.GetResponse(a_request, a_status, a_reasonPhrase);

        public void SendResponse(SIPResponse a_response) => Observe(SendResponseAsync(a_response));

        public void SendRequest(SIPRequest a_request) => Observe(SendRequestAsync(a_request));

        /// <summary>The listening end point of the channel for a_destination's protocol.</summary>
        public SIPEndPoint GetDefaultSIPEndPoint(SIPEndPoint a_destination) =>
            GetChannel(a_destination?.Protocol ?? SIPProtocolsEnum.udp)?.ListeningSIPEndPoint;

        /// <summary>Resolves a_uri with the transport's resolver (an IP literal needs none).</summary>
        public SIPDNSLookupResult GetURIEndPoint(SIPURI a_uri, bool a_async)
        {
            if (m_resolver != null) { return m_resolver(a_uri, a_async); }
            var result = new SIPDNSLookupResult(a_uri);
            var endPoint = a_uri.ToSIPEndPoint();
            if (endPoint != null) { result.AddLookupResult(new SIPDNSLookupEndPoint(endPoint)); }
            else { result.LookupError = "No resolver for " + a_uri.Host; }
            return result;
        }

        public SIPNonInviteTransaction CreateNonInviteTransaction(SIPRequest a_request, SIPEndPoint a_remoteEndPoint, SIPEndPoint a_localEndPoint, SIPEndPoint a_outboundProxy) =>
            CreateNonInviteTransaction(a_request, a_remoteEndPoint, a_localEndPoint, a_outboundProxy, SIPConstants.T1, SIPConstants.T2);

        /// <summary>A non-INVITE transaction: a client one for a request to send, a server one for a received request (a_remoteEndPoint set).</summary>
        public SIPNonInviteTransaction CreateNonInviteTransaction(SIPRequest a_request, SIPEndPoint a_remoteEndPoint, SIPEndPoint a_localEndPoint, SIPEndPoint a_outboundProxy, int a_t1, int a_t2)
        {
            if (a_localEndPoint != null && a_request.LocalSIPEndPoint == null) { a_request.LocalSIPEndPoint = a_localEndPoint; }
            if (a_remoteEndPoint != null && a_request.RemoteSIPEndPoint == null) { a_request.RemoteSIPEndPoint = a_remoteEndPoint; }
            var destination = a_outboundProxy ?? a_remoteEndPoint ?? ResolveDestination(a_request);
            return new SIPNonInviteTransaction(this, a_request, destination);
        }

        /// <summary>A server INVITE transaction; a_extraHeaders go into its responses.</summary>
        public UASInviteTransaction CreateUASTransaction(SIPRequest a_request, SIPEndPoint a_remoteEndPoint, SIPEndPoint a_localEndPoint, SIPEndPoint a_outboundProxy,
            List<string> a_extraHeaders, bool a_noCDR)
        {
            if (a_remoteEndPoint != null && a_request.RemoteSIPEndPoint == null) { a_request.RemoteSIPEndPoint = a_remoteEndPoint; }
            if (a_localEndPoint != null && a_request.LocalSIPEndPoint == null) { a_request.LocalSIPEndPoint = a_localEndPoint; }
            return new UASInviteTransaction(this, a_request, a_outboundProxy ?? a_remoteEndPoint) { ExtraHeaders = a_extraHeaders };
        }

        /// <summary>Sends a request in its transaction.</summary>
        public void SendSIPReliable(SIPTransaction a_transaction) => SendTransaction(a_transaction);

        public SIPCancelTransaction CreateCancelTransaction(SIPRequest a_cancelRequest, SIPEndPoint a_remoteEndPoint, SIPEndPoint a_localEndPoint,
            UASInviteTransaction a_inviteTransaction, List<string> a_extraHeaders)
        {
            if (a_remoteEndPoint != null && a_cancelRequest.RemoteSIPEndPoint == null) { a_cancelRequest.RemoteSIPEndPoint = a_remoteEndPoint; }
            return new SIPCancelTransaction(this, a_cancelRequest, a_inviteTransaction, a_extraHeaders);
        }

        /// <summary>Where a request goes: its top route or request URI, resolved by the resolver when not an IP address.</summary>
        internal SIPEndPoint ResolveDestination(SIPRequest a_request)
        {
            var direct = GetRequestEndPoint(a_request);
            if (direct != null || m_resolver == null) { return direct; }
            var route = a_request.Header.Routes?.TopRoute;
            var uri = route != null && !route.IsStrictRouter ? route.URI : a_request.URI;
            var result = m_resolver(uri, false);
            return result?.EndPointResults?.FirstOrDefault()?.LookupEndPoint;
        }

        partial void LegacyResolve(SIPRequest a_request, ref SIPEndPoint a_destination)
        {
            if (a_destination == null) { a_destination = ResolveDestination(a_request); }
        }

        partial void LegacyBeforeSend(SIPChannel a_channel, SIPEndPoint a_destination, ref SIPMessage a_message)
        {
            if (a_channel is SIPTLSChannel tls && a_destination?.Host != null) { tls.SetServerName(a_destination.GetIPEndPoint(), a_destination.Host); }
            if (a_message is SIPRequest request)
            {
                SIPRequestOutBeforeSendEvent?.Invoke(this, a_channel.ListeningSIPEndPoint, a_destination, ref request);
                a_message = request;
                SIPRequestOutTraceEvent?.Invoke(a_channel.ListeningSIPEndPoint, a_destination, request);
            }
            else if (a_message is SIPResponse response)
            {
                SIPResponseOutBeforeSendEvent?.Invoke(this, a_channel.ListeningSIPEndPoint, a_destination, ref response);
                a_message = response;
                SIPResponseOutTraceEvent?.Invoke(a_channel.ListeningSIPEndPoint, a_destination, response);
            }
        }

        partial void LegacyReceived(SIPEndPoint a_local, SIPEndPoint a_remote, ref SIPMessage a_message)
        {
            if (a_message is SIPRequest request)
            {
                SIPRequestInBeforeUseEvent?.Invoke(this, a_local, a_remote, ref request);
                a_message = request;
                SIPRequestInTraceEvent?.Invoke(a_local, a_remote, request);
            }
            else if (a_message is SIPResponse response)
            {
                SIPResponseInBeforeUseEvent?.Invoke(this, a_local, a_remote, ref response);
                a_message = response;
                SIPResponseInTraceEvent?.Invoke(a_local, a_remote, response);
            }
        }

        partial void LegacyBadMessage(SIPEndPoint a_local, SIPEndPoint a_remote, string a_text, string a_error)
        {
            var handler = a_text.StartsWith(SIPConstants.SIP_VERSION_STRING, StringComparison.Ordinal) ? SIPBadResponseInTraceEvent : SIPBadRequestInTraceEvent;
            handler?.Invoke(a_local, a_remote, a_error, SIPValidationFieldsEnum.Unknown, a_text);
        }

        /// <summary>Runs received-message handling on the transport's scheduler, when it has one.</summary>
        partial void LegacyDispatch(Action a_handle, ref bool a_dispatched)
        {
            if (m_scheduler == null) { return; }
            Task.Factory.StartNew(a_handle, CancellationToken.None, TaskCreationOptions.None, m_scheduler);
            a_dispatched = true;
        }
    }

    /// <summary>Handlers of a transaction's response: the newer (async) and the older (void) kind.</summary>
    public sealed class SIPTransactionResponseEvent
    {
        private readonly List<Delegate> m_handlers = new List<Delegate>();

        /// <summary>
        /// This stub takes handlers of either delegate shape through its own + and - operators,
        /// which SIPSorcery's transactions do with a plain C# event of one delegate type. Handlers
        /// of the older void shape run inline inside Invoke, and only the tasks of the async ones
        /// are awaited by the returned Task.WhenAll.
        /// </summary>
        public static SIPTransactionResponseEvent operator +(SIPTransactionResponseEvent e, SIPTransactionResponseAsyncDelegate h) => e.Add(h);
        public static SIPTransactionResponseEvent operator -(SIPTransactionResponseEvent e, SIPTransactionResponseAsyncDelegate h) => e.Remove(h);
        public static SIPTransactionResponseEvent operator +(SIPTransactionResponseEvent e, SIPTransactionResponseReceivedDelegate h) => e.Add(h);
        public static SIPTransactionResponseEvent operator -(SIPTransactionResponseEvent e, SIPTransactionResponseReceivedDelegate h) => e.Remove(h);
        // Any other handler (a method group of the older shape) is taken as a Delegate.
        public static SIPTransactionResponseEvent operator +(SIPTransactionResponseEvent e, Delegate h) => e.Add(h);
        public static SIPTransactionResponseEvent operator -(SIPTransactionResponseEvent e, Delegate h) => e.Remove(h);

        private SIPTransactionResponseEvent Add(Delegate h) { lock (m_handlers) { m_handlers.Add(h); } return this; }
        private SIPTransactionResponseEvent Remove(Delegate h) { lock (m_handlers) { m_handlers.Remove(h); } return this; }

        public Task Invoke(SIPEndPoint a_local, SIPEndPoint a_remote, SIPTransaction a_transaction, SIPResponse a_response)
        {
            Delegate[] handlers;
            lock (m_handlers) { handlers = m_handlers.ToArray(); }
            var tasks = new List<Task>();
            foreach (var h in handlers)
            {
                if (h is SIPTransactionResponseAsyncDelegate async) { tasks.Add(async(a_local, a_remote, a_transaction, a_response)); }
                else if (h is SIPTransactionResponseReceivedDelegate older) { older(a_local, a_remote, a_transaction, a_response); }
                else if (h.DynamicInvoke(a_local, a_remote, a_transaction, a_response) is Task task) { tasks.Add(task); }
            }
            return Task.WhenAll(tasks.Where(t => t != null));
        }
    }

    /// <summary>Handlers of a transaction's time-out: the newer and the older delegate kind.</summary>
    public sealed class SIPTransactionTimeoutEvent
    {
        private readonly List<Delegate> m_handlers = new List<Delegate>();

        public static SIPTransactionTimeoutEvent operator +(SIPTransactionTimeoutEvent e, SIPTransactionTimeoutDelegate h) => e.Add(h);
        public static SIPTransactionTimeoutEvent operator -(SIPTransactionTimeoutEvent e, SIPTransactionTimeoutDelegate h) => e.Remove(h);
        // Any other handler (the older kind, a method group of that shape) is taken as a Delegate.
        public static SIPTransactionTimeoutEvent operator +(SIPTransactionTimeoutEvent e, Delegate h) => e.Add(h);
        public static SIPTransactionTimeoutEvent operator -(SIPTransactionTimeoutEvent e, Delegate h) => e.Remove(h);

        private SIPTransactionTimeoutEvent Add(Delegate h) { lock (m_handlers) { m_handlers.Add(h); } return this; }
        private SIPTransactionTimeoutEvent Remove(Delegate h) { lock (m_handlers) { m_handlers.Remove(h); } return this; }

        public void Invoke(SIPTransaction a_transaction)
        {
            Delegate[] handlers;
            lock (m_handlers) { handlers = m_handlers.ToArray(); }
            foreach (var h in handlers)
            {
                if (h is SIPTransactionTimeoutDelegate d) { d(a_transaction); }
                else if (h is SIPTransactionTimedOutDelegate older) { older(a_transaction); }
                else { h.DynamicInvoke(a_transaction); }
            }
        }
    }

    public partial class SIPNonInviteTransaction
    {
        /// <summary>Sends the request in this transaction (retransmitted and timed out as a client transaction).</summary>
        public void SendReliableRequest() => m_transport.SendTransaction(this);

        /// <summary>Answers the received request of this (server) transaction.</summary>
        public void SendFinalResponse(SIPResponse a_response)
        {
            lock (m_lock)
            {
                if (TransactionFinalResponse != null) { return; }
                TransactionFinalResponse = a_response;
            }
            TransactionState = SIPTransactionStatesEnum.Completed;
            SIPTransport.Observe(m_transport.SendResponseAsync(a_response));
        }
    }

    public partial class UASInviteTransaction
    {
        public event SIPTransactionRequestReceivedDelegate NewCallReceived;

        /// <summary>Header lines added to the final responses built by GetOkResponse.</summary>
        public List<string> ExtraHeaders { get; set; }

        /// <summary>Takes the INVITE in: answers 100 Trying and raises NewCallReceived.</summary>
        public void GotRequest(SIPEndPoint a_local, SIPEndPoint a_remote, SIPRequest a_request)
        {
            SIPTransport.Observe(SendProvisionalResponse(SIPResponse.GetResponse(a_request, SIPResponseStatusCodesEnum.Trying, null)));
            NewCallReceived?.Invoke(a_local, a_remote, this, a_request);
        }

        public SIPResponse GetOkResponse(SIPRequest a_request, SIPEndPoint a_localEndPoint, string a_contentType, string a_body)
        {
            var ok = GetOkResponse(a_contentType, a_body);
            ok.Header.To.ToTag = LocalTag;
            if (ExtraHeaders != null) { ok.Header.UnknownHeaders.AddRange(ExtraHeaders); }
            if (a_localEndPoint != null)
            {
                ok.Header.Contact = new List<SIPContactHeader> { new SIPContactHeader(null, new SIPURI(a_request.URI.Scheme, a_localEndPoint)) };
            }
            return ok;
        }
    }

    /// <summary>A received CANCEL: answered 200, and the INVITE it cancels answered 487.</summary>
    public class SIPCancelTransaction
    {
        private readonly SIPTransport m_transport;
        private readonly SIPRequest m_cancel;
        private readonly UASInviteTransaction m_invite;
        private readonly List<string> m_extraHeaders;

        public SIPCancelTransaction(SIPTransport a_transport, SIPRequest a_cancel, UASInviteTransaction a_invite, List<string> a_extraHeaders)
        {
            m_transport = a_transport;
            m_cancel = a_cancel;
            m_invite = a_invite;
            m_extraHeaders = a_extraHeaders;
        }

        public SIPTransactionStatesEnum TransactionState { get; private set; } = SIPTransactionStatesEnum.Trying;

        public void GotRequest(SIPEndPoint a_local, SIPEndPoint a_remote, SIPRequest a_request)
        {
            var ok = SIPResponse.GetResponse(a_request, SIPResponseStatusCodesEnum.Ok, null);
            if (m_extraHeaders != null) { ok.Header.UnknownHeaders.AddRange(m_extraHeaders); }
            SIPTransport.Observe(m_transport.SendResponseAsync(ok));
            m_invite?.CancelCall();
            TransactionState = SIPTransactionStatesEnum.Completed;
        }
    }

    public partial class SIPEndPoint
    {
        public SIPEndPoint(SIPProtocolsEnum a_protocol, IPEndPoint a_endPoint, string a_host) : this(a_protocol, a_endPoint)
        {
            Host = a_host;
        }

        public SIPEndPoint(IPEndPoint a_endPoint, string a_host) : this(SIPProtocolsEnum.udp, a_endPoint, a_host) { }

        /// <summary>The host name the end point was resolved from, if any.</summary>
        public string Host { get; }
    }
}

namespace SIPSorcery.SIP.App
{
    /// <summary>What a call is to be: addresses, headers, direction and the offered body.</summary>
    public class SIPCallDescriptor
    {
        public SIPCallDescriptor(string a_username, string a_password, string a_uri, string a_from, string a_to, string a_routeSet,
            List<string> a_customHeaders, string a_authUsername, SIPCallDirection a_direction, string a_contentType, string a_content, IPAddress a_mangleIP)
        {
            Username = a_username;
            Password = a_password;
            Uri = a_uri;
            From = a_from;
            To = a_to;
            RouteSet = a_routeSet;
            CustomHeaders = a_customHeaders ?? new List<string>();
            AuthUsername = a_authUsername;
            CallDirection = a_direction;
            ContentType = a_contentType;
            Content = a_content;
            MangleIPAddress = a_mangleIP;
        }

        public string Username { get; }
        public string Password { get; }
        public string Uri { get; }
        public string From { get; }
        public string To { get; }
        public string RouteSet { get; }
        public List<string> CustomHeaders { get; }
        public string AuthUsername { get; }
        public SIPCallDirection CallDirection { get; }
        public string ContentType { get; }
        public string Content { get; }
        public IPAddress MangleIPAddress { get; }
    }

    public partial class SIPClientUserAgent
    {
        /// <summary>
        /// This stub ignores a_owner, a_adminMemberId and a_logDelegate and keeps only the
        /// transport and outbound proxy. The older SIPSorcery agent keeps the owner and admin
        /// member id and reports its progress through the log delegate.
        /// </summary>
        public SIPClientUserAgent(SIPTransport a_transport, SIPEndPoint a_outboundProxy, string a_owner, string a_adminMemberId, object a_logDelegate)
            : this(a_transport)
        {
            m_outboundProxy = a_outboundProxy;
        }

        private readonly SIPEndPoint m_outboundProxy;

        /// <summary>Builds the INVITE from a_descriptor and sends it.</summary>
        public void Call(SIPCallDescriptor a_descriptor)
        {
            // This stub reads only Uri, From, To, CustomHeaders, ContentType and Content from the
            // descriptor. The username, password, auth username, route set and mangle address are
            // stored but never used, whereas SIPSorcery's client user agent answers authentication
            // challenges with the credentials.
            var uri = SIPURI.ParseSIPURIRelaxed(a_descriptor.Uri);
            var from = SIPFromHeader.ParseFromHeader(a_descriptor.From);
            from.FromTag = CallProperties.CreateNewTag();
            var to = SIPToHeader.ParseToHeader(a_descriptor.To);
            var invite = new SIPRequest(SIPMethodsEnum.INVITE, uri);
            invite.Header = new SIPHeader(from, to, 1, CallProperties.CreateNewCallId()) { CSeqMethod = SIPMethodsEnum.INVITE };
            invite.Header.UnknownHeaders.AddRange(a_descriptor.CustomHeaders);
            invite.Header.ContentType = a_descriptor.ContentType;
            invite.Body = a_descriptor.Content;
            var destination = m_outboundProxy ?? m_transport.ResolveDestination(invite);
            var channel = destination == null ? null : m_transport.GetChannel(destination.Protocol);
            if (channel != null)
            {
                invite.Header.Contact.Add(new SIPContactHeader(null, new SIPURI(uri.Scheme, channel.ListeningSIPEndPoint)));
            }
            Call(invite, destination);
        }
    }
}
