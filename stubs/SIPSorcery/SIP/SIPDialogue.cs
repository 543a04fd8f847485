// Stand-in for the SIPSorcery library (not served here): a SIP dialogue (RFC 3261 section 12) built
// from an answered INVITE transaction, and the requests sent inside it.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SIPSorcery.SIP
{
    public partial class SIPDialogue
    {
        public string CallId { get; set; }
        public string LocalTag { get; set; }
        public string RemoteTag { get; set; }
        public SIPUserField LocalUserField { get; set; }
        public SIPUserField RemoteUserField { get; set; }
        public SIPURI RemoteTarget { get; set; }
        public SIPRouteSet RouteSet { get; set; } = new SIPRouteSet();
        /// <summary>Local CSeq: the last one used by this side.</summary>
        public int CSeq { get; set; }
        public int RemoteCSeq { get; set; }
        public string ProxySendFrom { get; set; }
        public SIPCallDirection Direction { get; set; }
        public string SDP { get; set; }
        public string RemoteSDP { get; set; }
        /// <summary>Where the dialogue's peer sent from (used when its Contact is not reachable).</summary>
        public SIPEndPoint RemoteSIPEndPoint { get; set; }

        /// <summary>Dialogue of an outgoing call, from its INVITE and the 2xx answer.</summary>
        public SIPDialogue(UACInviteTransaction a_transaction)
        {
            var invite = a_transaction.TransactionRequest;
            var answer = a_transaction.TransactionFinalResponse;
            Direction = SIPCallDirection.Out;
            CallId = invite.Header.CallId;
            LocalUserField = invite.Header.From.FromUserField.CopyOf();
            LocalTag = invite.Header.From.FromTag;
            RemoteUserField = answer.Header.To.ToUserField.CopyOf();
            RemoteTag = answer.Header.To.ToTag;
            RemoteTarget = answer.Header.Contact.Count > 0 ? answer.Header.Contact[0].ContactURI.CopyOf() : invite.URI.CopyOf();
            // No Record-Route: no route set (null), requests go straight to the remote target.
            RouteSet = answer.Header.RecordRoutes?.Length > 0 ? answer.Header.RecordRoutes.Reversed() : null;
            CSeq = invite.Header.CSeq;
            ProxySendFrom = invite.Header.ProxySendFrom;
            SDP = invite.Body;
            RemoteSDP = answer.Body;
            RemoteSIPEndPoint = answer.RemoteSIPEndPoint;
            KeepProtocol(a_transaction.RemoteEndPoint);
        }

        /// <summary>Dialogue of an incoming call, from its INVITE and the 2xx sent back.</summary>
        public SIPDialogue(UASInviteTransaction a_transaction)
        {
            var invite = a_transaction.TransactionRequest;
            var answer = a_transaction.TransactionFinalResponse ?? a_transaction.LastResponse;
            Direction = SIPCallDirection.In;
            CallId = invite.Header.CallId;
            LocalUserField = answer.Header.To.ToUserField.CopyOf();
            LocalTag = a_transaction.LocalTag;
            RemoteUserField = invite.Header.From.FromUserField.CopyOf();
            RemoteTag = invite.Header.From.FromTag;
            RemoteTarget = invite.Header.Contact.Count > 0 ? invite.Header.Contact[0].ContactURI.CopyOf() : invite.URI.CopyOf();
            RouteSet = invite.Header.RecordRoutes?.Length > 0 ? invite.Header.RecordRoutes : null;
            CSeq = CallProperties.CreateNewCSeq();
            RemoteCSeq = invite.Header.CSeq;
            SDP = answer.Body;
            RemoteSDP = invite.Body;
            RemoteSIPEndPoint = invite.RemoteSIPEndPoint;
            KeepProtocol(invite.RemoteSIPEndPoint);
        }

        /// <summary>A target without transport parameter is reached over the protocol the call came on.</summary>
        private void KeepProtocol(SIPEndPoint a_endPoint)
        {
            if (a_endPoint != null && !RemoteTarget.Parameters.Has("transport") && a_endPoint.Protocol != SIPProtocolsEnum.udp)
            {
                RemoteTarget.Protocol = a_endPoint.Protocol;
            }
        }

        /// <summary>A new request in this dialogue with the next local CSeq and a fresh branch.</summary>
        public SIPRequest GetInDialogRequest(SIPMethodsEnum a_method)
        {
            var request = new SIPRequest(a_method, RemoteTarget.CopyOf());
            var from = new SIPFromHeader(LocalUserField.Name, LocalUserField.URI, LocalTag);
            var to = new SIPToHeader(RemoteUserField.Name, RemoteUserField.URI, RemoteTag);
            CSeq++;
            request.Header = new SIPHeader(from, to, CSeq, CallId) { CSeqMethod = a_method };
            request.Header.Routes = RouteSet;
            request.Header.ProxySendFrom = ProxySendFrom;
            return request;
        }

        /// <summary>Ends the dialogue with a BYE (in its own transaction).</summary>
        public SIPNonInviteTransaction Hangup(SIPTransport a_transport, SIPEndPoint a_outboundProxy)
        {
            var bye = GetInDialogRequest(SIPMethodsEnum.BYE);
            var tx = new SIPNonInviteTransaction(a_transport, bye, a_outboundProxy);
            a_transport.SendTransaction(tx);
            return tx;
        }

        public override string ToString() => $"{CallId} local:{LocalTag} remote:{RemoteTag}";
    }
}
