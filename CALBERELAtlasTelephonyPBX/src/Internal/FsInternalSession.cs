/*
 * Tracks a session's connections in a concurrent dictionary keyed by connection ID, so they can be
 * added, found, updated and removed from several threads. LastConnectionChange gets the current
 * UTC time only when an add or remove succeeds. Each method returns false instead of throwing on
 * an empty ID or a missing entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using CALBEREL.Atlas.SipB2Bua.Client;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;

namespace CALBEREL.Atlas.Telephony.PBX.Internal
{
    internal class FsInternalSession : FsInternalSessionBase
    {
        internal IReadOnlyCollection<FsInternalConnection> Connections
        {
            // ConcurrentDictionary.Values is a point-in-time copy, so a collection taken earlier
            // does not show later adds or removes.
            get { return (IReadOnlyCollection<FsInternalConnection>)m_connections.Values; }
        }

        internal string XMPP { get; private set; }

        internal SipClient Client { get; private set; }
        public DateTime LastConnectionChange { get; private set; }

        internal readonly ConcurrentDictionary<Guid, FsInternalConnection>
            m_connections = new ConcurrentDictionary<Guid, FsInternalConnection>();

        internal FsInternalSession(
            string a_xmpp,
            SipClient a_client,
            XccLog a_log)
            : base(a_log)
        {
            XMPP = a_xmpp;
            Client = a_client;
        }

        internal bool TryAddConnection(FsInternalConnection a_connection)
        {
            // Refusing an empty ID or Unknown type means every stored connection has a real key
            // and a known type.
            if (a_connection.ID.Equals(Guid.Empty) ||
                a_connection.SessionType == SessionType.Unknown)
            {
                return false;
            }

            // A duplicate ID fails here, keeps the connection already stored and leaves the
            // timestamp unchanged.
            if (!m_connections.TryAdd(a_connection.ID, a_connection)) { return false; }

            this.LastConnectionChange = DateTime.UtcNow;
            return true;
        }

        internal bool TryUpdateTransactionID(
            Guid a_id,
            long a_transactionId)
        {
            // Zero or negative numbers are refused before any lookup; for example, 0 returns
            // false.
            if (a_id.Equals(Guid.Empty) ||
                a_transactionId <= 0)
            {
                return false;
            }

            FsInternalConnection connection;
            if (!m_connections.TryGetValue(a_id, out connection))
            {
                return false;
            }

            return connection.TryUpdateTrasactionID(a_transactionId);
        }

        internal bool TryRemoveConnection(
            Guid a_connectionId,
            out FsInternalConnection a_connection)
        {
            // The out value stays null whenever false is returned, including for an unknown ID.
            a_connection = null;
            if (a_connectionId.Equals(Guid.Empty)) { return false; }

            if (!m_connections.TryRemove(a_connectionId, out a_connection)) { return false; }

            this.LastConnectionChange = DateTime.UtcNow;
            return true;
        }

        internal bool TryGetConnection(Guid a_id, out FsInternalConnection a_connection)
        {
            a_connection = null;
            if (a_id.Equals(Guid.Empty)) { return false; }

            return m_connections.TryGetValue(a_id, out a_connection);
        }
    }
}
