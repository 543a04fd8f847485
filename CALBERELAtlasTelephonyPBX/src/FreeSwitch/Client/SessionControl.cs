/*
 * Keeps one process-wide session to the switch's event socket. Start runs a connect thread that
 * connects, reads base_dir and the call count, re-registers the known lines, subscribes to all
 * events, then blocks until the socket drops or Stop is signalled, and retries after
 * ReconnectDelay. Every received event and every up/down notice is queued and run in order on one
 * dispatch thread. HandleEvent completes pending bgapi jobs and routes custom events to the
 * gateway and line registries. Channel events become CallLegMsg values for the calls registered on
 * the leg or its partner, while LegControl sends commands through Api, BgApi and SocketCommand on
 * the current connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Common;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
    /// <summary>
    /// The session with the switch (FreeSWITCH with the call controller's module), over its inbound event socket. It connects,
    /// authenticates, subscribes to all events and reconnects while started; it keeps the gateways, lines and calls that
    /// registered for events, and turns the switch's events into their events. LegControl sends the commands.
    /// </summary>
    public partial class SessionControl
    {
        /// <summary>
        /// Lazy singleton: the constructor is private, so Instance is the only way in, and the
        /// instance is built on first access.
        /// </summary>
        private static readonly Lazy<SessionControl> s_instance = new Lazy<SessionControl>(() => new SessionControl());
        public static SessionControl Instance => s_instance.Value;

        /// <summary>Wait between two connection attempts.</summary>
        internal static TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Read once, when m_jobs is initialised with the instance; changing it after Instance was
        /// first used does not affect the existing AsyncJob.
        /// </summary>
        internal static TimeSpan JobTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Guards the start/stop state and the publishing of m_connection; the registries use their
        /// own locks or concurrent dictionaries.
        /// </summary>
        private readonly object m_sync = new object();
        /// <summary>
        /// Keyed case-insensitively; ToGateway also tries a name without its "GW_" prefix.
        /// </summary>
        private readonly ConcurrentDictionary<string, GatewayData> m_gateways = new ConcurrentDictionary<string, GatewayData>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each entry is held until DeleteGatewayStopTask takes it out, so a later stop of the same
        /// name replaces an earlier task still held.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task<bool>> m_gatewayStopTasks = new ConcurrentDictionary<string, Task<bool>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// On every new connection all keys here are registered again with the module, so lines
        /// added while disconnected are announced once the link is up.
        /// </summary>
        private readonly ConcurrentDictionary<string, Action<object, LineBaseEventArgs>> m_lines = new ConcurrentDictionary<string, Action<object, LineBaseEventArgs>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A plain dictionary, so every access locks on m_legs itself; one leg UUID may carry
        /// entries of several calls, for example during a transfer.
        /// </summary>
        private readonly Dictionary<string, List<CallAction>> m_legs = new Dictionary<string, List<CallAction>>();
        /// <summary>
        /// Pending bgapi commands by job id; kept only so FailPendingJobs can fail them when the
        /// connection is lost, and removed by the job's completion callback.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, AsyncCmd> m_cmdJobs = new ConcurrentDictionary<Guid, AsyncCmd>();
        private readonly AsyncJob m_jobs = new AsyncJob(JobTimeout);
        /// <summary>
        /// One list per profile; GetSipGwNetworkInfo flattens all of them.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<SipGwNwInfoDto>> m_sipGwNetworkInfo = new ConcurrentDictionary<string, List<SipGwNwInfoDto>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Used as concurrent sets of leg UUIDs: only the key matters, the value is always true.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> m_heldLegs = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> m_mohLegs = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// The current connection or null; written under m_sync but read without it, so readers
        /// copy it to a local before the null check and use.
        /// </summary>
        private EslConnection m_connection;
        private Thread m_connectThread;
        /// <summary>Events of the switch and the connection's up/down, handled in order on one thread.</summary>
        private BlockingCollection<Action> m_events;
        private Thread m_dispatchThread;
        /// <summary>
        /// Reset by Start and set by Stop; wakes ConnectLoop both from its wait while connected and
        /// from its reconnect delay.
        /// </summary>
        private readonly ManualResetEventSlim m_stopSignal = new ManualResetEventSlim(false);
        /// <summary>
        /// Volatile because ConnectLoop reads it on its own thread without taking m_sync.
        /// </summary>
        private volatile bool m_running;
        /// <summary>
        /// Both logs default to the null logger, so writes never need a null check.
        /// </summary>
        private XccLog m_log = XccLog.Null;
        private XccLog m_socketLog = XccLog.Null;
        private string m_host, m_password;
        private int m_port;
        /// <summary>
        /// Fallback counter for events that carry no parsable Event-Sequence.
        /// </summary>
        private long m_sequence;

        /// <summary>
        /// LegControl and SatelliteExchange exist before the first Start, so commands issued before
        /// a connection reach Api, which drops them and returns null.
        /// </summary>
        private SessionControl()
        {
            LegControl = new LegControl(this);
            SatelliteExchange = new SatelliteExchange(this);
        }

        public LegControl LegControl { get; }
        public SatelliteExchange SatelliteExchange { get; }

        /// <summary>Connection up/down, session count and gateway removal.</summary>
        public event EventHandler<LegEventArgs> LegControlEvent;

        /// <summary>
        /// Set only by the connect thread: true once the probes have run, false again when that
        /// connection ends.
        /// </summary>
        public bool IsUp { get; private set; }
        /// <summary>Set by the PBX once the switch has loaded its sofia configuration; cleared on each (re)connect.</summary>
        public bool IsStartedComplete { get; set; }
        /// <summary>True when the switch runs on Windows (its base_dir is a Windows path); otherwise it runs on a Linux satellite.</summary>
        public bool IsWindowsOs { get; private set; } = true;
        public bool XccRestrictiveNat { get; set; }
        /// <summary>The module's API command (e.g. "managedcore").</summary>
        public string XccCALBERELCommand { get; private set; }
        public string XccSatelliteGuid { get; private set; }
        public string ConferenceAccessNumber { get; private set; }
        /// <summary>FreeSWITCH's automatic ACL lists for the local IPv4 networks and the IPv4 WAN.</summary>
        public string LocalIPv4ACL { get; set; } = "localnet.auto";
        public string WanIPv4ACL { get; set; } = "wan_v4.auto";

        /// <summary>Whether the switch reported the leg on hold (CHANNEL_HOLD without CHANNEL_UNHOLD since).</summary>
        internal bool IsHeld(string a_legUuid) => !string.IsNullOrEmpty(a_legUuid) && m_heldLegs.ContainsKey(a_legUuid);
        /// <summary>Whether the leg hears music on hold by displace (the softphone's hold; its media bug started, not stopped since).</summary>
        internal bool HasMusicOnHold(string a_legUuid) => !string.IsNullOrEmpty(a_legUuid) && m_mohLegs.ContainsKey(a_legUuid);

        /// <summary>
        /// A null logger maps to the null logger, so logging can be turned off this way.
        /// </summary>
        public void SetLogging(XccLog a_log) => m_log = a_log ?? XccLog.Null;

        /// <summary>Starts the session: connects in the background and keeps reconnecting until Stop.</summary>
        public void Start(string a_conferenceAccessNumber, XccLog a_eventSocketLog, string a_host, int a_port, string a_password,
            string a_satelliteGuid, string a_calberelCommand)
        {
            // Stop first, so a repeated Start tears down the previous threads and connection
            // before making new ones; it returns at once when nothing runs.
            Stop();
            lock (m_sync)
            {
                ConferenceAccessNumber = a_conferenceAccessNumber;
                m_socketLog = a_eventSocketLog ?? XccLog.Null;
                // Defaults: an empty host means the loopback address, a port of zero or less means
                // 8021, and a null password becomes an empty string.
                m_host = string.IsNullOrEmpty(a_host) ? "127.0.0.1" : a_host;
                m_port = a_port > 0 ? a_port : 8021;
                m_password = a_password ?? "";
                XccSatelliteGuid = a_satelliteGuid;
                // An empty or null command name falls back to "managedcore".
                XccCALBERELCommand = string.IsNullOrEmpty(a_calberelCommand) ? "managedcore" : a_calberelCommand;
                // Reset before m_running is set, so the new connect loop does not exit on the
                // signal the previous Stop left set.
                m_stopSignal.Reset();
                m_running = true;
                // A new queue per Start, because Stop completed the previous one and a completed
                // BlockingCollection rejects further Add calls.
                m_events = new BlockingCollection<Action>();
                m_dispatchThread = new Thread(DispatchLoop) { IsBackground = true, Name = "ESL events" };
                // The queue is passed as the thread's argument, so this loop keeps draining its
                // own queue even after a later Start replaces m_events.
                m_dispatchThread.Start(m_events);
                m_connectThread = new Thread(ConnectLoop) { IsBackground = true, Name = "ESL connect" };
                m_connectThread.Start();
            }
            m_log.Write(Log.Log.FileInfo(), Log.Log.Prio.Info, "Session started for {0}:{1}", m_host, m_port);
        }

        public void Stop()
        {
            Thread connectThread, dispatchThread;
            lock (m_sync)
            {
                // Makes Stop idempotent and lets Start call it unconditionally.
                if (!m_running)
                    return;
                m_running = false;
                // Wakes the connect thread, whether it is waiting while connected or between
                // attempts.
                m_stopSignal.Set();
                connectThread = m_connectThread;
                dispatchThread = m_dispatchThread;
                // Sends "exit" as a goodbye, waiting at most 500 ms and ignoring every failure,
                // then disposes the connection.
                try { m_connection?.SendAsync("exit").Wait(500); } catch { }
                m_connection?.Dispose();
            }
            // Joined outside the lock, because ConnectLoop takes m_sync after connecting and while
            // tearing down; each join waits at most five seconds.
            connectThread?.Join(TimeSpan.FromSeconds(5));
            // Completed only after the connect thread has ended, so the down notice it queues on
            // its way out is still dispatched; the dispatch loop then drains the queue and ends.
            m_events?.CompleteAdding();
            // Stop may be called by a handler running on the dispatch thread, and a thread cannot
            // wait for itself to finish.
            if (dispatchThread != Thread.CurrentThread)
                dispatchThread?.Join(TimeSpan.FromSeconds(5));
            m_log.Write(Log.Log.FileInfo(), Log.Log.Prio.Info, "Session stopped");
        }

        /// <summary>Reports the connection as down to all listeners (the PBX then reinitialises on the next up).</summary>
        public void ForceXccDownEvent()
        {
            // Queued rather than raised directly, so it runs in order with the switch's events on
            // the dispatch thread.
            Enqueue(() => RaiseLegControl(new FreeSwitchStatusConnectionEventArgs(false, 0)));
        }

        private void Enqueue(Action a_action)
        {
            // Add throws InvalidOperationException once CompleteAdding was called, so actions
            // arriving during or after Stop are dropped; before the first Start there is no queue
            // and they are dropped too.
            try { m_events?.Add(a_action); } catch (InvalidOperationException) { }
        }

        private void ConnectLoop()
        {
            while (m_running)
            {
                // A fresh connection per attempt; the handlers are attached before Connect so no
                // event or disconnect is missed.
                var connection = new EslConnection();
                // Set by Disconnected, which also records the reason reported later in the log.
                var down = new ManualResetEventSlim(false);
                string reason = null;
                connection.Disconnected += r => { reason = r; down.Set(); };
                connection.EventReceived += ev =>
                {
                    m_socketLog.Write(Log.Log.FileInfo(), Log.Log.Prio.Debug, () => "event " + ev["Event-Name"] + " " + (ev["Event-Subclass"] ?? ev["Unique-ID"] ?? ""));
                    // Runs on the connection's receiving side; it only queues the event, so
                    // handling happens on the dispatch thread in the order the events arrived.
                    Enqueue(() => HandleEvent(ev));
                };
                try
                {
                    // A failed connect or login throws, and the catch below records the reason and
                    // lets the loop retry after the delay.
                    connection.Connect(m_host, m_port, m_password);
                    lock (m_sync)
                    {
                        // Stop may have run while this connect was in progress; it saw no
                        // m_connection to close, so the new connection is disposed here instead of
                        // being published.
                        if (!m_running)
                        {
                            connection.Dispose();
                            return;
                        }
                        m_connection = connection;
                    }
                    // A drive letter (second character ':', as in "C:\...") or any backslash marks
                    // Windows; "/usr/local/freeswitch" has neither and counts as Linux. && binds
                    // tighter than ||.
                    string baseDir = EslConnection.ReplyText(connection.Send("api global_getvar base_dir"));
                    IsWindowsOs = baseDir.Length > 1 && baseDir[1] == ':' || baseDir.Contains("\\");
                    // Reads the leading number of the reply, e.g. "3 total." gives 3; a reply that
                    // does not parse leaves 0.
                    int.TryParse(EslConnection.ReplyText(connection.Send("api show calls count")).Split(' ')[0], out int sessions);
                    foreach (var line in m_lines.Keys)
                        LegControl.RegisterLine(line, true);
                    IsStartedComplete = false;
                    // IsUp is set before the up notice is queued, so handlers of that notice
                    // already see the session as up.
                    IsUp = true;
                    m_log.Write(Log.Log.FileInfo(), Log.Log.Prio.Notice, "Connected to {0}:{1}", m_host, m_port);
                    // The up notice is queued before the subscription is sent, carrying the
                    // session count read above.
                    Enqueue(() => RaiseLegControl(new FreeSwitchStatusConnectionEventArgs(true, sessions)));
                    // A refused subscription throws after IsUp was set, so the teardown below
                    // still sends a down notice and the loop reconnects.
                    if (!EslConnection.IsOk(connection.Send("event plain ALL")))
                        throw new InvalidOperationException("event subscription refused");
                    // Blocks this thread for the whole life of the connection: until the socket
                    // drops or Stop is signalled.
                    WaitHandle.WaitAny(new[] { down.WaitHandle, m_stopSignal.WaitHandle });
                }
                catch (Exception e)
                {
                    // Covers a failed connect, a failed probe and a refused subscription alike.
                    reason = e.Message;
                    connection.Dispose();
                }
                // Cleared only if it is still this connection, so a newer one set by another path
                // is not dropped.
                lock (m_sync)
                    if (m_connection == connection)
                        m_connection = null;
                // Only a connection that came up produces a down notice; attempts that never came
                // up only log, so listeners do not get repeated downs while the switch is
                // unreachable.
                if (IsUp)
                {
                    IsUp = false;
                    IsStartedComplete = false;
                    // Their BACKGROUND_JOB replies can no longer arrive on this socket, so every
                    // pending bgapi command fails now with the reason.
                    FailPendingJobs("connection lost: " + reason);
                    m_log.Write(Log.Log.FileInfo(), Log.Log.Prio.Error, "Connection to {0}:{1} lost: {2}", m_host, m_port, reason);
                    Enqueue(() => RaiseLegControl(new FreeSwitchStatusConnectionEventArgs(false, 0)));
                }
                else if (m_running)
                    m_log.Write(Log.Log.FileInfo(), Log.Log.Prio.Error, "Connection to {0}:{1} failed: {2}", m_host, m_port, reason);
                // Returns true as soon as Stop sets the signal, ending the loop; otherwise it
                // waits out ReconnectDelay and tries again.
                if (m_stopSignal.Wait(ReconnectDelay))
                    return;
            }
        }

        // ----- commands (used by LegControl) -----------------------------------------------------

        /// <summary>Sends an api command and returns its reply text ("+OK ...", "-ERR ..."), or null when not connected or no reply came.</summary>
        internal string Api(string a_command)
        {
            // Copied once, so a concurrent teardown setting the field to null cannot hit between
            // the check and the send.
            var connection = m_connection;
            if (connection == null)
            {
                m_socketLog.Write(Log.Log.FileInfo(), Log.Log.Prio.Warning, "not connected, dropped: api {0}", a_command);
                return null;
            }
            m_socketLog.Write(Log.Log.FileInfo(), Log.Log.Prio.Debug, "api {0}", a_command);
            var reply = connection.Send("api " + a_command);
            // The reply is reduced to its text, so callers test the "+OK"/"-ERR" prefix
            // themselves.
            return reply == null ? null : EslConnection.ReplyText(reply);
        }

        /// <summary>Sends a command of the socket itself (e.g. nixevent) and returns its reply text.</summary>
        internal string SocketCommand(string a_command)
        {
            // Unlike Api, the text is sent as given, without the "api " prefix, and nothing is
            // logged as dropped when there is no connection.
            var reply = m_connection?.Send(a_command);
            m_socketLog.Write(Log.Log.FileInfo(), Log.Log.Prio.Debug, "{0}: {1}", a_command, EslConnection.ReplyText(reply));
            return reply == null ? null : EslConnection.ReplyText(reply);
        }

        /// <summary>
        /// Runs the blocking Api call on a thread-pool thread.
        /// </summary>
        internal Task<string> ApiAsync(string a_command) => Task.Run(() => Api(a_command));

        /// <summary>Sends a bgapi command whose BACKGROUND_JOB completes the AsyncCmd (and calls its callback).</summary>
        internal void BgApi(string a_command, AsyncCmd a_cmd)
        {
            // The job is registered before the command is sent, so a BACKGROUND_JOB that arrives
            // quickly always finds it.
            m_cmdJobs[a_cmd.JobId] = a_cmd;
            // The callback first forgets the job id, then completes the command, which receives
            // this session.
            m_jobs.AddJob(a_cmd.JobId, r =>
            {
                m_cmdJobs.TryRemove(r.JobId, out _);
                a_cmd.Complete(r.Success, r.ErrorMsg, this);
            });
            // When nothing was sent or the switch refused, the job is finished at once as failed,
            // and its callback runs on the calling thread.
            if (!SendBgApi(a_command, a_cmd.JobId))
            {
                a_cmd.AddState(enumAsyncCmdState.UNSAVE);
                m_jobs.FinishJob(new AsyncJobResultEventArgs(a_cmd.JobId, false, "not connected"));
            }
            else
                a_cmd.AddState(enumAsyncCmdState.Sent);
        }

        private bool SendBgApi(string a_command, Guid a_jobId)
        {
            var connection = m_connection;
            if (connection == null)
                return false;
            m_socketLog.Write(Log.Log.FileInfo(), Log.Log.Prio.Debug, "bgapi {0} Job-UUID:{1}", a_command, a_jobId);
            // The Job-UUID header makes the switch use this id for the job, so its BACKGROUND_JOB
            // carries the same id back.
            var reply = connection.Send("bgapi " + a_command, new Dictionary<string, string> { { "Job-UUID", a_jobId.ToString() } });
            // Only the acceptance of the command; its actual result comes later in the
            // BACKGROUND_JOB event.
            return EslConnection.IsOk(reply);
        }

        private void FailPendingJobs(string a_reason)
        {
            // A snapshot of the keys, because each finished job's callback removes its own key
            // while this loop runs.
            foreach (var id in m_cmdJobs.Keys.ToList())
                m_jobs.FinishJob(new AsyncJobResultEventArgs(id, false, a_reason));
        }

        // ----- registries --------------------------------------------------------------------------

        public void AddGateway(string a_name, GatewayData a_data) => m_gateways[a_name] = a_data;
        public void DeleteGateway(string a_name) => m_gateways.TryRemove(a_name, out _);

        /// <summary>Keeps the stop task of a gateway, so a restart can wait for it.</summary>
        public void AddGatewayStopTask(string a_name, Task<bool> a_stopTask) => m_gatewayStopTasks[a_name] = a_stopTask;

        /// <summary>Takes the stop task of a gateway out (its result: stopped without errors); null when there is none.</summary>
        public Task<bool> DeleteGatewayStopTask(string a_name)
            => m_gatewayStopTasks.TryRemove(a_name, out var task) ? task : null;

        /// <summary>
        /// A null list is stored as an empty one, so GetSipGwNetworkInfo never meets null while
        /// flattening.
        /// </summary>
        public void AddSipGwNetworkInfo(string a_profile, List<SipGwNwInfoDto> a_info) => m_sipGwNetworkInfo[a_profile] = a_info ?? new List<SipGwNwInfoDto>();
        public void DeleteSipGwNetworkInfo(string a_profile) => m_sipGwNetworkInfo.TryRemove(a_profile, out _);
        /// <summary>The network data of all SIP gateways.</summary>
        public List<SipGwNwInfoDto> GetSipGwNetworkInfo() => m_sipGwNetworkInfo.Values.SelectMany(x => x).ToList();

        /// <summary>Registers a line ("profile;number") for its events; the module is told to report calls for it.</summary>
        public void AddLine(string a_key, Action<object, LineBaseEventArgs> a_handler)
        {
            // Adding an existing key replaces its handler and registers the line with the module
            // again.
            m_lines[a_key] = a_handler;
            LegControl.RegisterLine(a_key, true);
        }

        public void DeleteLine(string a_key)
        {
            // The module is told only when the line was actually registered here.
            if (m_lines.TryRemove(a_key, out _))
                LegControl.RegisterLine(a_key, false);
        }

        /// <summary>Registers a call on its legs: their events go to the handler.</summary>
        public void AddCall(CallIds a_ids, Action<object, CallLegEventArgs> a_handler)
        {
            // A call without a guid is stored under Guid.Empty, so all such calls share one entry
            // per leg.
            var guid = a_ids.CallGuid ?? Guid.Empty;
            lock (m_legs)
                foreach (var leg in new[] { a_ids.LegA, a_ids.LegB }.Where(l => !string.IsNullOrEmpty(l)))
                {
                    if (!m_legs.TryGetValue(leg, out var list))
                        m_legs[leg] = list = new List<CallAction>();
                    // One entry per call on each leg: adding the same guid again only swaps the
                    // handler, e.g. two AddCall calls for legs A and B leave one entry on each
                    // leg, with the latest handler.
                    var entry = list.FirstOrDefault(x => x.CallGuid == guid);
                    if (entry != null)
                        entry.Action = a_handler;
                    else
                        list.Add(new CallAction(guid, a_handler));
                }
        }

        /// <summary>Removes a call from its legs (only that call's entries when it names its guid).</summary>
        public void DeleteCall(CallIds a_ids)
        {
            lock (m_legs)
                foreach (var leg in new[] { a_ids.LegA, a_ids.LegB }.Where(l => !string.IsNullOrEmpty(l)))
                    if (m_legs.TryGetValue(leg, out var list))
                    {
                        // Without a CallGuid every entry on these legs goes; with one, only the
                        // entries of that call.
                        list.RemoveAll(x => !a_ids.CallGuid.HasValue || x.CallGuid == a_ids.CallGuid.Value);
                        // Empty lists are removed, so the map does not keep legs that no call
                        // uses.
                        if (list.Count == 0)
                            m_legs.Remove(leg);
                    }
        }

        /// <summary>Removes the call with this guid from every leg.</summary>
        public void DeleteCall(Guid a_callGuid)
        {
            // A snapshot of the keys, because removing from the dictionary while enumerating it
            // would throw.
            lock (m_legs)
                foreach (var leg in m_legs.Keys.ToList())
                {
                    m_legs[leg].RemoveAll(x => x.CallGuid == a_callGuid);
                    if (m_legs[leg].Count == 0)
                        m_legs.Remove(leg);
                }
        }

        /// <summary>
        /// Drops the leg for every call registered on it.
        /// </summary>
        public void DeleteLeg(string a_legUuid)
        {
            if (string.IsNullOrEmpty(a_legUuid))
                return;
            lock (m_legs)
                m_legs.Remove(a_legUuid);
        }

        /// <summary>Keeps the leg only for the given call.</summary>
        public void DeleteLegFromAllOtherCalls(string a_legUuid, Guid a_callGuid)
        {
            if (string.IsNullOrEmpty(a_legUuid))
                return;
            lock (m_legs)
                if (m_legs.TryGetValue(a_legUuid, out var list))
                    list.RemoveAll(x => x.CallGuid != a_callGuid);
        }

        /// <summary>
        /// Returns a copy, so callers can invoke the handlers outside the lock while the registry
        /// changes meanwhile.
        /// </summary>
        public bool TryGetEntriesByLegUuid(string a_legUuid, out List<CallAction> a_entries)
        {
            a_entries = null;
            if (string.IsNullOrEmpty(a_legUuid))
                return false;
            lock (m_legs)
                if (m_legs.TryGetValue(a_legUuid, out var list) && list.Count > 0)
                    a_entries = list.ToList();
            return a_entries != null;
        }

        // ----- events ------------------------------------------------------------------------------

        private void RaiseLegControl(LegEventArgs a_args)
        {
            // Each handler is invoked separately, so one that throws is logged and the others
            // still run.
            foreach (EventHandler<LegEventArgs> handler in LegControlEvent?.GetInvocationList() ?? new Delegate[0])
                Guarded(() => handler(this, a_args));
            // The connection's state (and each heartbeat) is also the node's status, as the gateway pbxs read it.
            if (a_args.GetType() == typeof(FreeSwitchStatusConnectionEventArgs) && a_args.LegControlMsg == LegControlMsg.ConnectionStateChanged)
            {
                // The exact-type check together with the message keeps this to one level: the two
                // follow-up notices carry other messages, so they do not trigger it again.
                var c = (FreeSwitchStatusConnectionEventArgs)a_args;
                RaiseLegControl(new FreeSwitchStatusConnectionEventArgs(c.IsUp, c.SipSessionCount, LegControlMsg.FreeSwitchNodeStatus));
                RaiseLegControl(new FreeSwitchStatusConnectionEventArgs(c.IsUp, c.SipSessionCount, LegControlMsg.GatewayStatus));
            }
        }

        /// <summary>
        /// Logs and swallows any exception, so a failing handler neither stops the dispatch thread
        /// nor the other handlers.
        /// </summary>
        private void Guarded(Action a_action)
        {
            try
            {
                a_action();
            }
            catch (Exception e)
            {
                m_log.Write(Log.Log.FileInfo(), e);
            }
        }

        private void DispatchLoop(object a_queue)
        {
            // Blocks until an action arrives and ends only when the queue is completed and
            // drained.
            foreach (var action in ((BlockingCollection<Action>)a_queue).GetConsumingEnumerable())
                Guarded(action);
        }

        private void HandleEvent(EslMessage a_ev)
        {
            string name = a_ev["Event-Name"];
            switch (name)
            {
                case "BACKGROUND_JOB":
                    if (Guid.TryParse(a_ev["Job-UUID"], out var jobId))
                    {
                        // A body starting with "+OK" counts as success; anything else is a
                        // failure, and the whole trimmed text becomes the result message either
                        // way.
                        string result = a_ev.Body.Trim();
                        m_jobs.FinishJob(new AsyncJobResultEventArgs(jobId, result.StartsWith("+OK", StringComparison.Ordinal), result));
                    }
                    break;
                case "HEARTBEAT":
                    // A missing or unparsable count gives 0; the heartbeat is reported as an up
                    // notice.
                    int.TryParse(a_ev["Session-Count"], out int sessions);
                    RaiseLegControl(new FreeSwitchStatusConnectionEventArgs(true, sessions));
                    break;
                case "CUSTOM":
                    HandleCustomEvent(a_ev["Event-Subclass"] ?? "", a_ev);
                    break;
                case "CHANNEL_HOLD":
                    // Marks the leg, then falls through to default so the calls still get the Hold
                    // message.
                    m_heldLegs[a_ev["Unique-ID"] ?? ""] = true;
                    goto default;
                case "CHANNEL_UNHOLD":
                case "CHANNEL_DESTROY":
                    // Unhold and destroy both clear the hold mark; destroy also clears the
                    // music-on-hold mark, so no mark outlives its leg.
                    m_heldLegs.TryRemove(a_ev["Unique-ID"] ?? "", out _);
                    if (name == "CHANNEL_DESTROY")
                        m_mohLegs.TryRemove(a_ev["Unique-ID"] ?? "", out _);
                    goto default;
                // Only a displace whose target names moh marks the leg; any other media bug start
                // skips this case and goes straight to default.
                case "MEDIA_BUG_START" when IsMoh(a_ev):
                    m_mohLegs[a_ev["Unique-ID"] ?? ""] = true;
                    goto default;
                case "MEDIA_BUG_STOP":
                    // Any media bug stop clears the mark, not only a music-on-hold one.
                    m_mohLegs.TryRemove(a_ev["Unique-ID"] ?? "", out _);
                    goto default;
                default:
                    // Events with no mapping yield null and reach no call.
                    var msg = ChannelEventToMsg(name, a_ev);
                    if (msg.HasValue)
                        DispatchLegEvent(msg.Value, a_ev);
                    // The end of a displace (music on hold) is read as MohStop by the FMC calls and as the media bug's stop by
                    // the softphone calls: both get it.
                    if (msg == CallLegMsg.MohStop)
                        DispatchLegEvent(CallLegMsg.callMediaBugStop, a_ev);
                    break;
            }
        }

        private static CallLegMsg? ChannelEventToMsg(string a_name, EslMessage a_ev)
        {
            // Compared case-insensitively; a missing header counts as not inbound.
            bool inbound = string.Equals(a_ev["Call-Direction"], "inbound", StringComparison.OrdinalIgnoreCase);
            switch (a_name)
            {
                case "CHANNEL_CREATE": return CallLegMsg.Create;
                case "CHANNEL_OUTGOING": return CallLegMsg.Outgoing;
                // The same event means Ring on an inbound leg and Ringing on an outbound one.
                case "CHANNEL_PROGRESS": return inbound ? CallLegMsg.Ring : CallLegMsg.Ringing;
                case "CHANNEL_PROGRESS_MEDIA": return CallLegMsg.ProgressMedia;
                case "CHANNEL_CALLSTATE": return CallLegMsg.callChannelCallState;
                case "CHANNEL_ANSWER": return CallLegMsg.Active;
                // Leaving hold is reported to the calls as the leg being active again.
                case "CHANNEL_UNHOLD": return CallLegMsg.Active;
                case "CHANNEL_HOLD": return CallLegMsg.Hold;
                case "CHANNEL_BRIDGE": return CallLegMsg.Join;
                case "CHANNEL_HANGUP": return CallLegMsg.Hangup;
                case "CHANNEL_DESTROY": return CallLegMsg.Destroy;
                case "CALL_UPDATE": return CallLegMsg.LegUpdate;
                case "MEDIA_BUG_START": return CallLegMsg.callMediaBugStart;
                // Only the stop of a displace becomes MohStop; HandleEvent then also sends it as
                // callMediaBugStop.
                case "MEDIA_BUG_STOP": return a_ev["Media-Bug-Function"] == "displace" ? (CallLegMsg?)CallLegMsg.MohStop : CallLegMsg.callMediaBugStop;
                case "RECV_RTCP_MESSAGE": return CallLegMsg.CallQualityInfo;
                default: return null;
            }
        }

        private void HandleCustomEvent(string a_subclass, EslMessage a_ev)
        {
            // Taken once per custom event, so a missing Event-Sequence uses up one counter value
            // even when the subclass ignores it.
            long seq = NextSequence(a_ev);
            switch (a_subclass)
            {
                case "sofia::gateway_state":
                    {
                        string state = (a_ev["State"] ?? "").ToUpperInvariant();
                        // REGED, NOREG and UP count as up; any other state, or none, counts as
                        // down.
                        bool up = state == "REGED" || state == "NOREG" || state == "UP";
                        ToGateway(a_ev["Gateway"], new GatewayStatusEventArgs(up, seq));
                        break;
                    }
                case "sofia::gateway_add":
                    ToGateway(a_ev["Gateway"], new GatewayPublishEventArgs(false, seq));
                    break;
                case "sofia::gateway_delete":
                    ToGateway(a_ev["Gateway"], new GatewayPublishEventArgs(true, seq));
                    // A deleted gateway is reported both to its own handler and to all
                    // LegControlEvent listeners as removed.
                    RaiseLegControl(new FreeSwitchGatewayStatusEventArgs(a_ev["Gateway"] ?? "", false, true));
                    break;
                case "sofia::replaced":
                    DispatchLegEvent(CallLegMsg.Replace, a_ev);
                    break;
                case "xcc::forwarding":
                    DispatchLegEvent(CallLegMsg.Forwarding, a_ev);
                    break;
                case "xcc::info":
                    DispatchLegEvent(CallLegMsg.VdKitCommands, a_ev);
                    break;
                case "xcc::config":
                    {
                        var type = ParseConfigType(a_ev["Config-Type"]);
                        // An unknown or missing configuration type drops the event.
                        if (type == null)
                            break;
                        bool success = a_ev["Success"] == "true";
                        bool received = a_ev["Config-Event"] == "received";
                        string lineKey = a_ev["Line-Key"];
                        // A result that names a line goes to that line only and never to the
                        // gateways.
                        if (!string.IsNullOrEmpty(lineKey))
                        {
                            ToLine(lineKey, new LineConfigEventArgs(a_ev["Config-Gateway"], type.Value, success));
                            break;
                        }
                        // "received" becomes GatewayConfigurationReceived, anything else
                        // ConfigurationWritten; the action is Delete only for "delete", otherwise
                        // Add.
                        var args = new GatewayConfigEventArgs(received ? GatewayControlMsg.GatewayConfigurationReceived : GatewayControlMsg.ConfigurationWritten,
                            seq, type.Value, a_ev["Config-Action"] == "delete" ? ConfigurationAction.Delete : ConfigurationAction.Add,
                            a_ev["Config-Name"], success, a_ev["Error-Message"]);
                        ToGateway(a_ev["Config-Gateway"], args);
                        break;
                    }
                case "xcc::network_info":
                    // No gateway name, so ToGateway asks every registered gateway.
                    ToGateway(null, new GatewayEventArgs(GatewayControlMsg.EventNetworkInformationNeeded, seq));
                    break;
                case "xcc::line":
                    HandleLineEvent(a_ev);
                    break;
                default:
                    OnOtherCustomEvent(a_subclass, a_ev);
                    break;
            }
        }

        /// <summary>Custom events handled by the parts that need the XML library (conference, FMC data).</summary>
        partial void OnOtherCustomEvent(string a_subclass, EslMessage a_ev);

        /// <summary>
        /// Case-insensitive; an unknown name gives null instead of a default value.
        /// </summary>
        private static enumConfigurationType? ParseConfigType(string a_name)
            => Enum.TryParse(a_name, true, out enumConfigurationType type) ? type : (enumConfigurationType?)null;

        /// <summary>
        /// The switch's own Event-Sequence is used when it parses; otherwise the next value of the
        /// local counter.
        /// </summary>
        private long NextSequence(EslMessage a_ev)
            => long.TryParse(a_ev["Event-Sequence"], out long seq) ? seq : Interlocked.Increment(ref m_sequence);

        /// <summary>To the named gateway, or to all gateways when the event names none.</summary>
        private void ToGateway(string a_name, GatewayEventArgs a_args)
        {
            GatewayData gw = null;
            // Tries the exact name (case-insensitive), then, for a name with the exact "GW_"
            // prefix, the rest, e.g. "GW_office" finds "office"; an unknown name reaches no
            // gateway.
            var targets = string.IsNullOrEmpty(a_name) ? m_gateways.Values.ToList()
                : m_gateways.TryGetValue(a_name, out gw) || a_name.StartsWith("GW_", StringComparison.Ordinal) && m_gateways.TryGetValue(a_name.Substring(3), out gw)
                    ? new List<GatewayData> { gw } : new List<GatewayData>();
            foreach (var gateway in targets)
                Guarded(() => gateway.Handler?.Invoke(this, a_args));
        }

        private void ToLine(string a_key, LineBaseEventArgs a_args)
        {
            // An event for an unregistered line is ignored.
            if (m_lines.TryGetValue(a_key, out var handler))
                Guarded(() => handler(this, a_args));
        }

        private void HandleLineEvent(EslMessage a_ev)
        {
            string key = a_ev["Line-Key"] ?? "";
            // Only "Connected" creates a new call here; other line events go to the partial hook
            // under the same subclass.
            if (a_ev["Line-Event"] != "Connected")
            {
                OnOtherCustomEvent("xcc::line", a_ev);
                return;
            }
            // The profile is the part before the first ';', e.g. "internal;200" gives "internal";
            // a key without ';' is used whole.
            string profile = key.Split(';')[0];
            var args = new LineCreateNewCallEventArgs(profile)
            {
                Uuid = a_ev["Unique-ID"],
                UuidLegA = a_ev["Unique-ID"],
                UuidLegB = a_ev["Other-Leg-Unique-ID"],
                SipCallId = a_ev["variable_sip_call_id"],
                SipFromNumber = a_ev["variable_sip_from_user"] ?? a_ev["Caller-Caller-ID-Number"],
                SourceAddress = a_ev["Caller-Caller-ID-Number"] ?? "",
                AlternativeFromNumber = a_ev["variable_xcc_alternative_from_number"],
                IsLoopback = (a_ev["Channel-Name"] ?? "").StartsWith("loopback/", StringComparison.Ordinal),
                IsRoutedInternal = a_ev["variable_xcc_routed_internal"] == "true",
                PartnerIsSoftphone = a_ev["variable_xcc_partner_is_softphone"] == "true",
            };
            // Loopback details only for loopback channels; a name ending in "-a" or "-b" sets the
            // matching type.
            if (args.IsLoopback)
                args.LoopbackInfo = new LoopbackInfo
                {
                    LoopbackTypeA = (a_ev["Channel-Name"] ?? "").EndsWith("-a", StringComparison.Ordinal),
                    LoopbackTypeB = (a_ev["Channel-Name"] ?? "").EndsWith("-b", StringComparison.Ordinal),
                    OriginalCallerUuid = a_ev["variable_xcc_original_caller_uuid"],
                    OtherLoopbackUuid = a_ev["variable_other_loopback_leg_uuid"],
                };
            ToLine(key, args);
        }

        /// <summary>
        /// Returns null when the UUID header is missing, so LegInfoOther is null for events without
        /// an other leg.
        /// </summary>
        private static LegInfo LegInfoFrom(EslMessage a_ev, string a_prefix, string a_uuidHeader)
        {
            string uuid = a_ev[a_uuidHeader];
            if (string.IsNullOrEmpty(uuid))
                return null;
            return new LegInfo
            {
                Uuid = uuid,
                Direction = string.Equals(a_ev[a_prefix == "Caller-" ? "Call-Direction" : a_prefix + "Direction"], "inbound", StringComparison.OrdinalIgnoreCase)
                    ? CallDirection.Inbound : CallDirection.Outbound,
                CallerIDName = a_ev[a_prefix + "Caller-ID-Name"],
                CallerIDNumber = a_ev[a_prefix + "Caller-ID-Number"],
                CalleeIDName = a_ev[a_prefix + "Callee-ID-Name"],
                CalleeIDNumber = a_ev[a_prefix + "Callee-ID-Number"],
            };
        }

        /// <summary>
        /// The message picks the args type; the fields common to all types are filled after the
        /// switch.
        /// </summary>
        private CallLegEventArgs CreateLegArgs(CallLegMsg a_msg, EslMessage a_ev)
        {
            CallLegEventArgs args;
            switch (a_msg)
            {
                case CallLegMsg.Create:
                    args = new CallLegCreateEventArgs
                    {
                        SipCallId = a_ev["variable_sip_call_id"],
                        DiversionHeader = a_ev["variable_sip_h_Diversion"],
                        OtherChannelIsLoopBack = (a_ev["Other-Leg-Channel-Name"] ?? "").StartsWith("loopback/", StringComparison.Ordinal),
                    };
                    break;
                case CallLegMsg.Join:
                    args = new CallLegBridgedEventArgs { PartnerIsSoftphone = a_ev["variable_xcc_partner_is_softphone"] == "true" };
                    break;
                case CallLegMsg.LegUpdate:
                    // A '|'-separated list, e.g. "100|200" gives ["100", "200"]; a missing or
                    // empty value gives null.
                    var numbers = a_ev["variable_calberel_post_consultation_transfer_numbers"];
                    args = new CallLegUpdateEventArgs
                    {
                        SipCallId = a_ev["variable_sip_call_id"],
                        BridgeDirection = a_ev["Direction"],
                        PartnerUuid = a_ev["Bridged-To"],
                        PartnerNumber = a_ev["Caller-Callee-ID-Number"],
                        FromNumber = a_ev["variable_sip_from_user"],
                        SentCallerIdNumber = a_ev["variable_xcc_sent_caller_id_number"],
                        IgnoreNumberUpdate = a_ev["variable_xcc_ignore_number_update"] == "true",
                        CallCenterAgentUuid = a_ev["variable_cc_agent_uuid"],
                        CallCenterAgentBridged = !string.IsNullOrEmpty(a_ev["variable_cc_agent_bridged"]),
                        FmcNoOwnLeg = a_ev["variable_xcc_fmc_number"],
                        FmcNoOtherLeg = a_ev["variable_xcc_fmc_number_other_leg"],
                        PostConsultationTransferNumbers = string.IsNullOrEmpty(numbers) ? null : numbers.Split('|').ToList(),
                    };
                    break;
                case CallLegMsg.Replace:
                    args = new CallLegReplaceEventArgs { SipFromNumber = a_ev["variable_sip_from_user"] };
                    break;
                case CallLegMsg.Forwarding:
                    args = new CallLegForwardingEventArgs { Destination = a_ev["Forward-Destination"] };
                    break;
                case CallLegMsg.VdKitCommands:
                    args = new CallLegCALBERELInfoEventArgs
                    {
                        CALBERELMsg = a_ev["Info-Type"] == "CallForwarding" ? CallLegCALBERELMsg.CallForwarding : CallLegCALBERELMsg.None,
                        Gateway = a_ev["Gateway"],
                        Destination = a_ev["Destination"],
                        DestinationNumber = a_ev["Destination-Number"],
                    };
                    break;
                case CallLegMsg.callMediaBugStart:
                    args = new CallLegMediaBugStartEventArgs { Function = a_ev["Media-Bug-Function"], IsMusicOnHold = IsMoh(a_ev) };
                    break;
                case CallLegMsg.MohStop:
                case CallLegMsg.callMediaBugStop:
                    args = new CallLegMediaBugStopEventArgs { Function = a_ev["Media-Bug-Function"], IsMusicOnHold = IsMoh(a_ev) };
                    break;
                case CallLegMsg.CallQualityInfo:
                    // Values that are missing or do not parse become 0.
                    int.TryParse(a_ev["Source0-Jitter"], out int jitter);
                    int.TryParse(a_ev["Source0-Lost"], out int lost);
                    args = new CallLegRtcpMessageEventArgs { Jitter = jitter, AvgPackageLost = lost };
                    break;
                default:
                    args = new CallLegEventArgs();
                    break;
            }
            args.CallLegMsg = a_msg;
            args.LegInfo = LegInfoFrom(a_ev, "Caller-", "Unique-ID");
            args.LegInfoOther = LegInfoFrom(a_ev, "Other-Leg-", "Other-Leg-Unique-ID");
            args.IsLoopback = (a_ev["Channel-Name"] ?? "").StartsWith("loopback/", StringComparison.Ordinal);
            args.RoutedInternal = a_ev["variable_xcc_routed_internal"] == "true";
            // For an event without Event-Sequence each call takes a new counter value, so the
            // MohStop and its duplicate callMediaBugStop get different numbers.
            args.Sequence = NextSequence(a_ev);
            return args;
        }

        /// <summary>
        /// True only for a displace whose target contains "moh" in any case.
        /// </summary>
        private static bool IsMoh(EslMessage a_ev)
            => a_ev["Media-Bug-Function"] == "displace" && (a_ev["Media-Bug-Target"] ?? "").IndexOf("moh", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>To the calls registered on the event's leg, else to those on its other leg.</summary>
        private void DispatchLegEvent(CallLegMsg a_msg, EslMessage a_ev)
        {
            string uuid = a_ev["Unique-ID"];
            // The event's own leg is tried first, then its other leg; when neither has calls,
            // nothing is built or sent.
            if (!TryGetEntriesByLegUuid(uuid, out var entries) && !TryGetEntriesByLegUuid(a_ev["Other-Leg-Unique-ID"], out entries))
                return;
            var args = CreateLegArgs(a_msg, a_ev);
            foreach (var entry in entries)
                Guarded(() => entry.Action?.Invoke(this, args));
            // After the destroy reached the calls, the event's own leg is unregistered, even when
            // the calls were found through the other leg.
            if (a_msg == CallLegMsg.Destroy)
                DeleteLeg(uuid);
        }
    }
}
