/*
 * Checks the B2BUA's SIP server: answering OPTIONS and SUBSCRIBE over UDP and TCP, releasing its
 * port on stop, repeated and refused starts, protocol spellings, routing an INVITE to the client
 * it names, client creation and deletion, and keep-alive OPTIONS toward its peer. Most tests use a
 * ServerFixture, whose server is already started. Tests needing an unusual protocol create the
 * server on the SipB2Bua singleton under a unique name and delete it again at the end.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CALBEREL.Atlas.SipB2Bua;
using CALBEREL.Atlas.SipB2Bua.Client;
using CALBEREL.Atlas.SipB2Bua.Events;
using Xunit;

namespace Tests.SipB2Bua
{
    [Collection("SipB2Bua")]
    public class SipServerTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StartedServerAnswersOptionsAndSubscribe_StopFreesThePort(bool a_tcp)
        {
            var fixture = new ServerFixture(a_tcp, SippPeer.FreePort());
            try
            {
                // The scenario sends OPTIONS and SUBSCRIBE to the server's port over the chosen
                // transport and checks the answers.
                using (var sipp = new SippPeer("uac_options_subscribe.xml", a_tcp, fixture.Port))
                {
                    sipp.AssertSucceeded();
                }

                var stopped = new Events();
                fixture.Server.Stop(stopped.Add).Wait(5000);
                // Stop reports through its callback, and Started turns false.
                Assert.True(stopped.WaitFor<StopEventArgs>().Stopped);
                Assert.False(fixture.Server.Started);
                // the listener is gone: the port can be bound again
                if (a_tcp) { var l = new TcpListener(IPAddress.Loopback, fixture.Port); l.Start(); l.Stop(); }
                else { new UdpClient(new IPEndPoint(IPAddress.Loopback, fixture.Port)).Close(); }
            }
            finally { fixture.Dispose(); }
        }

        [Fact]
        public void SecondStartReportsTheRunningServer()
        {
            using (var fixture = new ServerFixture(false, SippPeer.FreePort()))
            {
                // The fixture has already started the server, so a further TryStart still succeeds
                // and reports that it is running.
                Assert.True(fixture.Server.TryStart(out var msg));
                Assert.Equal("SipServer is started!", msg);
            }
        }

        [Fact]
        public void TlsIsNotStarted()
        {
            // Reading SipB2BuaLogging.Once makes sure that type is initialized before the
            // singleton is used; the branch body is empty.
            if (SipB2BuaLogging.Once) { }
            // A unique name keeps this server apart from any other registered on the shared
            // singleton.
            var name = "tls-" + Guid.NewGuid().ToString("N");
            Assert.True(CALBEREL.Atlas.SipB2Bua.SipB2Bua.Instance.TryGenerateSipServer(name, new IPEndPoint(IPAddress.Loopback, SippPeer.FreePort()),
                new IPEndPoint(IPAddress.Loopback, 5061), null, 20, 20000, EnumSipProtocol.TLS, out var server, out var msg), msg);
            // Generation accepts TLS; the refusal comes only from TryStart, which leaves the
            // server stopped.
            Assert.False(server.TryStart(out msg));
            Assert.Equal("\"TLS\" is not supported!", msg);
            Assert.False(server.Started);
            // Deleted from the singleton so the name does not stay registered for later tests.
            CALBEREL.Atlas.SipB2Bua.SipB2Bua.Instance.DeleteSipServer(a => { }, name).Wait(5000);
        }

        /// <summary>The plug-ins' protocol spellings (UDPv4/6, TCPv4/6) give a server on that transport.</summary>
        [Theory]
        [InlineData(EnumSipProtocol.UDPv6, false)]
        [InlineData(EnumSipProtocol.TCPv6, true)]
        public void PlugInProtocolSpellingsStartTheirTransport(EnumSipProtocol a_protocol, bool a_tcp)
        {
            if (SipB2BuaLogging.Once) { }
            var name = "proto-" + Guid.NewGuid().ToString("N");
            var port = SippPeer.FreePort();
            // Both endpoints are loopback IPv4 even for the v6 spellings; the scenario then
            // reaches the server over UDP or TCP as a_tcp says.
            Assert.True(CALBEREL.Atlas.SipB2Bua.SipB2Bua.Instance.TryGenerateSipServer(name, new IPEndPoint(IPAddress.Loopback, port),
                new IPEndPoint(IPAddress.Loopback, SippPeer.FreePort()), null, 20, 20000, a_protocol, out var server, out var msg), msg);
            try
            {
                Assert.True(server.TryStart(out msg), msg);
                using (var sipp = new SippPeer("uac_options_subscribe.xml", a_tcp, port))
                {
                    sipp.AssertSucceeded();
                }
            }
            finally { CALBEREL.Atlas.SipB2Bua.SipB2Bua.Instance.DeleteSipServer(a => { }, name).Wait(5000); }
        }

        [Fact]
        public void InviteGoesToTheClientItNames_OthersAreDropped()
        {
            using (var fixture = new ServerFixture(false, SippPeer.FreePort()))
            {
                // Three clients on one server; the third is deleted before any call is made.
                var alice = fixture.Server.GenerateSipClientAsync("alice", "secret", null, "Alice", 20000).Result;
                var bob = fixture.Server.GenerateSipClientAsync("bob", "secret", null, "Bob", 20000).Result;
                var carol = fixture.Server.GenerateSipClientAsync("carol", "secret", null, "Carol", 20000).Result;
                var aliceEvents = new Events();
                var bobEvents = new Events();
                var carolEvents = new Events();
                alice.OnCall += aliceEvents.Add;
                bob.OnCall += bobEvents.Add;
                carol.OnCall += carolEvents.Add;

                var deleted = new Events();
                fixture.Server.DeleteSipClient(deleted.Add, carol.SipUriStr).Wait(5000);
                Assert.True(deleted.WaitFor<DeleteSipClientEventArgs>().Deleted);
                // Only the two remaining clients are listed, sorted by user so the comparison does
                // not depend on order.
                Assert.Equal(new[] { "alice", "bob" }, fixture.Server.Clients.Select(c => c.SipUser).OrderBy(u => u));

                using (var sipp = new SippPeer("uac_call.xml", false, fixture.Port, "bob"))
                {
                    // The INVITE addresses the second user, so only that client's OnCall fires,
                    // with the caller and the leg uuids from the scenario.
                    var call = bobEvents.WaitFor<CallNewEventArgs>();
                    Assert.Contains("4711", call.From);
                    Assert.Equal(new[] { "leg-b", "leg-a" }, call.Uuids);
                    bob.DropCall(bobEvents.Add, call.ID, EnumRejectCause.Busy).Wait(5000);
                    sipp.AssertSucceeded();
                }
                using (var sipp = new SippPeer("uac_call.xml", false, fixture.Port, "carol"))
                {
                    // An INVITE for the deleted client raises no event within 1.5 s.
                    Assert.False(carolEvents.Any(1500));
                }
                // Any(0) checks without waiting that the first client saw neither call.
                Assert.False(aliceEvents.Any(0));
            }
        }

        [Fact]
        public void GeneratingAnExistingClientReturnsIt_DeletingAnUnknownOneSaysSo()
        {
            using (var fixture = new ServerFixture(false, SippPeer.FreePort()))
            {
                var first = fixture.Server.GenerateSipClientAsync("alice", "secret", null, "Alice", 20000).Result;
                var generated = new Events();
                // Generating an existing user, even with a different password, returns the same
                // client with a "Client exists" message.
                fixture.Server.GenerateSipClient(generated.Add, "alice", "other", null).Wait(5000);
                var again = generated.WaitFor<GenerateSipClientEventArgs>();
                Assert.Same(first, again.Client);
                Assert.StartsWith("Client exists", again.Message);

                var deleted = new Events();
                // Deleting an unknown URI does not fail silently: its message says "not found".
                fixture.Server.DeleteSipClient(deleted.Add, "sip:nobody@127.0.0.1:1").Wait(5000);
                Assert.Contains("not found", deleted.WaitFor<DeleteSipClientEventArgs>().Message);
            }
        }
    }

    [Collection("SipB2Bua")]
    public class SipServerKeepAliveTests
    {
        /// <summary>Keep-alive OPTIONS (10 s after the start): answered brings the connection up, unanswered takes it down.</summary>
        [Fact]
        public void KeepAliveBringsTheConnectionUpWhenAnswered_DownWhenNot()
        {
            // Two fixtures: one whose peer port is the OPTIONS-answering scenario, and one whose
            // peer port nobody listens on.
            using (var sipp = new SippPeer("options_uas.xml", false))
            using (var answered = new ServerFixture(false, sipp.Port))
            using (var unanswered = new ServerFixture(false, SippPeer.FreePort()))
            {
                var upStates = new Events();
                var downStates = new Events();
                answered.Server.OnConnectionState += upStates.Add;
                unanswered.Server.OnConnectionState += downStates.Add;

                // The 16 s wait leaves room for the first keep-alive, sent 10 s after the start,
                // and for its answer or timeout.
                var up = upStates.WaitFor<ConnectionStateEventArgs>(null, 16000);
                Assert.True(up.IsUp);
                Assert.True(up.IsStarted);
                Assert.True(answered.Server.Connected);
                sipp.AssertSucceeded();

                // The unanswered server stays started but goes down with a timeout message.
                var down = downStates.WaitFor<ConnectionStateEventArgs>(null, 16000);
                Assert.False(down.IsUp);
                Assert.True(down.IsStarted);
                Assert.Equal("SIP OPTION - Time Out", down.Message);
            }
        }
    }
}
