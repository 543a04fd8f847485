/*
 * Extends the SIPSorcery client user agent with a caller-supplied Guid, fixed at construction, and
 * a settable Action<B2BuaEventArgs> slot that callers can attach.
 */
using System;

using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

using CALBEREL.Atlas.SipB2Bua.Events;


namespace CALBEREL.Atlas.SipB2Bua.Client {

    class ExtSIPClientUserAgent : SIPClientUserAgent {

        public Guid ID { get; private set; }

		public Action<B2BuaEventArgs> B2BuaAction { get; set; }

        public ExtSIPClientUserAgent(SIPTransport a_sipTransport, Guid a_id) : base(a_sipTransport) {

            ID = a_id;
        }
    }
}
