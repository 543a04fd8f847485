/*
 * Holds one connection's state: an ID and session type fixed at construction, plus client SDP,
 * server SDP and transaction number, which the Try methods replace later and report whether the
 * change was kept.
 */
using System;

namespace CALBEREL.Atlas.Telephony.PBX.Internal
{
    internal class FsInternalConnection
    {
        internal Guid ID { get; private set; }
        internal SessionType SessionType { get; private set; }
        internal string ServerSDP { get; private set; }
        internal string ClientSDP { get; private set; }
        internal long TransactionID { get; private set; }

        internal FsInternalConnection(
            Guid a_connectionId,
            SessionType a_sessionType)
        {
            this.ID = a_connectionId;
            this.SessionType = a_sessionType;
        }

        internal bool TryUpdateSdp(
            string a_sdp,
            bool a_isClientSdp = true)
        {
            // Blank or whitespace SDP is refused and leaves both stored SDP values as they were.
            if (string.IsNullOrWhiteSpace(a_sdp)) { return false; }
            if (a_isClientSdp) { this.ClientSDP = a_sdp; }
            else { this.ServerSDP = a_sdp; }
            return true;
        }

        internal bool TryUpdateTrasactionID(long a_transactionID)
        {
            // Any number is accepted here; the session's TryUpdateTransactionID rejects zero and
            // negative values before calling.
            this.TransactionID = a_transactionID;
            return true;
        }
    }
}
