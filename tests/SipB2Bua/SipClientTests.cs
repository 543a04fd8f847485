/*
 * Runs SIP clients of the B2BUA against scripted SippPeer scenarios. The scenarios cover
 * registration with digest, refusal and retry; inbound calls answered, updated, cancelled and
 * redirected; and outbound calls through trying, ringing, in-dialogue requests, busy and cancel. A
 * ServerFixture provides a started server whose second argument is the port of the peer it sends
 * its own requests to, and a free port there means nobody answers. Client commands report through
 * callbacks that are collected in Events and awaited by type or event kind. Each test checks the
 * client's side first and ends with the scenario's AssertSucceeded.
 */
using System;
using CALBEREL.Atlas.SipB2Bua;
using CALBEREL.Atlas.SipB2Bua.Client;
using CALBEREL.Atlas.SipB2Bua.Events;
using Xunit;

namespace Tests.SipB2Bua
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so no two tests sharing "SipB2Bua"
    /// overlap.
    /// </summary>
    [Collection("SipB2Bua")]
    public class SipClientRegistrationTests
    {
        [Fact]
        public void StartRegistersWithDigest_StopUnregisters()
        {
            // The peer is a registrar scenario, so the fixture's server is pointed at its port.
            using (var sipp = new SippPeer("registrar.xml", false))
            using (var fixture = new ServerFixture(false, sipp.Port))
            {
                var client = fixture.Server.GenerateSipClientAsync("alice", "secret", null, "Alice", 20000).Result;
                var states = new Events();
                // Subscribed before Start so the state event raised by registration is captured.
                client.OnConnectionState += states.Add;
                var started = new Events();
                // Both Start's task result and the StartEventArgs callback must report success;
                // the connection counts as up only once the state event says so.
                Assert.True(client.Start(started.Add).Result);
                Assert.True(started.WaitFor<StartEventArgs>().Started);
                var state = states.WaitFor<ConnectionStateEventArgs>();
                Assert.True(state.IsUp, state.Message);
                Assert.True(client.Connected);

                var stopped = new Events();
                // Stop unregisters: the stop callback succeeds, Started turns false and a further
                // state event reports down.
                Assert.True(client.Stop(stopped.Add).Result);
                Assert.True(stopped.WaitFor<StopEventArgs>().Stopped);
                Assert.False(client.Started);
                Assert.False(states.WaitFor<ConnectionStateEventArgs>().IsUp);
                sipp.AssertSucceeded();
            }
        }

        [Fact]
        public void WrongPasswordLeavesTheClientStartedButDown()
        {
            using (var sipp = new SippPeer("registrar.xml", false))
            using (var fixture = new ServerFixture(false, sipp.Port))
            {
                var client = fixture.Server.GenerateSipClientAsync("alice", "wrong", null, "Alice", 20000).Result;
                var states = new Events();
                client.OnConnectionState += states.Add;
                // Start is awaited for at most 5 s and its result is ignored; only the state event
                // is checked.
                client.Start(a => { }).Wait(5000);
                var state = states.WaitFor<ConnectionStateEventArgs>();
                Assert.False(state.IsUp);
                Assert.True(state.IsStarted);
                // A refused REGISTER leaves the client started but down, with a message made of
                // method, reason phrase and status code.
                Assert.Equal("REGISTER Forbidden: 403", state.Message);
                sipp.AssertSucceeded();
            }
        }

        [Fact]
        public void FailedRegistrationIsRetriedAfterTheFailInterval()
        {
            using (var sipp = new SippPeer("registrar_retry.xml", false))
            using (var fixture = new ServerFixture(false, sipp.Port, "example.test"))
            {
                // The extra last argument, 1, is the only difference from the other clients; after
                // the first REGISTER fails with 503, a second state event, this time up, must
                // follow within 4 s.
                var client = fixture.Server.GenerateSipClientAsync("alice", "secret", null, "Alice", 20000, 1).Result;
                var states = new Events();
                client.OnConnectionState += states.Add;
                client.Start(a => { }).Wait(5000);
                Assert.Equal("REGISTER Service Unavailable: 503", states.WaitFor<ConnectionStateEventArgs>().Message);
                Assert.True(states.WaitFor<ConnectionStateEventArgs>(null, 4000).IsUp);
                sipp.AssertSucceeded();
            }
        }

        [Fact]
        public void StartFailsWhileTheServerIsStopped()
        {
            using (var fixture = new ServerFixture(false, SippPeer.FreePort()))
            {
                var client = fixture.Server.GenerateSipClientAsync("alice", "secret", null, "Alice", 20000).Result;
                // The server is stopped before Start, which must then return false and report why
                // in StartEventArgs.
                fixture.Server.Stop(a => { }).Wait(5000);
                var started = new Events();
                Assert.False(client.Start(started.Add).Result);
                var args = started.WaitFor<StartEventArgs>();
                Assert.False(args.Started);
                Assert.Equal("SipServer is not started!", args.Message);
            }
        }
    }

    [Collection("SipB2Bua")]
    public class SipClientInboundCallTests
    {
        /// <summary>INVITE -> CallNew -> InitInboundCall -> PreAnswerCall -> AnswerCall, ACK -> established, then BYE.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InboundCallIsAnsweredAndEndedByEitherSide(bool a_localHangup)
        {
            // A free port serves as the fixture's peer, since here the scenario calls in at
            // fixture.Port and addresses the client's user.
            using (var fixture = new ServerFixture(false, SippPeer.FreePort()))
            {
                var client = fixture.Server.GenerateSipClientAsync("alice", "secret", null, "Alice", 20000).Result;
                var offered = new Events();
                // OnCall is subscribed before the scenario starts, so the CallNew raised by its
                // INVITE is captured.
                client.OnCall += offered.Add;
                using (var sipp = new SippPeer("uac_call.xml", false, fixture.Port, "alice"))
                {
                    var call = offered.WaitFor<CallNewEventArgs>();
                    Assert.Equal(EnumEventArgsType.CallNew, call.Type);
                    Assert.Contains("m=audio 6000", call.SDP);

                    var events = new Events();
                    // InitInboundCall comes first and reports CALL_INITIATED before any pre-answer
                    // or answer is sent.
                    client.InitInboundCall(events.Add, call.ID).Wait();
                    events.WaitFor(EnumEventArgsType.CALL_INITIATED);
                    // The pre-answer carries the extra header line from the list; its report is a
                    // FinalResponse whose message is "SessionProgress".
                    client.PreAnswerCall(events.Add, call.ID, "v=0\r\n", new System.Collections.Generic.List<string> { "X-calberel-spMobile: false" }).Wait();
                    Assert.Equal("SessionProgress", events.WaitFor(EnumEventArgsType.FinalResponse).Message);
                    // The answer's FinalResponse is followed by CallEstablished once the caller's
                    // ACK arrives.
                    client.AnswerCall(events.Add, call.ID, "v=0\r\n").Wait();
                    events.WaitFor(EnumEventArgsType.FinalResponse);
                    var established = (CallEstablishedEventArgs)events.WaitFor(EnumEventArgsType.CallEstablished);
                    // The legs came with the INVITE (CallNew); the ACK names none, so the call keeps them.
                    Assert.Null(established.Uuids);

                    if (a_localHangup)
                    {
                        // A local hang-up sends BYE and reports it as a Cxfr event.
                        client.DropCall(events.Add, call.ID).Wait();
                        Assert.Equal("BYE", events.WaitFor(EnumEventArgsType.Cxfr).Message);
                    }
                    else
                    {
                        // Otherwise the scenario's own BYE ends the call, reported as
                        // CallDroppedEventArgs.
                        var dropped = events.WaitFor(EnumEventArgsType.CallTerminated);
                        Assert.IsType<CallDroppedEventArgs>(dropped);
                    }
                    sipp.AssertSucceeded();
                }
            }
        }

        [Fact]
        public void CallersReInviteUpdatesTheMedia()
        {
            using (var fixture = new ServerFixture(false, SippPeer.FreePort()))
            {
                var client = fixture.Server.GenerateSipClientAsync("alice", "secret", null, "Alice", 20000).Result;
                var offered = new Events();
                client.OnCall += offered.Add;
                using (var sipp = new SippPeer("uac_reinvite.xml", false, fixture.Port, "alice"))
                {
                    var call = offered.WaitFor<CallNewEventArgs>();
                    var events = new Events();
                    client.InitInboundCall(events.Add, call.ID).Wait();
                    // The answer offers its own SDP; the caller's re-INVITE then arrives as
                    // UpdateReceived with the caller's new media port, and the scenario ends the
                    // call.
                    client.AnswerCall(events.Add, call.ID, "v=0\r\nm=audio 7000 RTP/AVP 0\r\n").Wait();
                    var update = events.WaitFor(EnumEventArgsType.UpdateReceived) as CallUpdateEventArgs;
                    Assert.Contains("m=audio 6010", update.SDP);
                    events.WaitFor(EnumEventArgsType.CallTerminated);
                    sipp.AssertSucceeded();
                }
            }
        }

        [Fact]
        public void CallerCancelsWhileItRings()
        {
            using (var fixture = new ServerFixture(false, SippPeer.FreePort()))
            {
                var client = fixture.Server.GenerateSipClientAsync("alice", "secret", null, "Alice", 20000).Result;
                var offered = new Events();
                client.OnCall += offered.Add;
                using (var sipp = new SippPeer("uac_cancel.xml", false, fixture.Port, "alice"))
                {
                    var call = offered.WaitFor<CallNewEventArgs>();
                    var events = new Events();
                    // No answer is ever sent: the caller's CANCEL ends the ringing call with a
                    // CallDropped of "RequestTerminated".
                    client.InitInboundCall(events.Add, call.ID).Wait();
                    Assert.Equal("RequestTerminated", events.WaitFor(EnumEventArgsType.CallDropped).Message);
                    sipp.AssertSucceeded();
                }
            }
        }

        [Fact]
        public void OfferedCallIsRedirected()
        {
            using (var fixture = new ServerFixture(false, SippPeer.FreePort()))
            {
                var client = fixture.Server.GenerateSipClientAsync("alice", "secret", null, "Alice", 20000).Result;
                var offered = new Events();
                client.OnCall += offered.Add;
                using (var sipp = new SippPeer("uac_call.xml", false, fixture.Port, "alice"))
                {
                    var call = offered.WaitFor<CallNewEventArgs>();
                    var events = new Events();
                    // The offered call is redirected without InitInboundCall and ends with
                    // CallRedirected.
                    client.RedirectCall(events.Add, call.ID, "4712").Wait();
                    events.WaitFor(EnumEventArgsType.CallRedirected);
                    sipp.AssertSucceeded();

                    // the call is gone: a second redirect is an error
                    client.RedirectCall(events.Add, call.ID, "4712").Wait();
                    events.WaitFor(EnumEventArgsType.Error);
                }
            }
        }
    }

    [Collection("SipB2Bua")]
    public class SipClientOutboundCallTests
    {
        /// <summary>MakeCall with trying, ringing, established; then re-INVITE, INFO candidate, REFER, and the callee's BYE.</summary>
        [Fact]
        public void OutboundCallRunsItsInDialogueJobs()
        {
            using (var sipp = new SippPeer("uas_call.xml", false))
            using (var fixture = new ServerFixture(false, sipp.Port))
            {
                var client = fixture.Server.GenerateSipClientAsync("alice", "secret", null, "Alice", 20000).Result;
                var events = new Events();
                var id = Guid.NewGuid();
                // The guid passed to MakeCall becomes the call's ID in later events and addresses
                // every in-dialogue command.
                client.MakeCall(events.Add, "0815", "v=0\r\nm=audio 7000 RTP/AVP 0\r\n", id, null, "Alice").Wait();
                events.WaitFor(EnumEventArgsType.Disposed);
                Assert.Equal(id, ((B2BuaCallEventArgs)events.WaitFor(EnumEventArgsType.CallTrying)).ID);
                var ringing = (CallRingingEventArgs)events.WaitFor(EnumEventArgsType.CallRinging);
                // The ringing response's RemotePartyId names the dialled number.
                Assert.Contains("<sip:0815@", ringing.RemotePartyId);
                var established = (CallEstablishedEventArgs)events.WaitFor(EnumEventArgsType.CallEstablished);
                Assert.Contains("m=audio 6002", established.SDP);
                // The established call carries the leg uuids named in the callee's answer, in that
                // order.
                Assert.Equal(new[] { "leg-a", "leg-b" }, established.Uuids);

                // The re-INVITE's result comes back as CallMediaUpdated with the callee's new SDP.
                client.UpdateMedia(events.Add, id, "v=0\r\nm=audio 7002 RTP/AVP 0\r\n").Wait();
                var updated = (CallMediaUpdated)events.WaitFor(EnumEventArgsType.CallMediaUpdated);
                Assert.Contains("m=audio 6004", updated.SDP);

                // The candidate line is sent in-dialogue; the command is done once
                // CALL_CANDIDATE_ADDED is reported.
                client.AddCandidate(events.Add, id, "a=candidate:1 1 UDP 2130706431 127.0.0.1 7002 typ host").Wait();
                events.WaitFor(EnumEventArgsType.CALL_CANDIDATE_ADDED);

                client.TransferCall(events.Add, id, "4713").Wait();
                events.WaitFor(EnumEventArgsType.CallTransferred);

                // The callee then sends BYE, which ends the call as CallDroppedEventArgs.
                Assert.IsType<CallDroppedEventArgs>(events.WaitFor(EnumEventArgsType.CallTerminated));
                sipp.AssertSucceeded();
            }
        }

        [Fact]
        public void BusyCalleeEndsTheCallWithError()
        {
            using (var sipp = new SippPeer("uas_reject.xml", false))
            using (var fixture = new ServerFixture(false, sipp.Port))
            {
                var client = fixture.Server.GenerateSipClientAsync("alice", "secret", null, "Alice", 20000).Result;
                var events = new Events();
                client.MakeCall(events.Add, "0815", "v=0\r\n", Guid.NewGuid(), null, "Alice").Wait();
                // The rejecting callee rings first; the error follows the ringing event.
                events.WaitFor(EnumEventArgsType.CallRinging);
                // the text the softphone call compares to show busy
                Assert.Equal("BusyHere", events.WaitFor(EnumEventArgsType.Error).Message);
                sipp.AssertSucceeded();
            }
        }

        [Fact]
        public void RingingCallIsCancelled()
        {
            using (var sipp = new SippPeer("uas_reject.xml", false))
            using (var fixture = new ServerFixture(false, sipp.Port))
            {
                var client = fixture.Server.GenerateSipClientAsync("alice", "secret", null, "Alice", 20000).Result;
                var events = new Events();
                var id = Guid.NewGuid();
                client.MakeCall(events.Add, "0815", "v=0\r\n", id, null, "Alice").Wait();
                events.WaitFor(EnumEventArgsType.CallRinging);
                // A separate collector keeps the drop command's report apart from the call's own
                // events.
                var dropped = new Events();
                client.DropCall(dropped.Add, id).Wait();
                // Dropping an unanswered call sends CANCEL, and the call itself then ends with an
                // Error of "RequestTerminated".
                Assert.Equal("CANCEL", dropped.WaitFor(EnumEventArgsType.Cxfr).Message);
                Assert.Equal("RequestTerminated", events.WaitFor(EnumEventArgsType.Error).Message);
                sipp.AssertSucceeded();
            }
        }
    }
}
