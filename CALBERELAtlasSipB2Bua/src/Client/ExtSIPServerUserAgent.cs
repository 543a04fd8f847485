/*
 * Extends the SIPSorcery server user agent. All transport, proxy, account, authentication and
 * INVITE-transaction arguments go straight to the base constructor. On top of that it adds a Guid
 * fixed at construction and two settable callback slots: a SIPUASDelegate for cancellation and an
 * Action<B2BuaEventArgs>.
 */
using System;

using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

using CALBEREL.Atlas.SipB2Bua.Events;


namespace CALBEREL.Atlas.SipB2Bua.Client {

    class ExtSIPServerUserAgent : SIPServerUserAgent {

        public Guid ID { get; private set; }

        public SIPUASDelegate CanceledDelegate { get; set; }

        public Action<B2BuaEventArgs> B2BuaAction { get; set; }


        public ExtSIPServerUserAgent(
            Guid sipCallId,
            SIPTransport a_sipTransport,
            SIPEndPoint a_outboundProxy,
            string a_sipUsername,
            string a_sipDomain,
            SIPCallDirection a_callDirection,
            GetSIPAccountDelegate a_getSIPAccount,
            SIPAuthenticateRequestDelegate a_sipAuthenticateRequest,
            UASInviteTransaction a_uasTransaction)
            : base(a_sipTransport, a_outboundProxy, a_sipUsername, a_sipDomain, a_callDirection,a_getSIPAccount,a_sipAuthenticateRequest,a_uasTransaction) {

            ID = sipCallId;
            // Starts with no cancel handler until a caller assigns one.
            CanceledDelegate = null;
        }
    }
}
