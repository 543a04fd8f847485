/*
 * Checks that DnsManager turns a partner's SIP URI into exactly one TLS endpoint, whether the
 * address comes from an active static route, a literal address in the URI or the hosts file.
 */
using System.Collections.Generic;
using CALBEREL.Atlas.Federation;
using CALBEREL.Atlas.Visualization.Config;
using SIPSorcery.SIP;
using Xunit;

namespace Tests.Federation
{
    [Collection("Federation")]
    public class DnsManagerTests
    {
        [Theory]
        [InlineData("sips:bob@partner.example", "127.0.0.1:5071")]   // active static route to an address
        [InlineData("sip:bob@127.0.0.2", "127.0.0.2:5061")]          // an address needs no lookup; TLS port by default
        [InlineData("sip:bob@localhost:5062", "127.0.0.1:5062")]     // a host with a port: the hosts file (/etc/hosts here)
        public void PartnerAddressResolvesToATlsEndPoint(string a_uri, string a_endPoint)
        {
            var routes = new List<CFGEndPoint>
            {
                new CFGEndPoint { RemoteHostName = "Partner.Example ", RemoteHostAddress = "127.0.0.1", RemoteHostPort = 5071, IsActive = true },
                new CFGEndPoint { RemoteHostName = "inactive.example", RemoteHostAddress = "127.0.0.9", RemoteHostPort = 5061, IsActive = false }
            };
            var dns = new DnsManager(routes);

            SIPDNSLookupResult result = dns.ResolveSipService(SIPURI.ParseSIPURI(a_uri), false);

            Assert.Null(result.LookupError);
            SIPEndPoint endPoint = Assert.Single(result.EndPointResults).LookupEndPoint;
            // Even a plain sip: URI must come back as TLS, as the second case shows with the
            // default port 5061.
            Assert.Equal(SIPProtocolsEnum.tls, endPoint.Protocol);
            Assert.Equal(a_endPoint, endPoint.GetIPEndPoint().ToString());
        }
    }
}
