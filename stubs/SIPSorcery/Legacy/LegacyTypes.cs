// Stand-in for SIPSorcery (older API used by the federation module): enums, delegates, MIME type and
// DNS lookup result types, written from the module's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace SIPSorcery.SIP
{
    public enum SIPConnectionsEnum { Listener, Caller }

    public enum SIPValidationFieldsEnum { Unknown, Request, Response, URI, Headers, ContactHeader, ToHeader, FromHeader, ViaHeader, NoSIPString }

    public enum SIPEventPresenceStateEnum { none, open, closed }

    public enum SIPEventPackage { None, Presence, Dialog, MessageSummary, Refer }

    public enum SIPServicesEnum { none, sipudp, siptcp, sipstcp, sipsctp }

    public delegate void SIPTransactionTimedOutDelegate(SIPTransaction a_transaction);

    public delegate void SIPTransactionResponseReceivedDelegate(SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, SIPTransaction a_transaction, SIPResponse a_sipResponse);

    public delegate void SIPTransactionRequestReceivedDelegate(SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, SIPTransaction a_transaction, SIPRequest a_sipRequest);

    public delegate void SIPTransportSIPBadMessageDelegate(SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, string a_message, SIPValidationFieldsEnum a_errorField, string a_rawMessage);

    public delegate void SIPTransportSIPRequestOutDelegate(SIPTransport a_transport, SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, ref SIPRequest a_sipRequest);

    public delegate void SIPTransportSIPResponseOutDelegate(SIPTransport a_transport, SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, ref SIPResponse a_sipResponse);

    public delegate void SIPTransportSIPRequestInDelegate(SIPTransport a_transport, SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, ref SIPRequest a_sipRequest);

    public delegate void SIPTransportSIPResponseInDelegate(SIPTransport a_transport, SIPEndPoint a_localSIPEndPoint, SIPEndPoint a_remoteEndPoint, ref SIPResponse a_sipResponse);

    /// <summary>Resolves a SIP URI to end points (the transport's DNS hook).</summary>
    public delegate SIPDNSLookupResult ResolveSIPEndPointDelegate(SIPURI a_uri, bool a_async);

    /// <summary>MIME types of SIP bodies.</summary>
    public class SIPMIMETypes
    {
        public const string DIALOG_INFO_CONTENT_TYPE = "application/dialog-info+xml";
        public const string MWI_CONTENT_TYPE = "application/simple-message-summary";
        public const string REFER_CONTENT_TYPE = "message/sipfrag";
        public const string MESSAGE_CONTENT_TYPE = "text/plain";
    }

    /// <summary>One connection of a connection-oriented channel.</summary>
    public class SIPConnection
    {
        public SIPConnection(IPEndPoint a_remoteEndPoint, SIPConnectionsEnum a_connectionType)
        {
            RemoteEndPoint = a_remoteEndPoint;
            ConnectionType = a_connectionType;
        }

        public IPEndPoint RemoteEndPoint { get; }
        public SIPConnectionsEnum ConnectionType { get; }
    }

    public class SIPDNSLookupEndPoint
    {
        public SIPDNSLookupEndPoint(SIPEndPoint a_endPoint) { LookupEndPoint = a_endPoint; }

        public SIPEndPoint LookupEndPoint { get; }

        public override string ToString() => LookupEndPoint?.ToString();
    }

    /// <summary>One SRV record of a SIP service.</summary>
    public class SIPDNSServiceResult
    {
        public SIPDNSServiceResult(SIPServicesEnum a_service, int a_priority, int a_weight, int a_ttl, string a_data, int a_port, DateTime a_resolvedAt)
        {
            SIPService = a_service;
            Priority = a_priority;
            Weight = a_weight;
            TTL = a_ttl;
            Data = a_data;
            Port = a_port;
            ResolvedAt = a_resolvedAt;
        }

        public SIPServicesEnum SIPService { get; }
        public int Priority { get; }
        public int Weight { get; }
        public int TTL { get; }
        public string Data { get; }
        public int Port { get; }
        public DateTime ResolvedAt { get; }
        public bool Used { get; set; }
    }

    /// <summary>The result of resolving a SIP URI: end points, SRV records, or an error, or "still pending".</summary>
    public class SIPDNSLookupResult
    {
        public SIPDNSLookupResult(SIPURI a_uri) { URI = a_uri; }

        public SIPDNSLookupResult(SIPURI a_uri, string a_lookupError)
        {
            URI = a_uri;
            LookupError = a_lookupError;
        }

        public SIPURI URI { get; }
        public string LookupError { get; set; }
        public bool Pending { get; set; }
        public DateTime? SRVTimedoutAt { get; set; }
        public List<SIPDNSLookupEndPoint> EndPointResults { get; private set; }
        public List<SIPDNSServiceResult> SIPSRVResults { get; private set; }

        public void AddLookupResult(SIPDNSLookupEndPoint a_endPoint)
        {
            (EndPointResults ?? (EndPointResults = new List<SIPDNSLookupEndPoint>())).Add(a_endPoint);
        }

        public void AddSRVResult(SIPDNSServiceResult a_result)
        {
            (SIPSRVResults ?? (SIPSRVResults = new List<SIPDNSServiceResult>())).Add(a_result);
        }

        /// <summary>The SRV record of lowest priority (highest weight among equals) not used yet; it is marked used.</summary>
        public SIPDNSServiceResult GetNextUnusedSRV()
        {
            var next = SIPSRVResults?.Where(r => !r.Used).OrderBy(r => r.Priority).ThenByDescending(r => r.Weight).FirstOrDefault();
            if (next != null) { next.Used = true; }
            return next;
        }

        public SIPEndPoint GetSIPEndPoint() => EndPointResults?.FirstOrDefault()?.LookupEndPoint;
    }
}

namespace SIPSorcery.Sys
{
    using System.Net.Sockets;

    public static class IPSocket
    {
        /// <summary>True for a private (RFC 1918), loopback or link-local address given as text.</summary>
        public static bool IsPrivateAddress(string a_host)
        {
            if (!IPAddress.TryParse(a_host, out IPAddress address)) { return false; }
            if (IPAddress.IsLoopback(address)) { return true; }
            if (address.AddressFamily == AddressFamily.InterNetworkV6) { return address.IsIPv6SiteLocal || address.IsIPv6LinkLocal; }
            byte[] b = address.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }
    }
}
