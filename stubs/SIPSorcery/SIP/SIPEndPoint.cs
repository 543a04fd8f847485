// Stand-in for the SIPSorcery library (not served here): a transport protocol with an IP end point.
using System;
using System.Net;

namespace SIPSorcery.SIP
{
    public partial class SIPEndPoint
    {
        public SIPProtocolsEnum Protocol { get; set; } = SIPProtocolsEnum.udp;
        public IPAddress Address { get; set; }
        public int Port { get; set; }

        public SIPEndPoint(SIPProtocolsEnum a_protocol, IPEndPoint a_endPoint) : this(a_protocol, a_endPoint.Address, a_endPoint.Port) { }

        public SIPEndPoint(SIPProtocolsEnum a_protocol, IPAddress a_address, int a_port)
        {
            Protocol = a_protocol;
            Address = a_address;
            Port = a_port;
        }

        public IPEndPoint GetIPEndPoint() => new IPEndPoint(Address, Port);

        /// <summary>Parses "udp:1.2.3.4:5060" or "1.2.3.4:5060" (udp).</summary>
        public static SIPEndPoint ParseSIPEndPoint(string a_text)
        {
            if (string.IsNullOrWhiteSpace(a_text)) { return null; }
            var text = a_text.Trim();
            var protocol = SIPProtocolsEnum.udp;
            int colon = text.IndexOf(':');
            if (colon > 0 && Enum.TryParse(text.Substring(0, colon), true, out SIPProtocolsEnum p) && !char.IsDigit(text[0]))
            {
                protocol = p;
                text = text.Substring(colon + 1);
            }
            int lastColon = text.LastIndexOf(':');
            if (lastColon < 0) { return new SIPEndPoint(protocol, IPAddress.Parse(text), SIPConstants.DEFAULT_SIP_PORT); }
            return new SIPEndPoint(protocol, IPAddress.Parse(text.Substring(0, lastColon).Trim('[', ']')), int.Parse(text.Substring(lastColon + 1)));
        }

        /// <summary>
        /// For an IPv6 address this stub writes no brackets (udp:::1:5060), while SIPSorcery's
        /// SIPEndPoint writes the address in brackets (udp:[::1]:5060), as IPEndPoint does.
        /// </summary>
        public override string ToString() => $"{Protocol}:{Address}:{Port}";

        public override bool Equals(object obj) => obj is SIPEndPoint o && o.Protocol == Protocol && Equals(o.Address, Address) && o.Port == Port;

        public override int GetHashCode() => ToString().GetHashCode();
    }
}
