// Stand-in for SIPSorcery's DNS helpers (SIPSorcery.Net.DNSManager, SIPDNSManager) and the Heijden.DNS result
// types the federation module reads. The lookups are handed on to the DnsClient package.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DnsClient;
using DnsClient.Protocol;
using Heijden.DNS;
using SIPSorcery.SIP;

namespace Heijden.DNS
{
    /// <summary>
    /// Only the A and SRV query types, with their standard DNS type codes 1 and 33, are defined in
    /// this stub; the Heijden.DNS query type enum also lists the other record types.
    /// </summary>
    public enum DNSQType { A = 1, SRV = 33 }

    public class RR
    {
        public int TTL { get; set; }
    }

    public class RecordSRV
    {
        public string Target { get; set; }
        public int Port { get; set; }
        public int Priority { get; set; }
        public int Weight { get; set; }
        public RR RR { get; set; } = new RR();
    }

    public class RecordA
    {
        public IPAddress Address { get; set; }
        public RR RR { get; set; } = new RR();
    }

    /// <summary>A DNS answer: the records, an error text, or a time-out.</summary>
    public class DNSResponse
    {
        public string Error { get; set; }
        public bool Timedout { get; set; }
        public RecordSRV[] RecordSRV { get; set; } = new RecordSRV[0];
        public RecordA[] RecordsA { get; set; } = new RecordA[0];
    }
}

namespace SIPSorcery.Net
{
    /// <summary>DNS lookups with a cache of answers; a lookup in the background answers null until its result is in.</summary>
    public static class DNSManager
    {
        private static readonly ConcurrentDictionary<string, DNSResponse> s_cache = new ConcurrentDictionary<string, DNSResponse>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, Task> s_pending = new ConcurrentDictionary<string, Task>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Name servers to ask instead of the system's (tests and stand-ins point this at 127.0.0.1).</summary>
        public static IPEndPoint[] NameServers { get; set; }

        public static DNSResponse Lookup(string a_name, DNSQType a_type, int a_timeoutSeconds, System.Collections.Generic.List<IPEndPoint> a_dnsServers, bool a_useCache, bool a_async)
        {
            string key = a_type + ":" + a_name;
            if (a_useCache && s_cache.TryGetValue(key, out DNSResponse cached)) { return cached; }
            Task lookup = s_pending.GetOrAdd(key, a_key => Task.Run(() =>
            {
                try { s_cache[key] = Query(a_name, a_type, a_timeoutSeconds, a_dnsServers); }
                finally { s_pending.TryRemove(key, out _); }
            }));
            if (a_async) { return null; }
            lookup.Wait();
            return s_cache.TryGetValue(key, out DNSResponse response) ? response : null;
        }

        private static DNSResponse Query(string a_name, DNSQType a_type, int a_timeoutSeconds, System.Collections.Generic.List<IPEndPoint> a_dnsServers)
        {
            var servers = a_dnsServers?.Count > 0 ? a_dnsServers.ToArray() : NameServers;
            var options = servers?.Length > 0 ? new LookupClientOptions(servers) : new LookupClientOptions();
            options.Timeout = TimeSpan.FromSeconds(Math.Max(1, a_timeoutSeconds));
            options.UseCache = false;
            try
            {
                var client = new LookupClient(options);
                IDnsQueryResponse answer = client.Query(a_name, a_type == DNSQType.SRV ? QueryType.SRV : QueryType.A);
                if (answer.HasError) { return new DNSResponse { Error = answer.ErrorMessage }; }
                return new DNSResponse
                {
                    RecordSRV = answer.Answers.SrvRecords().Select(r => new RecordSRV
                    {
                        Target = r.Target.Value.TrimEnd('.'), Port = r.Port, Priority = r.Priority, Weight = r.Weight, RR = new RR { TTL = r.TimeToLive }
                    }).ToArray(),
                    RecordsA = answer.Answers.ARecords().Select(r => new RecordA { Address = r.Address, RR = new RR { TTL = r.TimeToLive } }).ToArray()
                };
            }
            catch (DnsResponseException x) when (x.Code == DnsResponseCode.ConnectionTimeout)
            {
                return new DNSResponse { Timedout = true };
            }
            catch (Exception x)
            {
                return new DNSResponse { Error = x.Message };
            }
        }
    }
}

namespace SIPSorcery.SIP
{
    public static class SIPDNSManager
    {
        /// <summary>Resolves a_host by A records to end points of a_uri's protocol (tls for sips) on a_port.</summary>
        public static SIPDNSLookupResult DNSARecordLookup(string a_host, int a_port, bool a_async, SIPURI a_uri)
        {
            var result = new SIPDNSLookupResult(a_uri);
            var protocol = a_uri.Scheme == SIPSchemesEnum.sips ? SIPProtocolsEnum.tls : a_uri.Protocol;
            if (IPAddress.TryParse(a_host, out IPAddress literal))
            {
                result.AddLookupResult(new SIPDNSLookupEndPoint(new SIPEndPoint(protocol, new IPEndPoint(literal, a_port))));
                return result;
            }
            DNSResponse answer = SIPSorcery.Net.DNSManager.Lookup(a_host, DNSQType.A, 5, null, true, a_async);
            if (answer == null) { result.Pending = true; }
            else if (answer.Timedout) { result.LookupError = "DNS A lookup of " + a_host + " timed out"; }
            else if (answer.Error != null) { result.LookupError = answer.Error; }
            else
            {
                foreach (RecordA record in answer.RecordsA)
                {
                    result.AddLookupResult(new SIPDNSLookupEndPoint(new SIPEndPoint(protocol, new IPEndPoint(record.Address, a_port), a_host)));
                }
            }
            return result;
        }
    }
}
