// Stand-in for the SIPSorcery library (not served here): SIP headers, their parsing and serialising.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SIPSorcery.SIP
{
    public partial class SIPFromHeader
    {
        public SIPUserField FromUserField { get; set; }
        public string FromName { get => FromUserField.Name; set => FromUserField.Name = value; }
        public SIPURI FromURI { get => FromUserField.URI; set => FromUserField.URI = value; }
        public string FromTag
        {
            get => FromUserField.Parameters.Get("tag");
            set { if (value == null) { FromUserField.Parameters.Remove("tag"); } else { FromUserField.Parameters.Set("tag", value); } }
        }

        public SIPFromHeader(string a_name, SIPURI a_uri, string a_tag)
        {
            FromUserField = new SIPUserField(a_name, a_uri, null);
            FromTag = a_tag;
        }

        private SIPFromHeader(SIPUserField a_field) { FromUserField = a_field; }

        public static SIPFromHeader ParseFromHeader(string a_text) => new SIPFromHeader(SIPUserField.ParseSIPUserField(a_text));

        public override string ToString() => FromUserField.ToString();
    }

    public partial class SIPToHeader
    {
        public SIPUserField ToUserField { get; set; }
        public string ToName { get => ToUserField.Name; set => ToUserField.Name = value; }
        public SIPURI ToURI { get => ToUserField.URI; set => ToUserField.URI = value; }
        public string ToTag
        {
            get => ToUserField.Parameters.Get("tag");
            set { if (value == null) { ToUserField.Parameters.Remove("tag"); } else { ToUserField.Parameters.Set("tag", value); } }
        }

        public SIPToHeader(string a_name, SIPURI a_uri, string a_tag)
        {
            ToUserField = new SIPUserField(a_name, a_uri, null);
            ToTag = a_tag;
        }

        private SIPToHeader(SIPUserField a_field) { ToUserField = a_field; }

        public static SIPToHeader ParseToHeader(string a_text) => new SIPToHeader(SIPUserField.ParseSIPUserField(a_text));

        public override string ToString() => ToUserField.ToString();
    }

    public partial class SIPContactHeader
    {
        public SIPUserField ContactUserField { get; set; }
        public SIPURI ContactURI { get => ContactUserField.URI; set => ContactUserField.URI = value; }
        public string ContactName => ContactUserField.Name;

        public SIPContactHeader(SIPUserField a_field) { ContactUserField = a_field.CopyOf(); }

        public SIPContactHeader(string a_name, SIPURI a_uri) { ContactUserField = new SIPUserField(a_name, a_uri, null); }

        public static List<SIPContactHeader> ParseContactHeader(string a_text) =>
            SIPParse.SplitOutsideQuotes(a_text, ',').Where(p => p.Trim().Length > 0)
                    .Select(p => new SIPContactHeader(SIPUserField.ParseSIPUserField(p))).ToList();

        public override string ToString() => ContactUserField.ToString();
    }

    public partial class SIPViaHeader
    {
        public SIPProtocolsEnum Transport { get; set; } = SIPProtocolsEnum.udp;
        public string Host { get; set; }
        public int Port { get; set; }
        public SIPParameters ViaParameters { get; private set; } = new SIPParameters();
        public string Branch { get => ViaParameters.Get("branch"); set => ViaParameters.Set("branch", value); }
        public string ReceivedFromIPAddress { get => ViaParameters.Get("received"); set => ViaParameters.Set("received", value); }
        public string ContactAddress => $"{Host}:{Port}";

        public SIPViaHeader(IPEndPoint a_endPoint, string a_branch, SIPProtocolsEnum a_protocol = SIPProtocolsEnum.udp)
            : this(a_endPoint.Address.ToString(), a_endPoint.Port, a_branch, a_protocol) { }

        public SIPViaHeader(SIPEndPoint a_endPoint, string a_branch)
            : this(a_endPoint.Address.ToString(), a_endPoint.Port, a_branch, a_endPoint.Protocol) { }

        public SIPViaHeader(string a_host, int a_port, string a_branch, SIPProtocolsEnum a_protocol = SIPProtocolsEnum.udp)
        {
            Host = a_host; Port = a_port; Transport = a_protocol; Branch = a_branch;
            ViaParameters.Set("rport", null);
        }

        private SIPViaHeader() { }

        public static List<SIPViaHeader> ParseSIPViaHeader(string a_text)
        {
            var vias = new List<SIPViaHeader>();
            foreach (var part in SIPParse.SplitOutsideQuotes(a_text, ','))
            {
                var text = part.Trim();
                if (text.Length == 0) { continue; }
                var via = new SIPViaHeader();
                int sp = text.IndexOfAny(new[] { ' ', '\t' });
                // This stub throws FormatException for a malformed Via, whereas SIPSorcery's Via
                // parser throws SIPValidationException.
                if (sp < 0) { throw new FormatException($"Invalid Via: {text}"); }
                var proto = text.Substring(0, sp).Split('/');
                if (proto.Length != 3 || !Enum.TryParse(proto[2].Trim(), true, out SIPProtocolsEnum transport)) { throw new FormatException($"Invalid Via protocol: {text}"); }
                via.Transport = transport;
                var rest = text.Substring(sp).Trim();
                int semi = rest.IndexOf(';');
                var sentBy = (semi < 0 ? rest : rest.Substring(0, semi)).Trim();
                via.ViaParameters = new SIPParameters(semi < 0 ? "" : rest.Substring(semi), ';');
                int colon = sentBy.LastIndexOf(':');
                if (colon > sentBy.LastIndexOf(']') && colon > 0) { via.Host = sentBy.Substring(0, colon); via.Port = int.Parse(sentBy.Substring(colon + 1)); }
                else { via.Host = sentBy; via.Port = SIPConstants.DEFAULT_SIP_PORT; }
                vias.Add(via);
            }
            return vias;
        }

        public override string ToString() => $"SIP/2.0/{Transport.ToString().ToUpperInvariant()} {Host}:{Port}{ViaParameters}";
    }

    public partial class SIPViaSet
    {
        public List<SIPViaHeader> Via { get; set; } = new List<SIPViaHeader>();
        public int Length => Via.Count;
        public SIPViaHeader TopViaHeader => Via.FirstOrDefault();
        public SIPViaHeader BottomViaHeader => Via.LastOrDefault();
        public void PushViaHeader(SIPViaHeader a_via) => Via.Insert(0, a_via);
        public SIPViaHeader PopTopViaHeader() { var top = Via.FirstOrDefault(); if (top != null) { Via.RemoveAt(0); } return top; }
        public void AddBottomViaHeader(SIPViaHeader a_via) => Via.Add(a_via);
    }

    public partial class SIPRoute
    {
        public SIPUserField UserField { get; private set; }
        public SIPURI URI => UserField.URI;
        public string Host => URI.Host;
        public bool IsStrictRouter => !URI.Parameters.Has("lr");

        public SIPRoute(string a_route, bool a_looseRouter)
        {
            UserField = SIPUserField.ParseSIPUserField(a_route);
            if (a_looseRouter && !URI.Parameters.Has("lr")) { URI.Parameters.Set("lr", null); }
        }

        public SIPRoute(SIPURI a_uri) { UserField = new SIPUserField(null, a_uri, null); }

        public SIPEndPoint ToSIPEndPoint() => URI.ToSIPEndPoint();

        public override string ToString() => UserField.ToString();
    }

    public partial class SIPRouteSet
    {
        private readonly List<SIPRoute> m_routes = new List<SIPRoute>();

        public int Length => m_routes.Count;
        public SIPRoute TopRoute => m_routes.FirstOrDefault();
        public SIPRoute BottomRoute => m_routes.LastOrDefault();
        public SIPRoute GetAt(int a_index) => m_routes[a_index];
        public void PushRoute(SIPRoute a_route) => m_routes.Insert(0, a_route);
        public void AddBottomRoute(SIPRoute a_route) => m_routes.Add(a_route);
        public SIPRoute PopRoute() { var top = TopRoute; if (top != null) { m_routes.RemoveAt(0); } return top; }
        public void RemoveBottomRoute() { if (m_routes.Count > 0) { m_routes.RemoveAt(m_routes.Count - 1); } }

        public static SIPRouteSet ParseSIPRouteSet(string a_text)
        {
            var set = new SIPRouteSet();
            foreach (var part in SIPParse.SplitOutsideQuotes(a_text, ',').Where(p => p.Trim().Length > 0))
            {
                set.AddBottomRoute(new SIPRoute(part, false));
            }
            return set;
        }

        public SIPRouteSet Reversed()
        {
            var set = new SIPRouteSet();
            foreach (var r in m_routes) { set.PushRoute(r); }
            return set;
        }

        public override string ToString() => string.Join(",", m_routes.Select(r => r.ToString()));
    }

    /// <summary>Digest challenge (WWW-/Proxy-Authenticate) or credentials (Authorization/Proxy-Authorization).</summary>
    public partial class SIPAuthenticationHeader
    {
        public string HeaderName { get; set; } = "Authorization";
        public string Realm { get; set; }
        public string Nonce { get; set; }
        public string Opaque { get; set; }
        public string Qop { get; set; }
        public string Algorithm { get; set; }
        public string Username { get; set; }
        public string URI { get; set; }
        public string Response { get; set; }
        public string Cnonce { get; set; }
        public string NonceCount { get; set; }

        public static SIPAuthenticationHeader Parse(string a_headerName, string a_value)
        {
            var h = new SIPAuthenticationHeader { HeaderName = a_headerName };
            var text = a_value.Trim();
            if (text.StartsWith("Digest", StringComparison.OrdinalIgnoreCase)) { text = text.Substring(6); }
            foreach (var part in SIPParse.SplitOutsideQuotes(text, ','))
            {
                int eq = part.IndexOf('=');
                if (eq < 0) { continue; }
                var value = part.Substring(eq + 1).Trim().Trim('"');
                switch (part.Substring(0, eq).Trim().ToLowerInvariant())
                {
                    case "realm": h.Realm = value; break;
                    case "nonce": h.Nonce = value; break;
                    case "opaque": h.Opaque = value; break;
                    case "qop": h.Qop = value; break;
                    case "algorithm": h.Algorithm = value; break;
                    case "username": h.Username = value; break;
                    case "uri": h.URI = value; break;
                    case "response": h.Response = value; break;
                    case "cnonce": h.Cnonce = value; break;
                    case "nc": h.NonceCount = value; break;
                }
            }
            return h;
        }

        /// <summary>Answers this challenge for a request (RFC 2617 digest, MD5, qop auth or none).</summary>
        public SIPAuthenticationHeader Answer(string a_username, string a_password, string a_method, string a_uri)
        {
            bool proxy = HeaderName.StartsWith("Proxy", StringComparison.OrdinalIgnoreCase);
            var a = new SIPAuthenticationHeader
            {
                HeaderName = proxy ? "Proxy-Authorization" : "Authorization",
                Username = a_username, Realm = Realm, Nonce = Nonce, URI = a_uri, Opaque = Opaque, Algorithm = Algorithm,
            };
            string ha1 = MD5Hex($"{a_username}:{Realm}:{a_password}");
            string ha2 = MD5Hex($"{a_method}:{a_uri}");
            if (!string.IsNullOrEmpty(Qop) && Qop.Split(',').Any(q => q.Trim() == "auth"))
            {
                a.Qop = "auth"; a.NonceCount = "00000001"; a.Cnonce = CallProperties.CreateNewTag();
                a.Response = MD5Hex($"{ha1}:{Nonce}:{a.NonceCount}:{a.Cnonce}:auth:{ha2}");
            }
            else { a.Response = MD5Hex($"{ha1}:{Nonce}:{ha2}"); }
            return a;
        }

        public static string MD5Hex(string a_text)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(a_text)).Select(b => b.ToString("x2")));
            }
        }

        public override string ToString()
        {
            var parts = new List<string>();
            void Add(string n, string v, bool quote = true) { if (v != null) { parts.Add(quote ? $"{n}=\"{v}\"" : $"{n}={v}"); } }
            Add("username", Username); Add("realm", Realm); Add("nonce", Nonce); Add("uri", URI); Add("response", Response);
            Add("algorithm", Algorithm, false); Add("opaque", Opaque);
            if (Cnonce != null) { Add("cnonce", Cnonce); Add("qop", Qop, Response == null); Add("nc", NonceCount, false); }
            else { Add("qop", Qop); }
            return "Digest " + string.Join(",", parts);
        }
    }

    public partial class SIPHeader
    {
        public SIPViaSet Vias { get; set; } = new SIPViaSet();
        public SIPFromHeader From { get; set; }
        public SIPToHeader To { get; set; }
        public List<SIPContactHeader> Contact { get; set; } = new List<SIPContactHeader>();
        public string CallId { get; set; }
        public int CSeq { get; set; } = -1;
        public SIPMethodsEnum CSeqMethod { get; set; }
        public int MaxForwards { get; set; } = 70;
        public SIPRouteSet Routes { get; set; } = new SIPRouteSet();
        /// <summary>The Record-Route set; null when the message has no Record-Route header (its readers test for null).</summary>
        public SIPRouteSet RecordRoutes { get; set; }
        public int Expires { get; set; } = -1;
        public string ContentType { get; set; }
        public int ContentLength { get; set; }
        public string UserAgent { get; set; }
        public string Server { get; set; }
        public string ReferTo { get; set; }
        public string ReferredBy { get; set; }
        public string Supported { get; set; }
        public string Require { get; set; }
        public string Allow { get; set; }
        public string Accept { get; set; }
        public string Event { get; set; }
        public string SubscriptionState { get; set; }
        public SIPAuthenticationHeader AuthenticationHeader { get; set; }
        /// <summary>Not sent: where a proxy should send from (kept for callers that set it).</summary>
        public string ProxySendFrom { get; set; }
        /// <summary>Other headers as "Name: value" lines.</summary>
        public List<string> UnknownHeaders { get; set; } = new List<string>();

        public SIPHeader() { }

        public SIPHeader(SIPFromHeader a_from, SIPToHeader a_to, int a_cseq, string a_callId)
        {
            From = a_from; To = a_to; CSeq = a_cseq; CallId = a_callId;
        }

        public SIPHeader(SIPContactHeader a_contact, SIPFromHeader a_from, SIPToHeader a_to, int a_cseq, string a_callId)
            : this(a_from, a_to, a_cseq, a_callId)
        {
            if (a_contact != null) { Contact.Add(a_contact); }
        }

        /// <summary>Value of the first unknown header with this name, or null.</summary>
        public string GetUnknownHeaderValue(string a_name)
        {
            foreach (var h in UnknownHeaders)
            {
                int colon = h.IndexOf(':');
                if (colon > 0 && string.Equals(h.Substring(0, colon).Trim(), a_name, StringComparison.OrdinalIgnoreCase)) { return h.Substring(colon + 1).Trim(); }
            }
            return null;
        }

        private static readonly Dictionary<string, string> s_compact = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["v"] = "via", ["f"] = "from", ["t"] = "to", ["i"] = "call-id", ["m"] = "contact", ["l"] = "content-length",
            ["c"] = "content-type", ["k"] = "supported", ["r"] = "refer-to", ["b"] = "referred-by", ["o"] = "event",
        };

        public static SIPHeader ParseSIPHeaders(IEnumerable<string> a_lines)
        {
            var header = new SIPHeader();
            foreach (var line in a_lines)
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) { throw new FormatException($"Invalid header line: {line}"); }
                var rawName = line.Substring(0, colon).Trim();
                var name = rawName.ToLowerInvariant();
                if (s_compact.TryGetValue(name, out var full)) { name = full; }
                var value = line.Substring(colon + 1).Trim();
                switch (name)
                {
                    case "via": header.Vias.Via.AddRange(SIPViaHeader.ParseSIPViaHeader(value)); break;
                    case "from": header.From = SIPFromHeader.ParseFromHeader(value); break;
                    case "to": header.To = SIPToHeader.ParseToHeader(value); break;
                    case "contact": if (value != "*") { header.Contact.AddRange(SIPContactHeader.ParseContactHeader(value)); } break;
                    case "call-id": header.CallId = value; break;
                    case "cseq":
                        var cseq = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        header.CSeq = int.Parse(cseq[0]);
                        header.CSeqMethod = cseq.Length > 1 ? SIPMethods.Parse(cseq[1]) : SIPMethodsEnum.UNKNOWN;
                        break;
                    case "max-forwards": header.MaxForwards = int.Parse(value); break;
                    case "route": foreach (var p in SIPParse.SplitOutsideQuotes(value, ',')) { header.Routes.AddBottomRoute(new SIPRoute(p, false)); } break;
                    case "record-route": foreach (var p in SIPParse.SplitOutsideQuotes(value, ',')) { (header.RecordRoutes = header.RecordRoutes ?? new SIPRouteSet()).AddBottomRoute(new SIPRoute(p, false)); } break;
                    case "expires": header.Expires = int.Parse(value); break;
                    case "content-type": header.ContentType = value; break;
                    case "content-length": header.ContentLength = int.Parse(value); break;
                    case "user-agent": header.UserAgent = value; break;
                    case "server": header.Server = value; break;
                    case "refer-to": header.ReferTo = value; break;
                    case "referred-by": header.ReferredBy = value; break;
                    case "supported": header.Supported = value; break;
                    case "require": header.Require = value; break;
                    case "allow": header.Allow = value; break;
                    case "accept": header.Accept = value; break;
                    case "event": header.Event = value; break;
                    case "subscription-state": header.SubscriptionState = value; break;
                    case "www-authenticate": case "proxy-authenticate": case "authorization": case "proxy-authorization":
                        header.AuthenticationHeader = SIPAuthenticationHeader.Parse(rawName, value); break;
                    default: header.UnknownHeaders.Add($"{rawName}: {value}"); break;
                }
            }
            return header;
        }

        /// <summary>Header lines in wire form, ending with Content-Length and the blank line.</summary>
        public string ToString(int a_contentLength)
        {
            var sb = new StringBuilder();
            void Add(string n, object v) { if (v != null && v.ToString().Length > 0) { sb.Append(n).Append(": ").Append(v).Append(SIPConstants.CRLF); } }
            foreach (var via in Vias.Via) { Add("Via", via); }
            if (Routes != null && Routes.Length > 0) { Add("Route", Routes); }
            if (RecordRoutes != null && RecordRoutes.Length > 0) { Add("Record-Route", RecordRoutes); }
            Add("From", From); Add("To", To); Add("Call-ID", CallId);
            Add("CSeq", $"{CSeq} {CSeqMethod}");
            if (Contact.Count > 0) { Add("Contact", string.Join(",", Contact.Select(c => c.ToString()))); }
            Add("Max-Forwards", MaxForwards);
            if (Expires >= 0) { Add("Expires", Expires); }
            if (AuthenticationHeader != null) { Add(AuthenticationHeader.HeaderName, AuthenticationHeader); }
            Add("User-Agent", UserAgent); Add("Server", Server); Add("Refer-To", ReferTo); Add("Referred-By", ReferredBy);
            Add("Supported", Supported); Add("Require", Require); Add("Allow", Allow); Add("Accept", Accept);
            Add("Event", Event); Add("Subscription-State", SubscriptionState);
            foreach (var h in UnknownHeaders) { sb.Append(h).Append(SIPConstants.CRLF); }
            Add("Content-Type", ContentType);
            sb.Append("Content-Length: ").Append(a_contentLength).Append(SIPConstants.CRLF);
            return sb.ToString();
        }

        public SIPHeader Copy() => ParseSIPHeaders(SIPMessage.SplitLines(ToString(ContentLength)).Where(l => l.Length > 0));
    }

    public static partial class SIPMethods
    {
        public static SIPMethodsEnum Parse(string a_method) =>
            Enum.TryParse(a_method.Trim(), false, out SIPMethodsEnum m) && m != SIPMethodsEnum.NONE ? m : SIPMethodsEnum.UNKNOWN;
    }
}
