/*
 * Drives the FreeSWITCH SessionControl singleton against an in-process EventSocketServer on a
 * per-test loopback port. The tests cover connection, authentication, API commands, background
 * jobs, gateway configuration, call and line events, and reconnection. Each test starts a server,
 * registers any gateways, then starts the session. Leg-control events and each gateway's events go
 * into blocking collections, which the Next helpers drain with a ten-second wait, while m_order
 * keeps the arrival order across both streams. Dispose unhooks the handler and tears down the
 * session, gateways and servers, because the singleton outlives each test instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using FreeSwitchStandIn;
using Xunit;

namespace Tests.FreeSwitch
{
    /// <summary>The FreeSWITCH session client against the event-socket stand-in (one class: the session is a singleton).</summary>
    [Collection("FreeSWITCH session")]
    public partial class SessionControlTests : IDisposable
    {
        /// <summary>
        /// Per-take timeout of every wait helper: a helper gives up only after this much silence,
        /// so a stream that keeps delivering unmatched events can hold it longer.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        /// <summary>
        /// xUnit builds a new instance for each test, but this field always refers to the same
        /// shared session, so anything added to it must be removed in Dispose or a finally block.
        /// </summary>
        private readonly SessionControl m_session = SessionControl.Instance;
        /// <summary>
        /// Every leg-control event, connection changes included, in arrival order; NextConnection
        /// and NextConnectionWithin consume from it.
        /// </summary>
        private readonly BlockingCollection<LegEventArgs> m_legControl = new BlockingCollection<LegEventArgs>();
        /// <summary>
        /// Filled by both the leg-control and the gateway handlers, so a test can see which kind of
        /// event arrived first.
        /// </summary>
        private readonly ConcurrentQueue<string> m_order = new ConcurrentQueue<string>();
        private readonly List<EventSocketServer> m_servers = new List<EventSocketServer>();
        private readonly List<string> m_gateways = new List<string>();
        /// <summary>
        /// Chosen once per instance; a server started again with StartServer listens on the same
        /// port, which is what lets the session reconnect in the last test.
        /// </summary>
        private readonly int m_port = FreePort();

        public SessionControlTests()
        {
            // Subscribing in the constructor, before any test starts the session, ensures the
            // first connection event is not missed.
            m_session.LegControlEvent += OnLegControl;
        }

        public void Dispose()
        {
            // The handler must come off the singleton first; otherwise later tests would keep
            // filling this instance's collections.
            m_session.LegControlEvent -= OnLegControl;
            m_session.Stop();
            m_gateways.ForEach(m_session.DeleteGateway);
            m_servers.ForEach(s => s.Stop());
        }

        private void OnLegControl(object a_sender, LegEventArgs a_args)
        {
            // A connection event with IsUp true is recorded as "up"; a down connection or any
            // other event falls back to its ToString() text, which these tests never compare.
            m_order.Enqueue((a_args as FreeSwitchStatusConnectionEventArgs)?.IsUp == true ? "up" : a_args.ToString());
            m_legControl.Add(a_args);
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system pick a free loopback port; the listener is stopped
            // at once and only the number is kept for the server and the session.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private EventSocketServer StartServer(string a_password = "secret")
        {
            // The password given here is the one the server accepts; StartSession passes its own,
            // so passing different values exercises refusal.
            var server = new EventSocketServer(m_port, a_password);
            server.Start();
            m_servers.Add(server);
            return server;
        }

        private BlockingCollection<GatewayEventArgs> AddGateway(string a_name)
        {
            var events = new BlockingCollection<GatewayEventArgs>();
            // The gateway handler feeds both m_order and the per-gateway collection that Next
            // reads.
            m_session.AddGateway(a_name, new GatewayData((s, e) => { m_order.Enqueue(e.Message.ToString()); events.Add(e); }));
            m_gateways.Add(a_name);
            return events;
        }

        private void StartSession(string a_password = "secret")
            => m_session.Start("", null, "127.0.0.1", m_port, a_password, "", "managedcore");

        private FreeSwitchStatusConnectionEventArgs NextConnection()
        {
            // Discards every event that is not a ConnectionStateChanged connection event; returns
            // null once no event arrives for Wait.
            while (m_legControl.TryTake(out var e, Wait))
                if (e is FreeSwitchStatusConnectionEventArgs c && c.LegControlMsg == LegControlMsg.ConnectionStateChanged)
                    return c;
            return null;
        }

        private static T Next<T>(BlockingCollection<GatewayEventArgs> a_events, Func<T, bool> a_match) where T : GatewayEventArgs
        {
            // Non-matching events are taken and dropped, so a later call cannot see them: if
            // ConfigurationWritten arrived before the gateway's status-up event, waiting for
            // status first would discard it and the second wait would time out.
            while (a_events.TryTake(out var e, Wait))
                if (e is T t && a_match(t))
                    return t;
            return null;
        }

        private static AsyncCmd RunJob(Action<AsyncCmd> a_send, enumJobType a_type, Action<AsyncCmd> a_setup)
        {
            var done = new BlockingCollection<AsyncCmd>();
            // The completion callback hands the finished command back through done; the same id
            // serves every job because each one is awaited before the next is sent.
            var cmd = new AsyncCmd(a_type, "async-1", (s, c) => done.Add(c));
            // Setup runs before sending so the legs and originate data are already on the command
            // when it goes out.
            a_setup(cmd);
            a_send(cmd);
            Assert.True(done.TryTake(out var result, Wait), "no job result");
            return result;
        }

        [Fact]
        public void Connects_authenticates_and_reports_up_before_the_loaded_sofia_configuration()
        {
            StartServer();
            // The gateway is registered before StartSession so its handler is in place when the
            // session connects and the configuration arrives.
            var gateway = AddGateway("the_xcc");
            StartSession();

            var up = NextConnection();
            Assert.NotNull(up);
            Assert.True(up.IsUp);
            Assert.True(m_session.IsUp);
            Assert.True(m_session.IsWindowsOs);
            var received = Next<GatewayConfigEventArgs>(gateway, e => e.Message == GatewayControlMsg.GatewayConfigurationReceived);
            Assert.NotNull(received);
            Assert.Equal(enumConfigurationType.sofia_configs, received.Type);
            // The first m_order entry being "up" proves the connection event was raised before the
            // gateway's configuration event.
            Assert.Equal("up", m_order.First());
        }

        [Fact]
        public void A_wrong_password_is_refused_and_the_session_stays_down()
        {
            var server = StartServer();
            StartSession("wrong");

            // With a refused password no event may arrive within 1.5 s; the server must have
            // counted a failed authentication and created no channel.
            Assert.Null(NextConnectionWithin(TimeSpan.FromSeconds(1.5)));
            Assert.False(m_session.IsUp);
            Assert.True(server.AuthFailures >= 1);
            Assert.Equal(0, server.Switch.Channels.Count);
        }

        private FreeSwitchStatusConnectionEventArgs NextConnectionWithin(TimeSpan a_time)
            => m_legControl.TryTake(out var e, a_time) ? e as FreeSwitchStatusConnectionEventArgs : null;

        [Fact]
        public void An_api_command_changes_the_switch_and_a_background_job_completes_its_command()
        {
            var server = StartServer();
            StartSession();
            Assert.True(NextConnection()?.IsUp);

            // The session's return value and the server's stored global variable must both reflect
            // the API command.
            Assert.True(m_session.LegControl.SetGlobalVar("external_rtp_ip", "192.0.2.7"));
            Assert.Equal("192.0.2.7", server.Switch.GlobalVars["external_rtp_ip"]);

            string leg = Guid.NewGuid().ToString();
            var made = RunJob(m_session.LegControl.EstablishCallLeg, enumJobType.BridgeSeamless, c =>
            {
                c.SetLegA(leg);
                c.LegAData = new OriginateData("sofia/internal/100@127.0.0.1", "555", "", leg, "");
            });
            Assert.Equal(enumJobResult.Success, made.JobResult);
            Assert.Equal("+OK " + leg, made.JobMessage);
            // The job returns once the leg rings (return_ring_ready); the leg answers after.
            Assert.True(server.Switch.FindChannel(leg).Answered.Task.Wait(TimeSpan.FromSeconds(5)));

            // Dropping a uuid the switch does not know must fail with "-ERR" and leave the
            // existing leg in place.
            var failed = RunJob(m_session.LegControl.DropCall, enumJobType.DropBridge, c => c.SetLegA(Guid.NewGuid().ToString()));
            Assert.Equal(enumJobResult.Error, failed.JobResult);
            Assert.StartsWith("-ERR", failed.JobMessage);
            Assert.NotNull(server.Switch.FindChannel(leg));
        }

        [Fact]
        public void A_call_leg_runs_from_create_to_hangup_as_events_of_its_call()
        {
            var server = StartServer();
            var gateway = AddGateway("trunk");
            StartSession();
            Assert.True(NextConnection()?.IsUp);
            // After this call the test waits for the gateway to report up and then for a
            // successful Gateway configuration write, in that order.
            Assert.True(m_session.LegControl.SetSofiaGateway("trunk", "<profile name=\"trunk\"><gateways/></profile>", "<gateway name=\"GW_trunk\"><param name=\"realm\" value=\"127.0.0.1\"/></gateway>", null, null, new Dictionary<string, string> { { "cnoID", "1" } }));
            Assert.NotNull(Next<GatewayStatusEventArgs>(gateway, e => e.IsUp));
            Assert.NotNull(Next<GatewayConfigEventArgs>(gateway, e => e.Message == GatewayControlMsg.ConfigurationWritten && e.Type == enumConfigurationType.Gateway && e.Success));

            string legA = Guid.NewGuid().ToString(), legB = Guid.NewGuid().ToString();
            var callGuid = Guid.NewGuid();
            var events = new BlockingCollection<CallLegEventArgs>();
            // CallIds ties both leg uuids and the call guid to one handler, which receives the
            // events of either leg.
            m_session.AddCall(new CallIds(legA, legB, callGuid), (s, e) => events.Add(e));

            var a = new OriginateData("sofia/gateway/GW_trunk/100", "100", "", legA, "");
            // E164DestinationNo is what later appears as leg B's CalleeIDNumber in the Join event.
            var b = new OriginateData("sofia/gateway/GW_trunk/200", "100", "Owner", legB, "") { E164DestinationNo = "200" };
            var make = new BlockingCollection<AsyncCmd>();
            var cmd = new AsyncCmd(enumJobType.Call, "make", (s, c) => make.Add(c));
            m_session.LegControl.EstablishCallLegAndGoToDialplan(a, b, cmd, "trunk");
            Assert.True(make.TryTake(out var made, Wait));
            // This two-leg command completes with DONE, where the single-leg jobs above report
            // Success.
            Assert.Equal(enumJobResult.DONE, made.JobResult);

            var seen = new List<CallLegEventArgs>();
            // Collects until a Join is among the events or nothing arrives for Wait; by then the
            // switch must have bridged A to B.
            while (!seen.Any(e => e.CallLegMsg == CallLegMsg.Join) && events.TryTake(out var e, Wait))
                seen.Add(e);
            Assert.Equal(legB, server.Switch.FindChannel(legA).Partner);

            var drop = RunJob(m_session.LegControl.DropCall, enumJobType.DropBridge, c => c.SetLegA(legA));
            Assert.Equal(enumJobResult.Success, drop.JobResult);
            // Dropping leg A must hang up both legs, so collection continues until two Destroy
            // events, one per leg, are seen.
            while (seen.Count(e => e.CallLegMsg == CallLegMsg.Destroy) < 2 && events.TryTake(out var e, Wait))
                seen.Add(e);

            CallLegMsg[] Of(string leg) => seen.Where(e => e.LegInfo.Uuid == leg).Select(e => e.CallLegMsg).ToArray();
            AssertInOrder(Of(legA), CallLegMsg.Create, CallLegMsg.Ringing, CallLegMsg.Active, CallLegMsg.Join, CallLegMsg.Hangup, CallLegMsg.Destroy);
            // Join is reported on leg A only, with leg B as LegInfoOther; at that point leg B gets
            // a LegUpdate instead.
            AssertInOrder(Of(legB), CallLegMsg.Create, CallLegMsg.Ringing, CallLegMsg.Active, CallLegMsg.LegUpdate, CallLegMsg.Hangup, CallLegMsg.Destroy);
            var join = seen.First(e => e.CallLegMsg == CallLegMsg.Join);
            Assert.Equal(legB, join.LegInfoOther.Uuid);
            Assert.Equal("200", join.LegInfoOther.CalleeIDNumber);
            // After both Destroy events the switch holds no channels and the session no longer
            // resolves leg A.
            Assert.Empty(server.Switch.Channels);
            Assert.False(m_session.TryGetEntriesByLegUuid(legA, out _));
        }

        private static void AssertInOrder(CallLegMsg[] a_actual, params CallLegMsg[] a_expected)
        {
            // Greedy subsequence check: i advances only when the next expected message appears, so
            // other messages may come in between. Example: actual Create, Ringing, LegUpdate,
            // Active against expected Create, Ringing, Active ends with i = 3 and passes; actual
            // Create, Active, Ringing ends with i = 2 and fails.
            int i = 0;
            foreach (var msg in a_actual)
                if (i < a_expected.Length && msg == a_expected[i])
                    i++;
            Assert.True(i == a_expected.Length, $"expected {string.Join(",", a_expected)} in order, got {string.Join(",", a_actual)}");
        }

        [Fact]
        public void A_call_for_a_registered_line_reaches_the_line_then_the_call_registered_on_its_legs()
        {
            var server = StartServer();
            var gateway = AddGateway("trunk");
            StartSession();
            Assert.True(NextConnection()?.IsUp);
            Assert.True(m_session.LegControl.SetSofiaGateway("trunk", "<profile name=\"trunk\"><gateways/></profile>", "<gateway name=\"GW_trunk\"/>", null, null, null));
            Assert.NotNull(Next<GatewayStatusEventArgs>(gateway, e => e.IsUp));
            var lineEvents = new BlockingCollection<LineBaseEventArgs>();
            // The line key pairs gateway and number; only calls to that number on that gateway
            // reach this handler.
            m_session.AddLine("trunk;100", (s, e) => lineEvents.Add(e));
            try
            {
                string legA = server.Switch.IncomingCall("trunk", "4711", "100");
                Assert.True(lineEvents.TryTake(out var lineEvent, Wait));
                var incoming = Assert.IsType<LineCreateNewCallEventArgs>(lineEvent);
                Assert.Equal(LineControlMsg.Connected, incoming.Message);
                Assert.Equal("trunk", incoming.GatewayName);
                Assert.Equal(legA, incoming.Uuid);
                Assert.Equal("4711", incoming.SipFromNumber);
                // The line event must already carry leg B's uuid, because the call is registered
                // from it afterwards.
                Assert.False(string.IsNullOrEmpty(incoming.UuidLegB));

                var events = new BlockingCollection<CallLegEventArgs>();
                // The call is registered only after the line event, yet its Join must still
                // arrive, with A as the leg and B as the other.
                m_session.AddCall(new CallIds(incoming.Uuid, incoming.UuidLegB, Guid.NewGuid()), (s, e) => events.Add(e));
                CallLegEventArgs join = null;
                while (join == null && events.TryTake(out var e, Wait))
                    if (e.CallLegMsg == CallLegMsg.Join)
                        join = e;
                Assert.NotNull(join);
                Assert.Equal(legA, join.LegInfo.Uuid);
                Assert.Equal(incoming.UuidLegB, join.LegInfoOther.Uuid);

                // A number with no registered line raises no line event within 500 ms, and its
                // channel is gone from the switch.
                string unrouted = server.Switch.IncomingCall("trunk", "4711", "999");
                Assert.False(lineEvents.TryTake(out _, TimeSpan.FromMilliseconds(500)));
                Assert.Null(server.Switch.FindChannel(unrouted));
            }
            finally
            {
                // Removed even on failure, because the singleton session would otherwise carry the
                // line into later tests.
                m_session.DeleteLine("trunk;100");
            }
        }

        [Fact]
        public void When_the_switch_goes_pending_jobs_fail_and_after_its_restart_the_session_reconnects_and_registers_its_lines_again()
        {
            var server = StartServer();
            StartSession();
            Assert.True(NextConnection()?.IsUp);
            m_session.AddLine("trunk;100", (s, e) => { });
            try
            {
                Assert.Contains("trunk;100", server.Switch.Lines);
                // Calls to 300 are never answered, so the job below is still pending when the
                // server goes down.
                server.Switch.NoAnswerNumbers.Add("300");
                var pending = new BlockingCollection<AsyncCmd>();
                var ringing = new AsyncCmd(enumJobType.Call, "ring", (s, c) => pending.Add(c));
                var a = new OriginateData("sofia/internal/300@127.0.0.1", "100", "", Guid.NewGuid().ToString(), "");
                var b = new OriginateData("sofia/internal/400@127.0.0.1", "100", "", Guid.NewGuid().ToString(), "");
                m_session.LegControl.EstablishCallLegAndGoToDialplan(a, b, ringing, "trunk");

                // Stopping the server must give a down connection event and fail the pending job
                // with a "connection lost" message.
                server.Stop();
                var down = NextConnection();
                Assert.NotNull(down);
                Assert.False(down.IsUp);
                Assert.False(m_session.IsUp);
                Assert.True(pending.TryTake(out var lost, Wait));
                Assert.Equal(enumJobResult.Error, lost.JobResult);
                Assert.StartsWith("connection lost", lost.JobMessage);

                // A new server on the same m_port: the session reconnects without a second Start
                // and registers its line on the new switch.
                var restarted = StartServer();
                Assert.True(NextConnection()?.IsUp);
                Assert.True(m_session.IsUp);
                Assert.Contains("trunk;100", restarted.Switch.Lines);
            }
            finally
            {
                m_session.DeleteLine("trunk;100");
            }
        }
    }
}
