// Stand-in for the SIPSorcery library (not served here): SIP URIs, parameter lists and name-addr fields.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace SIPSorcery.SIP
{
    /// <summary>Ordered ";name=value" parameters; names compare case-insensitively.</summary>
    public partial class SIPParameters
    {
        private readonly List<KeyValuePair<string, string>> m_items = new List<KeyValuePair<string, string>>();
        private readonly char m_delimiter;

        public SIPParameters(char a_delimiter = ';') { m_delimiter = a_delimiter; }

        public SIPParameters(string a_text, char a_delimiter) : this(a_delimiter)
        {
            if (string.IsNullOrWhiteSpace(a_text)) { return; }
            foreach (var part in SIPParse.SplitOutsideQuotes(a_text.Trim().TrimStart(a_delimiter), a_delimiter))
            {
                var p = part.Trim();
                if (p.Length == 0) { continue; }
                int eq = p.IndexOf('=');
                Set(eq < 0 ? p : p.Substring(0, eq).Trim(), eq < 0 ? null : p.Substring(eq + 1).Trim());
            }
        }

        public int Count => m_items.Count;

        public bool Has(string a_name) => m_items.Any(i => string.Equals(i.Key, a_name, StringComparison.OrdinalIgnoreCase));

        public string Get(string a_name) => m_items.FirstOrDefault(i => string.Equals(i.Key, a_name, StringComparison.OrdinalIgnoreCase)).Value;

        public void Set(string a_name, string a_value)
        {
            int idx = m_items.FindIndex(i => string.Equals(i.Key, a_name, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) { m_items[idx] = new KeyValuePair<string, string>(a_name, a_value); }
            else { m_items.Add(new KeyValuePair<string, string>(a_name, a_value)); }
        }

        public void Remove(string a_name) => m_items.RemoveAll(i => string.Equals(i.Key, a_name, StringComparison.OrdinalIgnoreCase));

        public SIPParameters CopyOf()
        {
            var copy = new SIPParameters(m_delimiter);
            copy.m_items.AddRange(m_items);
            return copy;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var i in m_items) { sb.Append(m_delimiter).Append(i.Key); if (i.Value != null) { sb.Append('=').Append(i.Value); } }
            return sb.ToString();
        }
    }

    public partial class SIPURI
    {
        private SIPProtocolsEnum m_protocol = SIPProtocolsEnum.udp;

        public SIPSchemesEnum Scheme { get; set; } = SIPSchemesEnum.sip;
        public string User { get; set; }
        /// <summary>host or host:port</summary>
        public string Host { get; set; }
        public SIPParameters Parameters { get; private set; } = new SIPParameters();
        public SIPParameters Headers { get; private set; } = new SIPParameters('&');

        /// <summary>The transport parameter if there is one, else the protocol the URI was made with.</summary>
        public SIPProtocolsEnum Protocol
        {
            get
            {
                var t = Parameters.Get("transport");
                return t != null && Enum.TryParse(t, true, out SIPProtocolsEnum p) ? p : m_protocol;
            }
            set
            {
                m_protocol = value;
                if (value == SIPProtocolsEnum.udp) { Parameters.Remove("transport"); }
                else { Parameters.Set("transport", value.ToString()); }
            }
        }

        public SIPURI(SIPSchemesEnum a_scheme, SIPEndPoint a_endPoint)
        {
            Scheme = a_scheme;
            Host = FormatHost(a_endPoint.Address, a_endPoint.Port);
            m_protocol = a_endPoint.Protocol;
        }

        public SIPURI(string a_user, string a_host, string a_paramsAndHeaders, SIPSchemesEnum a_scheme = SIPSchemesEnum.sip, SIPProtocolsEnum a_protocol = SIPProtocolsEnum.udp)
        {
            User = a_user;
            Host = a_host;
            Scheme = a_scheme;
            m_protocol = a_protocol;
            if (!string.IsNullOrEmpty(a_paramsAndHeaders)) { ParseParamsAndHeaders(a_paramsAndHeaders); }
        }

        private SIPURI() { }

        public static string FormatHost(IPAddress a_address, int a_port) =>
            (a_address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{a_address}]" : a_address.ToString()) + ":" + a_port;

        private void ParseParamsAndHeaders(string a_text)
        {
            int q = a_text.IndexOf('?');
            string parms = q < 0 ? a_text : a_text.Substring(0, q);
            if (q >= 0) { Headers = new SIPParameters(a_text.Substring(q + 1), '&'); }
            Parameters = new SIPParameters(parms, ';');
        }

        /// <summary>Parses "sip:user@host:port;params?headers" (angle brackets allowed).</summary>
        public static SIPURI ParseSIPURI(string a_uri)
        {
            // Every malformed URI throws FormatException in this stub, and TryParse catches only
            // that type. SIPSorcery throws SIPValidationException for these cases instead.
            if (string.IsNullOrWhiteSpace(a_uri)) { throw new FormatException("Empty SIP URI"); }
            var text = a_uri.Trim().Trim('<', '>');
            var uri = new SIPURI();
            int colon = text.IndexOf(':');
            if (colon < 0) { throw new FormatException($"SIP URI without scheme: {a_uri}"); }
            var scheme = text.Substring(0, colon).ToLowerInvariant();
            if (scheme == "sip") { uri.Scheme = SIPSchemesEnum.sip; }
            else if (scheme == "sips") { uri.Scheme = SIPSchemesEnum.sips; uri.m_protocol = SIPProtocolsEnum.tls; }
            else { throw new FormatException($"Unsupported URI scheme: {a_uri}"); }
            text = text.Substring(colon + 1);
            int at = text.LastIndexOf('@');
            if (at >= 0) { uri.User = text.Substring(0, at); text = text.Substring(at + 1); }
            int sep = text.IndexOfAny(new[] { ';', '?' });
            uri.Host = sep < 0 ? text : text.Substring(0, sep);
            if (sep >= 0) { uri.ParseParamsAndHeaders(text.Substring(sep)); }
            if (uri.Host.Length == 0) { throw new FormatException($"SIP URI without host: {a_uri}"); }
            return uri;
        }

        public static bool TryParse(string a_uri, out SIPURI a_result)
        {
            try { a_result = ParseSIPURI(a_uri); return true; }
            catch (FormatException) { a_result = null; return false; }
        }

        public SIPURI CopyOf()
        {
            var copy = new SIPURI { Scheme = Scheme, User = User, Host = Host, m_protocol = m_protocol };
            copy.Parameters = Parameters.CopyOf();
            copy.Headers = Headers.CopyOf();
            return copy;
        }

        public string HostAddress
        {
            get
            {
                if (Host.StartsWith("[")) { return Host.Substring(1, Host.IndexOf(']') - 1); }
                int c = Host.LastIndexOf(':');
                return c < 0 ? Host : Host.Substring(0, c);
            }
        }

        public int HostPort
        {
            get
            {
                int c = Host.LastIndexOf(':');
                int b = Host.LastIndexOf(']');
                return c > b && int.TryParse(Host.Substring(c + 1), out int port) ? port : SIPConstants.DEFAULT_SIP_PORT;
            }
        }

        /// <summary>Where a request to this URI goes; the host must be an IP address (no DNS here).</summary>
        public SIPEndPoint ToSIPEndPoint()
        {
            return IPAddress.TryParse(HostAddress, out var ip) ? new SIPEndPoint(Protocol, ip, HostPort) : null;
        }

        public string ToParameterlessString() => $"{Scheme}:" + (string.IsNullOrEmpty(User) ? "" : User + "@") + Host;

        public override string ToString()
        {
            var s = ToParameterlessString() + Parameters;
            return Headers.Count > 0 ? s + "?" + Headers.ToString().TrimStart('&') : s;
        }
    }

    /// <summary>name-addr: ["Name"] &lt;uri&gt; ;params</summary>
    public partial class SIPUserField
    {
        public string Name { get; set; }
        public SIPURI URI { get; set; }
        public SIPParameters Parameters { get; set; } = new SIPParameters();

        public SIPUserField() { }

        public SIPUserField(string a_name, SIPURI a_uri, string a_paramsAndHeaders)
        {
            Name = a_name;
            URI = a_uri;
            Parameters = new SIPParameters(a_paramsAndHeaders, ';');
        }

        public static SIPUserField ParseSIPUserField(string a_text)
        {
            if (string.IsNullOrWhiteSpace(a_text)) { throw new FormatException("Empty user field"); }
            var text = a_text.Trim();
            var field = new SIPUserField();
            int lt = SIPParse.IndexOutsideQuotes(text, '<');
            if (lt >= 0)
            {
                int gt = text.IndexOf('>', lt);
                if (gt < 0) { throw new FormatException($"Unterminated '<' in {a_text}"); }
                var name = text.Substring(0, lt).Trim().Trim('"');
                field.Name = name.Length == 0 ? null : name;
                field.URI = SIPURI.ParseSIPURI(text.Substring(lt + 1, gt - lt - 1));
                field.Parameters = new SIPParameters(text.Substring(gt + 1), ';');
            }
            else
            {
                // addr-spec: parameters after the URI belong to the header
                int semi = text.IndexOf(';');
                field.URI = SIPURI.ParseSIPURI(semi < 0 ? text : text.Substring(0, semi));
                field.Parameters = new SIPParameters(semi < 0 ? "" : text.Substring(semi), ';');
            }
            return field;
        }

        public SIPUserField CopyOf() => new SIPUserField { Name = Name, URI = URI?.CopyOf(), Parameters = Parameters.CopyOf() };

        public override string ToString() => (string.IsNullOrEmpty(Name) ? "" : $"\"{Name}\" ") + $"<{URI}>" + Parameters;
    }

    internal static class SIPParse
    {
        internal static int IndexOutsideQuotes(string a_text, char a_char)
        {
            bool quoted = false;
            for (int i = 0; i < a_text.Length; i++)
            {
                if (a_text[i] == '"') { quoted = !quoted; }
                else if (!quoted && a_text[i] == a_char) { return i; }
            }
            return -1;
        }

        /// <summary>Splits on a delimiter that is neither quoted nor inside angle brackets.</summary>
        internal static List<string> SplitOutsideQuotes(string a_text, char a_delimiter)
        {
            var parts = new List<string>();
            bool quoted = false; int angle = 0; int start = 0;
            for (int i = 0; i < a_text.Length; i++)
            {
                char c = a_text[i];
                if (c == '"') { quoted = !quoted; }
                else if (!quoted && c == '<') { angle++; }
                else if (!quoted && c == '>') { angle--; }
                else if (!quoted && angle == 0 && c == a_delimiter) { parts.Add(a_text.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(a_text.Substring(start));
            return parts;
        }
    }
}
