using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SIPSorcery.SIP;

namespace Tests.Federation
{
    /// <summary>
    /// A SIP transport on 127.0.0.1 (UDP, free port) for the module to answer through, and a UDP socket standing
    /// for the partner that sent the request: the answers come back to it by the request's Via header.
    /// </summary>
    internal sealed class SipProbe : IDisposable
    {
        private readonly UdpClient m_partner = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        public SipProbe()
        {
            // Every host resolves to the partner socket, as a static route in DnsManager would.
            Transport = new SIPTransport((a_uri, a_async) =>
            {
                var result = new SIPDNSLookupResult(a_uri);
                result.AddLookupResult(new SIPDNSLookupEndPoint(Partner));
                return result;
            }, new SIPTransactionEngine(), null);
            Transport.AddSIPChannel(new SIPUDPChannel(new IPEndPoint(IPAddress.Loopback, 0)));
        }

        public SIPTransport Transport { get; }

        public SIPEndPoint Local => Transport.GetSIPChannels()[0].ListeningSIPEndPoint;

        public SIPEndPoint Partner => new SIPEndPoint(SIPProtocolsEnum.udp, (IPEndPoint)m_partner.Client.LocalEndPoint);

        /// <summary>A SUBSCRIBE from the partner; a_change edits the header lines before parsing.</summary>
        public SIPRequest Subscribe(string a_from, string a_to, Func<string, string> a_change = null, string a_method = "SUBSCRIBE")
        {
            int port = Partner.Port;
            string text =
                $"{a_method} sip:{a_to} SIP/2.0\r\n" +
                $"Via: SIP/2.0/UDP 127.0.0.1:{port};branch=z9hG4bK{Guid.NewGuid():N}\r\n" +
                $"From: <sip:{a_from}>;tag={Guid.NewGuid():N}\r\n" +
                $"To: <sip:{a_to}>\r\n" +
                $"Call-ID: {Guid.NewGuid():N}\r\n" +
                $"CSeq: 1 {a_method}\r\n" +
                $"Contact: <sip:{a_from.Split('@')[0]}@127.0.0.1:{port}>\r\n" +
                "Event: presence\r\n" +
                "Expires: 3600\r\n" +
                "Accept: application/pidf+xml\r\n" +
                "Content-Length: 0\r\n\r\n";
            if (a_change != null) { text = a_change(text); }
            return SIPRequest.ParseSIPRequest(text);
        }

        private string m_lastBranch;

        /// <summary>The next response the partner receives (null after 5 s); requests (retransmissions over UDP) are skipped.</summary>
        public SIPResponse Receive()
        {
            for (string text = ReceiveText(); text != null; text = ReceiveText())
            {
                if (text.StartsWith("SIP/2.0", StringComparison.Ordinal)) { return SIPResponse.ParseSIPResponse(text); }
            }
            return null;
        }

        /// <summary>The next new request the partner receives (null after 5 s); responses and retransmissions are skipped.</summary>
        public SIPRequest ReceiveRequest()
        {
            for (string text = ReceiveText(); text != null; text = ReceiveText())
            {
                if (text.StartsWith("SIP/2.0", StringComparison.Ordinal)) { continue; }
                var request = SIPRequest.ParseSIPRequest(text);
                if (request.Header.Vias.TopViaHeader?.Branch == m_lastBranch) { continue; }
                m_lastBranch = request.Header.Vias.TopViaHeader?.Branch;
                return request;
            }
            return null;
        }

        private string ReceiveText()
        {
            Task<UdpReceiveResult> receive = m_partner.ReceiveAsync();
            if (!receive.Wait(TimeSpan.FromSeconds(5))) { return null; }
            return Encoding.UTF8.GetString(receive.Result.Buffer);
        }

        /// <summary>Sends a message from the partner to the module's transport.</summary>
        public void Send(SIPMessage a_message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(a_message.ToString());
            m_partner.Send(bytes, bytes.Length, Local.GetIPEndPoint());
        }

        public void Dispose()
        {
            Transport.Shutdown();
            m_partner.Close();
        }
    }
}
