// Federation partner stand-in: a partner server's SIP side over TLS on the stubs/ SIP stack. It subscribes to local
// users' presence (SUBSCRIBE, refresh, end) and answers NOTIFYs, grants the server's subscriptions to its users and
// notifies their presence as PIDF, and takes part in IM sessions (INVITE with an SDP "m=message", MESSAGE, typing
// INFO, BYE) in both directions. Every message it receives is kept in order (Received) and printed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SIPSorcery.SIP;

namespace FederationPartnerStandIn
{
    public sealed class Partner : IDisposable
    {
        /// <summary>A dialogue of the partner: the requests it sends in it and the server's answers it learnt.</summary>
        public sealed class Dialogue
        {
            public string CallId, LocalUri, RemoteUri, LocalTag, RemoteTag, RemoteTarget, Event;
            public int CSeq;
        }

        private readonly SIPTransport m_transport = new SIPTransport();
        private readonly SIPEndPoint m_server;
        private readonly ConcurrentDictionary<string, Dialogue> m_dialogues = new ConcurrentDictionary<string, Dialogue>();
        private readonly ConcurrentDictionary<string, string> m_presence = new ConcurrentDictionary<string, string>();

        /// <summary>Listens on a_local with a_certificate (offered as server and client certificate); requests go to a_server.</summary>
        public Partner(X509Certificate2 a_certificate, IPEndPoint a_local, IPEndPoint a_server, string a_serverName)
        {
            m_server = new SIPEndPoint(SIPProtocolsEnum.tls, a_server);
            // A stand-in takes any server's certificate; the server under test checks the partner's.
            var channel = new SIPTLSChannel(a_certificate, null, SslProtocols.Tls12, false, false,
                (c, r, x, ch, e) => true, (c, r, n, x, ch, e) => true, a_local, true, null, m => Print?.Invoke("TLS error: " + m));
            channel.SetServerName(a_server, a_serverName);
            m_transport.AddSIPChannel(channel);
            m_transport.SIPTransportRequestReceived += (SIPTransportRequestDelegate)((l, r, q) => OnRequest(q));
            m_transport.SIPTransportResponseReceived += (SIPTransportResponseDelegate)((l, r, s) => OnResponse(s));
        }

        public SIPEndPoint Local => m_transport.GetSIPChannels()[0].ListeningSIPEndPoint;

        /// <summary>Everything received, in order.</summary>
        public BlockingCollection<SIPMessage> Received { get; } = new BlockingCollection<SIPMessage>();

        public event Action<string> Print;

        /// <summary>The presence a partner user shows: PIDF basic (open/closed) and an RPID activity (away, busy, or none).</summary>
        public void SetPresence(string a_user, string a_basic, string a_activity)
        {
            m_presence[a_user] = a_basic + "/" + a_activity;
            foreach (var d in m_dialogues.Values.Where(d => d.Event == "presence" && d.RemoteTag != null && d.LocalUri == "sip:" + a_user && d.CSeq >= 0))
            {
                Notify(d, "active;expires=600");
            }
        }

        /// <summary>Subscribes a_from (a partner user) to a_to's (a local user's) presence; the subscription's Call-ID.</summary>
        public string Subscribe(string a_from, string a_to, int a_expires = 600)
        {
            var d = NewDialogue(a_from, a_to);
            d.Event = "presence";
            Send(d, SIPMethodsEnum.SUBSCRIBE, $"Event: presence\r\nAccept: application/pidf+xml\r\nExpires: {a_expires}\r\n", null, null);
            return d.CallId;
        }

        /// <summary>Refreshes the subscription (a_expires 0 ends it).</summary>
        public void Refresh(string a_callId, int a_expires) =>
            Send(m_dialogues[a_callId], SIPMethodsEnum.SUBSCRIBE, $"Event: presence\r\nAccept: application/pidf+xml\r\nExpires: {a_expires}\r\n", null, null);

        /// <summary>Opens an IM session from a_from to a_to (INVITE with SDP "m=message"); the session's Call-ID.</summary>
        public string Invite(string a_from, string a_to)
        {
            var d = NewDialogue(a_from, a_to);
            Send(d, SIPMethodsEnum.INVITE, null, "application/sdp", Sdp());
            return d.CallId;
        }

        public void Message(string a_callId, string a_text) => Send(m_dialogues[a_callId], SIPMethodsEnum.MESSAGE, null, "text/plain; charset=UTF-8", a_text);

        public void Typing(string a_callId) => Send(m_dialogues[a_callId], SIPMethodsEnum.INFO, null, "application/xml",
            "<?xml version=\"1.0\"?><KeyboardActivity><status status=\"type\" /></KeyboardActivity>");

        public void Bye(string a_callId) => Send(m_dialogues[a_callId], SIPMethodsEnum.BYE, null, null, null);

        public IEnumerable<Dialogue> Dialogues => m_dialogues.Values;

        private Dialogue NewDialogue(string a_from, string a_to)
        {
            var d = new Dialogue
            {
                CallId = Guid.NewGuid().ToString("N"), LocalUri = "sip:" + a_from, RemoteUri = "sip:" + a_to,
                LocalTag = CallProperties.CreateNewTag(), RemoteTarget = "sip:" + a_to
            };
            m_dialogues[d.CallId] = d;
            return d;
        }

        private static string Sdp() => "v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=session\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\n" +
            "m=message 5061 sip null\r\na=accept-types:text/plain\r\n";

