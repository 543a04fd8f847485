/*
 * Tracks softphone calls as sessions keyed by XMPP address, each holding one or more connections
 * keyed by a connection Guid, and exposes asynchronous create, media-update and delete operations
 * for them. Two concurrent dictionaries index the same session objects, one by XMPP address and
 * one by connection ID, and every read or change of them happens under the shared m_syncRoot lock.
 * Public calls validate input, resolve or register the session under that lock, then await the
 * session's SIP client outside the lock with OnB2BuaEvent as the callback. OnB2BuaEvent turns call
 * events into session events, removing ended connections on the way. Those events and
 * service-state changes are posted to a thread-pool queue and raised from EventQueueCallback, so
 * subscribers run on pool threads rather than the caller's or the SIP callback's thread.
 */
namespace CALBEREL.Atlas.Telephony.PBX.Internal
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    using CALBEREL.Atlas.Native;
    using CALBEREL.Atlas.SipB2Bua.Client;
    using CALBEREL.Atlas.SipB2Bua.Events;
    using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;

    using B2BuaEnum = CALBEREL.Atlas.SipB2Bua.EnumEventArgsType;
    /// <summary>
    /// Class FsInternalSessionManager.
    /// Implements the <see cref="CALBEREL.Atlas.Telephony.PBX.FsInternalSessionBase" />
    /// </summary>
    /// <seealso cref="CALBEREL.Atlas.Telephony.PBX.FsInternalSessionBase" />
    public class FsInternalSessionManager : FsInternalSessionBase
    {
        #region Private Fields

        /// <summary>
        /// The m_internal gw
        /// </summary>
        private FsInternalPbx m_internalGw = null;

        /// <summary>
        /// The m_session cleanup timer
        /// </summary>
        private System.Windows.Forms.Timer m_sessionCleanupTimer = null;

        /// <summary>
        /// The m_sessions connection identifier
        /// </summary>
        private readonly ConcurrentDictionary<Guid, FsInternalSession> m_sessionsConnectionID = new ConcurrentDictionary<Guid, FsInternalSession>();

        /// <summary>
        /// The m_sessions XMPP
        /// </summary>
        private readonly ConcurrentDictionary<string, FsInternalSession> m_sessionsXmpp = new ConcurrentDictionary<string, FsInternalSession>();

        /// <summary>
        /// The m_state
        /// </summary>
        private ServiceState m_state;

        #endregion Private Fields

        #region Public Events

        /// <summary>
        /// Occurs when [on service state changed].
        /// </summary>
        public event EventHandler<ServiceEventArgs> OnServiceStateChanged = null;

        /// <summary>
        /// Occurs when [on session state changed].
        /// </summary>
        public event EventHandler<SessionEventArgs> OnSessionStateChanged = null;

        #endregion Public Events

        #region Public Properties

        /// <summary>
        /// Gets the state.
        /// </summary>
        /// <value>The state.</value>
        public ServiceState State
        {
            // Once m_closed is set, the getter reports OutOfService regardless of the stored
            // value, so Verify rejects every later call.
            get
            {
                if (m_closed) return ServiceState.OutOfService;
                return m_state;
            }

            internal set
            {
                // Unknown is stored as OutOfService, and repeated values are ignored: setting
                // Unknown while OutOfService is stored fires nothing. A closed manager ignores
                // every assignment.
                var state = value;
                lock (m_syncRoot)
                {
                    if (m_closed) return;
                    if (value == ServiceState.Unknown) state = ServiceState.OutOfService;
                    if (m_state == state) return;
                    m_state = state;
                }
                // The event is posted after the lock is released. InService posts
                // InServiceEventArgs and OutOfService posts OutOfServiceEventArgs with a null
                // message; any other state posts nothing.
                FireServiceState(state);
            }
        }

        #endregion Public Properties

        #region Internal Constructors

        /// <summary>
        /// Creates an instance of FsInternalSessionManager.
        /// </summary>
        /// <param name="a_internalGw">The a_internal gw.</param>
        /// <param name="a_trace">The a_trace.</param>
        internal FsInternalSessionManager(FsInternalPbx a_internalGw, TelTrace a_trace)
            : base(new XccLog(a_trace, $"{nameof(FsInternalSessionManager)}"))
        {
            m_internalGw = a_internalGw;
            // The pool is started before the queue is built on it; every session and service event
            // in this class is posted to m_eventQueue and handled by these threads.
            m_eventThreads = new TelThreadPool(1, 20, "pbx", a_trace);
            m_eventThreads.Start();
            m_eventQueue = new TelThreadPoolQueue(m_eventThreads);
        }

        #endregion Internal Constructors

        #region Public Methods

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        internal void Init()
        {
        }

        /// <summary>
        /// Creates the asynchronous.
        /// </summary>
        /// <param name="a_xmpp">The a_xmpp.</param>
        /// <param name="a_callerName">Name of the a_caller.</param>
        /// <param name="a_connectionID">The a_connection identifier.</param>
        /// <param name="a_applicationID">The a_application identifier.</param>
        /// <param name="a_anyDeviceLine">The a_any device line.</param>
        /// <param name="a_type">The a_type.</param>
        /// <param name="a_target">The a_target.</param>
        /// <param name="a_sdp">The a_SDP.</param>
        /// <returns>Task.</returns>
        public async Task CreateAsync(
            string a_xmpp,
            string a_callerName,
            Guid a_connectionID,
            Guid a_applicationID,
            FsFmcLine a_anyDeviceLine,
            SessionType a_type,
            string a_target,
            string a_sdp)
        {
            // Verify throws InvalidOperationException when closed or when State is anything but
            // InService, before any argument is checked.
            Verify();
            if (string.IsNullOrWhiteSpace(a_xmpp)) throw new ArgumentNullException(nameof(a_xmpp));
            if (string.IsNullOrWhiteSpace(a_callerName)) throw new ArgumentNullException(nameof(a_callerName));
            if (string.IsNullOrWhiteSpace(a_target)) throw new ArgumentNullException(nameof(a_target));
            if (string.IsNullOrWhiteSpace(a_sdp)) throw new ArgumentNullException(nameof(a_sdp));
            // An empty connection ID or an Unknown type throws ArgumentException whose message is
            // the parameter name. These checks run outside the try below, so they are not logged
            // by its catch.
            if (a_connectionID.Equals(Guid.Empty)) throw new ArgumentException(nameof(a_connectionID));
            if (a_type == SessionType.Unknown) throw new ArgumentException(nameof(a_type));
            try
            {
                Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Default, () => $"Create session CallerName:{a_callerName} XMPP:{a_xmpp} ConnectionID:{a_connectionID} Type:{a_type}");
                // The XOR warns only when exactly one of the two is supplied: an application ID
                // with a null line, or an empty ID with a line. Supplying both or neither passes
                // silently.
                if (a_applicationID.Equals(Guid.Empty) ^ (a_anyDeviceLine == null))
                {
                    Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Warning, () => "Possible invalid values?!");
                }
                if (a_type != SessionType.Screenharing && !a_applicationID.Equals(Guid.Empty) && a_anyDeviceLine != null)
                {
                    // The getter is evaluated and its result discarded; this runs only for
                    // non-screensharing sessions that have both an application ID and a line.
                    _ = a_anyDeviceLine.SoftphoneSelectedAck;
                }

                //bei Desktop share ist das target immer eine andere als bei einer normalen Session
                if (a_type == SessionType.Screenharing)
                {
                    // For example, a target "1234" is dialled as "1234-screen".
                    a_target = a_target + "-screen";
                }

                FsInternalSession session = null;
                // Lookup, creation and indexing happen under one lock, so two concurrent creates
                // for the same XMPP address cannot both build a SIP client.
                lock (m_syncRoot)
                {
                    if (!TryGetSesssion(a_xmpp, out session))
                    {
                        // Element 0 is the text before the first '@', so "user@host" gives "user";
                        // an address without '@' is used whole.
                        string[] xmppSplit = a_xmpp.Split('@');
                        SipClient client;
                        // When the gateway cannot supply a client, ApplicationException is thrown,
                        // logged by the catch below and rethrown to the caller.
                        if (m_internalGw.GenerateSoftphoneClient(xmppSplit[0], "dummi", a_xmpp, a_callerName, 60, out client) == false)
                        {
                            throw new ApplicationException("Could not get SIP Client!");
                        }
                        session = new FsInternalSession(a_xmpp, client, Log);
                        // The first connection is added before the session is indexed, so
                        // TryAddOrUpdateSession maps this connection ID as well as the XMPP
                        // address.
                        session.TryAddConnection(new FsInternalConnection(a_connectionID, a_type));
                        TryAddOrUpdateSession(session);
                    }
                    else
                    {
                        // For an existing session, a refused connection aborts the call with
                        // ApplicationException. On success, re-running TryAddOrUpdateSession
                        // leaves the XMPP entry as it is and maps the new connection ID.
                        if (!session.TryAddConnection(new FsInternalConnection(a_connectionID, a_type)))
                        {
                            throw new ApplicationException($"Could not create or update session - {a_xmpp} {a_connectionID}");
                        }
                        else
                        {
                            TryAddOrUpdateSession(session);
                        }
                    }
                }
                // The session is indexed before the call is placed, so B2BUA events arriving while
                // MakeCall runs can already be resolved by connection ID in TryGetConnectionEvent.
                await session.Client.MakeCall(
                    OnB2BuaEvent,
                    a_target,
                    a_sdp,
                    a_connectionID,
                    null,
                    a_callerName).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failures inside the try are logged and then rethrown unchanged.
                Log.Write(Log.FileInfo(), ex);
                throw;
            }
        }

        /// <summary>
        /// Medias the update asynchronous.
        /// </summary>
        /// <param name="a_connectionID">The a_connection identifier.</param>
        /// <param name="a_sdp">The a_SDP.</param>
        /// <param name="a_transactionID">The a_transaction identifier.</param>
        /// <returns>Task.</returns>
        public async Task MediaUpdateAsync(Guid a_connectionID, string a_sdp, long a_transactionID)
        {
            Verify();
            if (string.IsNullOrWhiteSpace(a_sdp)) throw new ArgumentNullException(nameof(a_sdp));
            if (a_connectionID.Equals(Guid.Empty)) throw new ArgumentException(nameof(a_connectionID));
            // The transaction ID must be positive; zero or negative throws ArgumentException.
            if (a_transactionID <= 0) throw new ArgumentException(nameof(a_transactionID));
            try
            {
                Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Default, () => $"Update session ConnectionID:{a_connectionID}");
                FsInternalSession session = null;
                lock (m_syncRoot)
                {
                    // The connection must be known both to the connection index and to its
                    // session; otherwise ApplicationException is thrown.
                    if (!TryGetSesssion(a_connectionID, out session, out var connection))
                    {
                        throw new ApplicationException($"No session found - {a_connectionID}");
                    }
                    // The stored transaction ID is what TryGetConnectionEvent later reports in
                    // UpdateEventArgs when UpdateResponseReceived arrives.
                    connection.TryUpdateTrasactionID(a_transactionID);
                    Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Default, () => $"Session found XMPP:{session.XMPP} ConnectionID:{a_connectionID}");
                }
                // The SIP update is awaited outside the lock, with results arriving through
                // OnB2BuaEvent.
                await session.Client.UpdateMedia(
                    OnB2BuaEvent,
                    a_connectionID,
                    a_sdp).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Write(Log.FileInfo(), ex);
                throw;
            }
        }

        /// <summary>
        /// Deletes the asynchronous.
        /// </summary>
        /// <param name="a_connectionID">The a_connection identifier.</param>
        /// <returns>Task.</returns>
        public async Task DeleteAsync(Guid a_connectionID)
        {
            Verify();
            if (a_connectionID.Equals(Guid.Empty)) throw new ArgumentException(nameof(a_connectionID));
            Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Default, () => $"Delete session ConnectionID:{a_connectionID}");
            try
            {
                FsInternalSession session = null;
                lock (m_syncRoot)
                {
                    // An unknown connection ID is not an error here: the method logs and returns
                    // without contacting the SIP client.
                    if (!TryGetSesssion(a_connectionID, out session, out var connection))
                    {
                        Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Information, () => $"No session found");
                        return;
                    }
                }
                // The session indexes are not changed here. The connection is removed only when a
                // Terminated, CallRejected or OfferResponseFailed event reaches
                // TryGetConnectionEvent.
                await session.Client.DropCall(
                        OnB2BuaEvent,
                        a_connectionID).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Write(Log.FileInfo(), ex);
                throw;
            }
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        internal override void Close()
        {
            // This unlocked check is repeated under the lock below, so a concurrent second Close
            // stops there.
            if (m_closed) return;
            Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Default, () => $"Close the internal session manager!");
            // Fire out of service service event only when closing the session manager.
            var serviceHandler = OnServiceStateChanged;
            if (serviceHandler != null)
            {
                // The handler captured above is invoked directly from the queue instead of through
                // EventQueueCallback. That callback returns once m_closed is set, but this lambda
                // does not check it, so the Closed notice still reaches subscribers after the
                // close and the handler clearing below.
                m_eventQueue.PostRequest((object s, DateTime t) =>
                {
                    try
                    {
                        serviceHandler.Invoke(this, (ServiceEventArgs)s);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(Log.FileInfo(), ex);
                    }
                }, new OutOfServiceEventArgs("Closed"));
            }
            lock (m_syncRoot)
            {
                if (m_closed) return;
                // base.Close runs under the lock before the timer, gateway reference and event
                // subscriptions are dropped.
                base.Close();
                m_sessionCleanupTimer?.Dispose();
                m_sessionCleanupTimer = null;
                m_internalGw = null;
                // Each subscriber is removed one by one, with failures swallowed, and the event is
                // then set to null.
                foreach (var handler in OnSessionStateChanged?.GetInvocationList() ?? Array.Empty<Delegate>())
                {
                    try
                    {
                        OnSessionStateChanged -= (EventHandler<SessionEventArgs>)handler;
                    }
                    catch { }
                }
                OnSessionStateChanged = null;
                foreach (var handler in OnServiceStateChanged?.GetInvocationList() ?? Array.Empty<Delegate>())
                {
                    try
                    {
                        OnServiceStateChanged -= (EventHandler<ServiceEventArgs>)handler;
                    }
                    catch { }
                }
                OnServiceStateChanged = null;
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            // Returns only the runtime type name, with no state or session details.
            return GetType().Name;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Verifies this instance.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Closed!</exception>
        /// <exception cref="System.InvalidOperationException"></exception>
        private void Verify()
        {
            // The message of the second exception is the current state name, for example
            // "OutOfService".
            lock (m_syncRoot)
            {
                if (m_closed) throw new System.InvalidOperationException("Closed!");
                if (State != ServiceState.InService) throw new System.InvalidOperationException(State.ToString());
            }
        }

        /// <summary>
        /// Tries the add session.
        /// </summary>
        /// <param name="a_session">The a_session.</param>
        /// <returns><c>true</c> if XXXX, <c>false</c> otherwise.</returns>
        private bool TryAddOrUpdateSession(FsInternalSession a_session)
        {
            // A null session is logged and reported as false; nothing is indexed.
            if (a_session == null)
            {
                Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Error, () => $"Invalid argument {nameof(a_session)}");
                return false;
            }
            lock (m_syncRoot)
            {
                // TryAdd never replaces an existing entry: if the XMPP key is present, the session
                // already stored under it stays and only a log line is written.
                if (!m_sessionsXmpp.TryAdd(a_session.XMPP, a_session))
                {
                    Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Information, () => $"Nothing to do - {nameof(a_session.XMPP)}:{a_session.XMPP}");
                }
                else
                {
                    Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Information, () => $"Session Added - {nameof(a_session.XMPP)}:{a_session.XMPP}");
                }
                // Every connection of the session is mapped to it; IDs that are already mapped
                // keep their current session.
                foreach (var connection in a_session.Connections)
                {
                    if (!m_sessionsConnectionID.TryAdd(connection.ID, a_session))
                    {
                        Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Information, () => $"Nothing to do - ConnectionID:{connection.ID}");
                    }
                    else
                    {
                        Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Information, () => $"Connection Added - {nameof(connection.ID)}:{connection.ID}");
                    }
                }
            }
            // Returns true for any non-null session, even when neither index changed.
            return true;
        }

        /// <summary>
        /// Tries the remove connection.
        /// </summary>
        /// <param name="a_connectionId">The a_connection identifier.</param>
        /// <param name="a_session">The a_session.</param>
        /// <param name="a_connection">The a_connection.</param>
        /// <returns><c>true</c> if XXXX, <c>false</c> otherwise.</returns>
        private bool TryRemoveConnection(Guid a_connectionId, out FsInternalSession a_session, out FsInternalConnection a_connection)
        {
            // Both outputs are null on every failure path.
            a_session = null;
            a_connection = null;
            if (a_connectionId.Equals(Guid.Empty))
            {
                Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Error, () => $"Invalid argument {nameof(a_connectionId)}");
                return false;
            }
            lock (m_syncRoot)
            {
                // The ID leaves the connection index first. If the session then refuses to remove
                // it, the index entry is already gone and false is returned. The session stays in
                // the XMPP index even after its last connection is removed.
                if (m_sessionsConnectionID.TryRemove(a_connectionId, out FsInternalSession session) && session.TryRemoveConnection(a_connectionId, out FsInternalConnection connection))
                {
                    a_session = session;
                    a_connection = connection;
                    return true;
                }
            }
            Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Warning, () => $"Could not remove session ConnectionID:{a_connectionId}");
            return false;
        }

        /// <summary>
        /// Tries the remove sesssion.
        /// </summary>
        /// <param name="a_xmpp">The a_XMPP.</param>
        /// <param name="a_session">The a_session.</param>
        /// <returns><c>true</c> if XXXX, <c>false</c> otherwise.</returns>
        private bool TryRemoveSesssion(string a_xmpp, out FsInternalSession a_session)
        {
            a_session = null;
            if (string.IsNullOrWhiteSpace(a_xmpp))
            {
                Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Error, () => $"Invalid argument {nameof(a_xmpp)}");
                return false;
            }
            lock (m_syncRoot)
            {
                // Removing by XMPP address also drops every connection ID of that session from the
                // connection index, keeping both indexes consistent.
                if (m_sessionsXmpp.TryRemove(a_xmpp, out FsInternalSession session))
                {
                    foreach (var connection in session.Connections)
                    {
                        m_sessionsConnectionID.TryRemove(connection.ID, out FsInternalSession session1);
                    }
                    a_session = session;
                    return true;
                }
            }
            Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Warning, () => $"Could not remove session XMPP:{a_xmpp}");
            return false;
        }

        /// <summary>
        /// Tries the get sesssion.
        /// </summary>
        /// <param name="a_connectionId">The a_connection identifier.</param>
        /// <param name="a_session">The a_session.</param>
        /// <param name="a_connection">The a_connection.</param>
        /// <returns><c>true</c> if XXXX, <c>false</c> otherwise.</returns>
        private bool TryGetSesssion(Guid a_connectionId, out FsInternalSession a_session, out FsInternalConnection a_connection)
        {
            a_session = null;
            a_connection = null;
            if (a_connectionId.Equals(Guid.Empty))
            {
                Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Error, () => $"Invalid argument {nameof(a_connectionId)}");
                return false;
            }
            lock (m_syncRoot)
            {
                // A hit requires both the connection index entry and the session's own connection;
                // either miss logs a warning and returns false with null outputs.
                if (m_sessionsConnectionID.TryGetValue(a_connectionId, out FsInternalSession session))
                {
                    if (session.TryGetConnection(a_connectionId, out FsInternalConnection connection))
                    {
                        a_session = session;
                        a_connection = connection;
                    }
                    else
                    {
                        Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Warning, () => $"No connection found ConncetionID:{a_connectionId}");
                        return false;
                    }
                }
                else
                {
                    Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Warning, () => $"No session found ConncetionID:{a_connectionId}");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tries the get sesssion.
        /// </summary>
        /// <param name="a_xmpp">The a_XMPP.</param>
        /// <param name="a_session">The a_session.</param>
        /// <returns><c>true</c> if XXXX, <c>false</c> otherwise.</returns>
        private bool TryGetSesssion(string a_xmpp, out FsInternalSession a_session)
        {
            a_session = null;
            if (string.IsNullOrWhiteSpace(a_xmpp))
            {
                Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Error, () => $"Invalid argument {nameof(a_xmpp)}");
                return false;
            }
            lock (m_syncRoot)
            {
                // On a miss, a_session is left null by TryGetValue.
                if (!m_sessionsXmpp.TryGetValue(a_xmpp, out a_session))
                {
                    Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Warning, () => $"No session found XMPP:{a_xmpp}");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Fires the state of the service.
        /// </summary>
        /// <param name="a_state">The a_state.</param>
        /// <param name="a_msg">The a_MSG.</param>
        private void FireServiceState(ServiceState a_state, string a_msg = null)
        {
            // Only InService and OutOfService produce an event; a_msg is used only for
            // OutOfService.
            switch (a_state)
            {
                case ServiceState.InService:
                    FireServiceState(new InServiceEventArgs());
                    break;

                case ServiceState.OutOfService:
                    FireServiceState(new OutOfServiceEventArgs(a_msg));
                    break;
            }
        }

        /// <summary>
        /// Fires the state of the service.
        /// </summary>
        /// <param name="a_args">The a_args.</param>
        private void FireServiceState(ServiceEventArgs a_args)
        {
            // Events are dropped when closed, when the args are null or when nobody is subscribed
            // at posting time; subscribers are checked again when the queue dispatches.
            if (m_closed) return;
            if (a_args == null) return;
            if (OnServiceStateChanged == null) return;

            m_eventQueue.PostRequest(EventQueueCallback, a_args);
        }

        /// <summary>
        /// Fires the state of the connection.
        /// </summary>
        /// <param name="a_args">The a_args.</param>
        private void FireConnectionState(SessionEventArgs a_args)
        {
            // Same drop rules as for service events, applied to session subscribers.
            if (m_closed) return;
            if (a_args == null) return;
            if (OnSessionStateChanged == null) return;

            m_eventQueue.PostRequest(EventQueueCallback, a_args);
        }

        /// <summary>
        /// Tries the get connection event.
        /// </summary>
        /// <param name="a_b2buaEvtArgs">The a_b2bua evt arguments.</param>
        /// <param name="a_sessionEvtArgs">The a_session evt arguments.</param>
        /// <returns><c>true</c> if a session event was created, <c>false</c> otherwise.</returns>
        private bool TryGetConnectionEvent(B2BuaCallEventArgs a_b2buaEvtArgs, out SessionEventArgs a_sessionEvtArgs)
        {
            a_sessionEvtArgs = null;
            if (a_b2buaEvtArgs == null) return false;
            try
            {
                SessionEventArgs evtArgs = null;
                // Lookups and removals for one event happen under a single lock hold, so the
                // connection found and the event built from it stay consistent.
                lock (m_syncRoot)
                {
                    switch (a_b2buaEvtArgs.Type)
                    {
                        // Calling, Progress and EarlyMedia produce ConnectingEventArgs; only
                        // OfferResponseReceived produces ConnectedEventArgs. Both carry the
                        // event's SDP and the connection's session type.
                        case B2BuaEnum.Calling:
                        case B2BuaEnum.Progress:
                        case B2BuaEnum.EarlyMedia:
                        case B2BuaEnum.OfferResponseReceived:
                            {
                                // Events for connections not in the indexes produce no session
                                // event.
                                if (!TryGetSesssion(a_b2buaEvtArgs.ID, out FsInternalSession session, out FsInternalConnection connection))
                                {
                                    return false;
                                }
                                if (a_b2buaEvtArgs.Type == B2BuaEnum.OfferResponseReceived)
                                {
                                    evtArgs = new ConnectedEventArgs(
                                                    a_b2buaEvtArgs.ID,
                                                    session.XMPP,
                                                    a_b2buaEvtArgs.SDP,
                                                    connection.SessionType);
                                }
                                else
                                {
                                    evtArgs = new ConnectingEventArgs(
                                                    a_b2buaEvtArgs.ID,
                                                    session.XMPP,
                                                    a_b2buaEvtArgs.SDP,
                                                    connection.SessionType);
                                }
                            }
                            break;

                        // The update event carries the transaction ID stored on the connection by
                        // MediaUpdateAsync, so the subscriber can match the response to its
                        // request.
                        case B2BuaEnum.UpdateResponseReceived:
                            {
                                if (!TryGetSesssion(a_b2buaEvtArgs.ID, out FsInternalSession session, out FsInternalConnection connection))
                                {
                                    return false;
                                }
                                evtArgs = new UpdateEventArgs(
                                                a_b2buaEvtArgs.ID,
                                                session.XMPP,
                                                a_b2buaEvtArgs.SDP,
                                                connection.TransactionID,
                                                connection.SessionType);
                            }
                            break;

                        case B2BuaEnum.Terminated:
                        case B2BuaEnum.CallRejected:
                        case B2BuaEnum.OfferResponseFailed:
                            {
                                // The connection is removed before the event is built, so later
                                // events for the same ID find nothing and are ignored.
                                if (!TryRemoveConnection(a_b2buaEvtArgs.ID, out FsInternalSession session, out FsInternalConnection connection))
                                {
                                    return false;
                                }
                                // Terminated maps to Disconnected with SessionDisconnected.
                                // OfferResponseFailed maps to Failed with SdpProcessingError, and
                                // CallRejected maps to Failed with CallError; both failures carry
                                // the B2BUA message.
                                if (a_b2buaEvtArgs.Type == B2BuaEnum.Terminated)
                                {
                                    evtArgs = new DisconnectedEventArgs(a_b2buaEvtArgs.ID, session.XMPP, connection.SessionType, SessionEndCause.SessionDisconnected);
                                }
                                else
                                {
                                    evtArgs = new FailedEventArgs(a_b2buaEvtArgs.ID, session.XMPP, connection.SessionType,
                                        a_b2buaEvtArgs.Type == B2BuaEnum.OfferResponseFailed ? SessionEndCause.SdpProcessingError : SessionEndCause.CallError, a_b2buaEvtArgs.Message);
                                }
                            }
                            break;

                        // These types produce no session event, so the method returns false and
                        // OnB2BuaEvent goes on to its Deleted check.
                        case B2BuaEnum.UpdateResponseFailed:
                        case B2BuaEnum.Disjoining:
                        case B2BuaEnum.UpdateReceived:
                        case B2BuaEnum.LocalUpdate:
                        default:
                            break;
                    }
                }
                if (evtArgs != null)
                {
                    a_sessionEvtArgs = evtArgs;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported as false, so the B2BUA callback never sees
                // them.
                Log.Write(Log.FileInfo(), ex);
            }
            return false;
        }

        /// <summary>
        /// Events the queue callback.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <param name="requestEnqueueTime">The request enqueue time.</param>
        private void EventQueueCallback(object state, DateTime requestEnqueueTime)
        {
            try
            {
                // Events still queued when the manager closes are dropped here.
                if (m_closed) return;
                // Session args are tested first, and each args object goes to exactly one event;
                // any other type is ignored.
                if (state is SessionEventArgs sessionEvtArgs)
                {
                    OnSessionStateChanged?.Invoke(this, sessionEvtArgs);
                    return;
                }
                if (state is ServiceEventArgs serviceEvtArgs)
                {
                    OnServiceStateChanged?.Invoke(this, serviceEvtArgs);
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Write(Log.FileInfo(), ex);
            }
        }

        /// <summary>
        /// Called when [b2bua event].
        /// </summary>
        /// <param name="a_args">The a_args.</param>
        private void OnB2BuaEvent(B2BuaEventArgs a_args)
        {
            // Null args are ignored without logging.
            if (a_args == null)
            {
                return;
            }
            Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Information, () => $"B2Bua call event received Type:{a_args.Type}");
            try
            {
                // A call event that maps to a session event is posted and handling ends. Other
                // call events and all non-call events fall through to the Deleted check.
                if (a_args is B2BuaCallEventArgs b2buaCallEvtArgs && TryGetConnectionEvent(b2buaCallEvtArgs, out SessionEventArgs sessionEvtArgs))
                {
                    FireConnectionState(sessionEvtArgs);
                    return;
                }
                // Deleted events are only logged: success at information level, with any
                // accompanying message as a warning line, and failure at error level with the
                // message.
                if (a_args.Type == B2BuaEnum.Deleted)
                {
                    try
                    {
                        // The cast yields null when a Deleted event arrives with a different args
                        // type; that case is logged as an error.
                        var delArgs = a_args as DeleteSipClientEventArgs;
                        if (delArgs == null)
                        {
                            Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Error, () => "Error args == null!");
                            return;
                        }
                        if (delArgs.Deleted)
                        {
                            Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Information, () => $"SipClient is stopped and deleted successfully!");
                            if (!string.IsNullOrEmpty(a_args.Message)) Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Information, () => "Warning " + a_args.Message);
                        }
                        else
                        {
                            Log.Write(Log.FileInfo(), CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio.Error, () => a_args.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(Log.FileInfo(), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(Log.FileInfo(), ex);
            }
        }

        /// <summary>
        /// Called when [session cleanup timer elapsed].
        /// </summary>
        /// <param name="a_state">The a_state.</param>
        /// <param name="a_timer">The a_timer.</param>
        private void OnSessionCleanupTimerElapsed(object a_state, System.Windows.Forms.Timer a_timer)
        {
        }

        #endregion Private Methods
    }
}
