/*
 * Runs the internal PBX against a local event-socket server and a sipp peer. The constructor sets
 * both PBXs' properties. Start brings up the conference PBX's session before the internal PBX and
 * returns that PBX's session manager. PBX states, service events and session events all go into
 * one blocking queue, which Next reads in arrival order. Tests create, update and delete sessions
 * through the manager and read the events that follow. Dispose stops both PBXs before the peer and
 * the server.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.Internal;
using FreeSwitchStandIn;
using Tests.SipB2Bua;
using Xunit;

namespace Tests.FreeSwitch
{
    /// <summary>
    /// The internal-session PBX (FsInternalPbx) as the server runs it: the conference PBX has the FreeSWITCH session (the
    /// event-socket stand-in) up, the internal PBX writes its profile and starts its SIP server towards the switch's B2BUA
    /// profile (sipp answering on 127.0.0.1).
    /// </summary>
    [Collection("FreeSWITCH session")]
    public class InternalPbxTests : IDisposable
    {
        /// <summary>
        /// Longest wait for each item in Next; a missing event fails the test after 20 s.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
        private readonly EventSocketServer m_switch;
        private SippPeer m_peer;
        private readonly FsSipPbx m_conference = new FsSipPbx();
        private readonly FsInternalPbx m_pbx = new FsInternalPbx();
        /// <summary>
        /// One queue for PBX states and for the manager's service and session events, in arrival
        /// order.
        /// </summary>
        private readonly BlockingCollection<object> m_events = new BlockingCollection<object>();

        public InternalPbxTests()
        {
            // Only the access to SipB2BuaLogging.Once matters here; the branch itself does
            // nothing.
            if (SipB2BuaLogging.Once) { }
            // The server listens on a free port with the password the conference PBX is given
            // below.
            m_switch = new EventSocketServer(SippPeer.FreePort(), "secret");
            m_switch.Start();
            m_conference.Properties["XccStartService"].Value = false;
            m_conference.Properties["EnableRegCfg"].Value = false;
            m_conference.Properties["FreeSwitchHost"].Value = "127.0.0.1";
            m_conference.Properties["FreeSwitchPort"].Value = m_switch.Port;
            m_conference.Properties["FreeSwitchPassword"].Value = "secret";
            m_pbx.Properties["XccB2BuaEnabled"].Value = true;
            m_pbx.Properties["XccGwLocalIP"].Value = "127.0.0.1";
            m_pbx.Properties["XccGwB2BuaLocalIP"].Value = "127.0.0.1";
            // The internal PBX's local B2BUA port is a free port. The remote port is set only in
            // Start, once the peer and its port exist.
            m_pbx.Properties["XccGwB2BuaLocalPort"].Value = SippPeer.FreePort();
            // From the PBX itself only PbxState events are queued.
            m_pbx.OnTelEvent += (s, e) => { if (e.Kind == TelEventKind.PbxState) m_events.Add(e.PbxState); };
        }

        /// <summary>
        /// Stops in dependency order: the internal PBX, then the conference PBX holding the
        /// session, then the peer, then the server. m_peer is null when a test never reached Start.
        /// </summary>
        public void Dispose()
        {
            m_pbx.Stop();
            m_pbx.Dispose();
            m_conference.Stop();
            m_conference.Dispose();
            m_peer?.Dispose();
            m_switch.Stop();
        }

        /// <summary>
        /// Takes queued items until one is a T that matches, and discards every other item it
        /// takes. Tests must therefore ask for events in the order they arrive. Throws
        /// TimeoutException when nothing arrives within Wait.
        /// </summary>
        private T Next<T>(Func<T, bool> a_match = null)
        {
            while (m_events.TryTake(out var e, Wait))
                if (e is T t && (a_match == null || a_match(t)))
                    return t;
            throw new TimeoutException("no " + typeof(T).Name);
        }

        /// <summary>Starts as the server does: the internal PBX once the conference PBX has completed the session's start.</summary>
        private FsInternalSessionManager Start(string a_peerScenario)
        {
            m_peer = new SippPeer(a_peerScenario, true, 0, null, 2);
            m_pbx.Properties["XccGwB2BuaRemotePort"].Value = m_peer.Port;
            m_conference.Start();
            // Polls up to 100 times at 100 ms (about 10 s) for the session to finish starting, and
            // carries on even if it never does.
            for (int i = 0; i < 100 && !SessionControl.Instance.IsStartedComplete; i++)
                Thread.Sleep(100);
            m_pbx.Start();
            // The session manager appears only some time after Start, so it is polled the same way
            // and must exist afterwards.
            for (int i = 0; i < 100 && m_pbx.SessionManager == null; i++)
                Thread.Sleep(100);
            var manager = m_pbx.SessionManager;
            Assert.NotNull(manager);
            // The handlers are attached only once the manager exists, so service events raised
            // before that point are not queued.
            manager.OnServiceStateChanged += (s, e) => m_events.Add(e);
            manager.OnSessionStateChanged += (s, e) => m_events.Add(e);
            return manager;
        }

        [Fact]
        public void SessionIsCreatedUpdatedAndDeletedOnceTheB2BuaLinkIsUp()
        {
            // Sessions are refused until the B2BUA link is up. After that, create, update and
            // delete each raise their events, while a duplicate id or an unknown id throws.
            // Stopping the PBX also stops its switch profile.
            var manager = Start("internal_session_uas.xml");
            var id = Guid.NewGuid();
            // Until the switch's profile answers the SIP server's keep-alive, the service takes no session.
            var early = Assert.Throws<AggregateException>(() => manager.CreateAsync("alice@example.com", "Alice", id, Guid.Empty, null,
                SessionType.AudioVideo, "4711", "v=0\r\n").Wait());
            // Wait wraps the task's failure in an AggregateException, so the real exception is the
            // inner one.
            Assert.IsType<InvalidOperationException>(early.InnerException);

            // PbxState is a flag set, and InService only has to be among the flags.
            Next<Pbx.PbxState>(s => (s & Pbx.PbxState.InService) == Pbx.PbxState.InService);
            Assert.Equal(ServiceState.InService, Next<ServiceEventArgs>().State);
            // The B2BUA profile was written and started (long) before the first keep-alive.
            Assert.Contains("profile:InternalGw", m_switch.Switch.Configs.Keys);
            Assert.Contains("InternalGw", m_switch.Switch.RunningProfiles);

            manager.CreateAsync("alice@example.com", "Alice", id, Guid.Empty, null, SessionType.AudioVideo, "4711", FsInternalPbxSdp).Wait();
            Assert.Equal("alice@example.com", Next<SessionEventArgs>(e => e.EventType == SessionEventType.Connecting).XMPP);
            var connected = Next<ConnectedEventArgs>();
            Assert.Equal(id, connected.ConnectionID);
            // The connected SDP carries the peer's audio port 6002, not the 7000 that was offered.
            Assert.Contains("m=audio 6002", connected.SDP);

            // A connection id is one connection: a second create with it is refused, an unknown one can't be updated.
            Assert.IsType<ApplicationException>(Assert.Throws<AggregateException>(() => manager.CreateAsync("alice@example.com", "Alice", id,
                Guid.Empty, null, SessionType.AudioVideo, "4711", FsInternalPbxSdp).Wait()).InnerException);
            Assert.IsType<ApplicationException>(Assert.Throws<AggregateException>(() => manager.MediaUpdateAsync(Guid.NewGuid(),
                FsInternalPbxSdp, 1).Wait()).InnerException);

            manager.MediaUpdateAsync(id, FsInternalPbxSdp, 7).Wait();
            var update = Next<UpdateEventArgs>();
            // The transaction id 7 passed to the update comes back on its event.
            Assert.Equal(7, update.TransactionID);
            Assert.Contains("m=audio 6004", update.SDP);

            manager.DeleteAsync(id).Wait();
            var gone = Next<DisconnectedEventArgs>();
            Assert.Equal(SessionEndCause.SessionDisconnected, gone.Cause);
            Assert.Equal(SessionType.AudioVideo, gone.Type);
            // The peer's scenario must have run to its end.
            m_peer.AssertSucceeded();
            // Deleting a connection that is gone is no error.
            manager.DeleteAsync(id).Wait();

            m_pbx.Stop();
            // Waits up to about 5 s for the switch to stop the B2BUA profile.
            for (int i = 0; i < 50 && m_switch.Switch.RunningProfiles.Contains("InternalGw"); i++)
                Thread.Sleep(100);
            Assert.DoesNotContain("InternalGw", m_switch.Switch.RunningProfiles);
        }

        [Fact]
        public void RefusedSessionFailsWithTheReasonAndIsGone()
        {
            // When the peer refuses with busy, CreateAsync still completes but raises a failed
            // event with CallError and the reason. The id is then unknown, so an update throws.
            var manager = Start("internal_session_reject.xml");
            Assert.Equal(ServiceState.InService, Next<ServiceEventArgs>().State);
            var id = Guid.NewGuid();
            manager.CreateAsync("bob@example.com", "Bob", id, Guid.Empty, null, SessionType.Screenharing, "4712", FsInternalPbxSdp).Wait();
            var failed = Next<FailedEventArgs>();
            Assert.Equal(id, failed.ConnectionID);
            Assert.Equal(SessionEndCause.CallError, failed.Cause);
            Assert.Contains("Busy", failed.Message);
            m_peer.AssertSucceeded();
            Assert.IsType<ApplicationException>(Assert.Throws<AggregateException>(() => manager.MediaUpdateAsync(id, FsInternalPbxSdp, 1).Wait()).InnerException);
        }

        /// <summary>
        /// The offer used by every create and update: one audio stream on port 7000 with RTP
        /// payload type 0.
        /// </summary>
        private const string FsInternalPbxSdp = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 7000 RTP/AVP 0\r\n";
    }
}