        private void Send(Dialogue a_d, SIPMethodsEnum a_method, string a_headers, string a_contentType, string a_body)
        {
            int cseq = a_method == SIPMethodsEnum.ACK ? a_d.CSeq : ++a_d.CSeq;
            var text = new StringBuilder()
                .Append($"{a_method} {a_d.RemoteTarget} SIP/2.0\r\n")
                .Append($"Via: SIP/2.0/TLS {Local.GetIPEndPoint()};branch={CallProperties.CreateBranchId()}\r\n")
                .Append("Max-Forwards: 70\r\n")
                .Append($"From: <{a_d.LocalUri}>;tag={a_d.LocalTag}\r\n")
                .Append($"To: <{a_d.RemoteUri}>{(a_d.RemoteTag == null ? "" : ";tag=" + a_d.RemoteTag)}\r\n")
                .Append($"Call-ID: {a_d.CallId}\r\n")
                .Append($"CSeq: {cseq} {a_method}\r\n")
                .Append($"Contact: <sip:{a_d.LocalUri.Substring(4).Split('@')[0]}@{Local.GetIPEndPoint()};transport=tls>\r\n")
                .Append("User-Agent: federation partner stand-in\r\n")
                .Append(a_headers ?? "");
            if (a_body != null) { text.Append($"Content-Type: {a_contentType}\r\n"); }
            text.Append($"Content-Length: {Encoding.UTF8.GetByteCount(a_body ?? "")}\r\n\r\n").Append(a_body ?? "");
            var request = SIPRequest.ParseSIPRequest(text.ToString());
            Print?.Invoke("sent " + a_method + " " + a_d.CallId);
            m_transport.SendRequestAsync(m_server, request).Wait();
        }

        private void OnResponse(SIPResponse a_response)
        {
            Print?.Invoke($"received {a_response.StatusCode} {a_response.ReasonPhrase} to {a_response.Header.CSeqMethod} {a_response.Header.CallId}");
            if (!m_dialogues.TryGetValue(a_response.Header.CallId, out var d) || a_response.StatusCode < 200) { Received.Add(a_response); return; }
            if (a_response.StatusCode < 300)
            {
                d.RemoteTag = a_response.Header.To.ToTag;
                var contact = a_response.Header.Contact.FirstOrDefault();
                if (contact != null) { d.RemoteTarget = contact.ContactURI.ToString(); }
            }
            // Seen by a waiting caller only once the dialogue has the server's tag, so its next request carries it.
            Received.Add(a_response);
            if (a_response.Header.CSeqMethod == SIPMethodsEnum.INVITE)
            {
                Send(d, SIPMethodsEnum.ACK, null, null, null);
            }
        }

        private void OnRequest(SIPRequest a_request)
        {
            Received.Add(a_request);
            var h = a_request.Header;
            Print?.Invoke($"received {a_request.Method} {h.CallId} from {h.From.FromURI}" +
                (string.IsNullOrEmpty(h.SubscriptionState) ? "" : " Subscription-State: " + h.SubscriptionState) +
                (string.IsNullOrEmpty(a_request.Body) ? "" : Environment.NewLine + a_request.Body));
            if (a_request.Method == SIPMethodsEnum.ACK) { return; }
            var response = SIPResponse.GetResponse(a_request, SIPResponseStatusCodesEnum.Ok, null);
            if (a_request.Method == SIPMethodsEnum.SUBSCRIBE || a_request.Method == SIPMethodsEnum.INVITE)
            {
                var d = m_dialogues.GetOrAdd(h.CallId, id => new Dialogue
                {
                    CallId = id, LocalUri = "sip:" + h.To.ToURI.ToAOR(), RemoteUri = h.From.FromURI.ToString(), LocalTag = response.Header.To.ToTag,
                    RemoteTag = h.From.FromTag, Event = h.Event
                });
                response.Header.To.ToTag = d.LocalTag;
                d.RemoteTarget = h.Contact.FirstOrDefault()?.ContactURI.ToString() ?? d.RemoteUri;
                response.Header.Contact.Add(new SIPContactHeader(null, SIPURI.ParseSIPURI($"sip:{h.To.ToURI.User}@{Local.GetIPEndPoint()};transport=tls")));
                if (a_request.Method == SIPMethodsEnum.SUBSCRIBE)
                {
                    response.Header.Expires = h.Expires < 0 ? 600 : h.Expires;
                }
                else
                {
                    response.Header.ContentType = "application/sdp";
                    response.Body = Sdp();
                }
                m_transport.SendResponseAsync(response).Wait();
                if (a_request.Method == SIPMethodsEnum.SUBSCRIBE)
                {
                    Notify(d, h.Expires == 0 ? "terminated;reason=timeout" : "active;expires=" + response.Header.Expires);
                    if (h.Expires == 0) { m_dialogues.TryRemove(d.CallId, out _); }
                }
                return;
            }
            m_transport.SendResponseAsync(response).Wait();
        }

        /// <summary>A NOTIFY in a subscription the server made, with the partner user's presence as PIDF.</summary>
        private void Notify(Dialogue a_d, string a_state)
        {
            string user = a_d.LocalUri.Substring(4);
            var presence = (m_presence.TryGetValue(user, out var p) ? p : "open/").Split('/');
            var activity = presence[1].Length == 0 ? "" : $"<rpid:activities><rpid:activity>{presence[1]}</rpid:activity></rpid:activities>";
            var body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                $"<presence xmlns=\"urn:ietf:params:xml:ns:pidf\" xmlns:rpid=\"urn:ietf:params:xml:ns:pidf:status:rpid-status\" entity=\"{a_d.LocalUri}\">" +
                $"<tuple id=\"t1\"><status><basic>{presence[0]}</basic>{activity}</status></tuple></presence>";
            Send(a_d, SIPMethodsEnum.NOTIFY, $"Event: presence\r\nSubscription-State: {a_state}\r\n", "application/pidf+xml", body);
        }

        public void Dispose() => m_transport.Shutdown();
    }
}
