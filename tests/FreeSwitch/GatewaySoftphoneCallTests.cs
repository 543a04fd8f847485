using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX;
using CALBEREL.Atlas.Telephony.SoftphoneXmlLib;
using Tests.SipB2Bua;
using Xunit;
using Action = CALBEREL.Atlas.Telephony.SoftphoneXmlLib.Action;

namespace Tests.FreeSwitch
{
    /// <summary>
    /// Calls of a softphone line: the switch's B2BUA profile (sipp) offers or takes the SIP call of the line's client, the
    /// stand-in holds the switch's two legs of it (the softphone's own leg bridged with the partner's), the test plays the
    /// softphone client program (it answers each request of the line, with its SDP where asked, and reports the media connected).
    /// </summary>
    [Collection("FreeSWITCH session")]
    public class GatewaySoftphoneCallTests
    {
        private const string Own = "5f0a0000-0000-4000-8000-0000000000a1", Other = "5f0a0000-0000-4000-8000-0000000000b2";
        private const string Own2 = "5f0a0000-0000-4000-8000-0000000000a3", Other2 = "5f0a0000-0000-4000-8000-0000000000b4";
        private const string ClientSdp = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 7000 RTP/AVP 0\r\n";
        private const string ClientConfig = "<configuration interfaceVersion=\"2\"><entry type=\"Enabled\" status=\"ON\"/><entry type=\"FMCDeviceTypes\">4</entry>"
            + "<entry type=\"KeepAliveEnabled\" status=\"ON\"/><entry type=\"CanMute\" supported=\"true\"/><entry type=\"CanSpeaker\" supported=\"true\"/></configuration>";

        /// <summary>The softphone client program: answers the line's requests; it reports a call connected once its media flows.</summary>
        private static ConcurrentQueue<string> PlayClient(GatewayRig a_rig, FsFmcLine a_line, Guid a_client)
        {
            var seen = new ConcurrentQueue<string>();
            a_rig.Pbx.OnSoftphoneDataEvent = (lineGuid, eventId, data) =>
            {
                var request = OperationData.Deserialize(data.Item5);
                seen.Enqueue($"{data.Item2} {request?.Action} {request?.Data}");
                if (data.Item2 != "request" || data.Item3 == 0 || request == null)
                    return;
                bool sdp = request.Action == Action.MakeCall || request.Action == Action.A_SET_INITIAL_SDP || request.Action == Action.A_SET_EARLY_INITIAL_SDP;
                Task.Run(() =>
                {
                    a_line.SetSoftphoneData(a_client, "response", data.Item3, "xml",
                        new OperationData(request.ID, sdp ? DataType.SDP : DataType.None, sdp ? ClientSdp : "", request.Action, a_client).Serialize(), "sp");
                    // Its media flows a moment after it answered an offered call (the line's 183 with its SDP has gone out) or got
                    // the answer of its own call.
                    if (request.Action == Action.A_SET_INITIAL_SDP || request.Action == Action.A_GET_ANSWERED_SDP)
                    {
                        System.Threading.Thread.Sleep(300);
                        a_line.SetSoftphoneData(a_client, "request", 0, "xml",
                            new OperationData(request.ID, DataType.None, "", Action.SetAsConnected, a_client).Serialize(), "sp");
                    }
                });
            };
            return seen;
        }

        /// <summary>The switch's legs of the softphone's call: its own leg on the B2BUA profile, bridged with the partner's.</summary>
        private static void SwitchLegs(GatewayRig a_rig, string a_partner, string a_own = Own, string a_other = Other)
        {
            Assert.StartsWith("+OK", a_rig.Server.Switch.Execute(
                $"originate {{origination_uuid={a_own}}}sofia/gw1_B2Bua/+49301234100@127.0.0.1 &bridge({{origination_uuid={a_other}}}sofia/gateway/GW_gw1/{a_partner})"));
            Assert.True(GatewaySoftphoneTests.Until(() => a_rig.Server.Switch.FindChannel(a_own)?.Partner == a_other));
        }

        /// <summary>sipp as the switch's B2BUA profile: it offers a call from +4930555 (legs Own|Other) 1.5 s after the line registered.</summary>
        private static SippPeer Profile(int a_calls = 1)
            => new SippPeer("b2bua_profile_incoming.xml", true, 0, null, a_calls, $"-key own {Own} -key other {Other} -key own2 {Own2} -key other2 {Other2} -d 1500");

        /// <summary>Starts the gateway, opens the softphone line with a client; returns the call the switch offers it.</summary>
        private static ICall Offered(GatewayRig a_rig, out FsFmcLine a_line, out Guid a_client, out ConcurrentQueue<string> a_seen)
        {
            Assert.NotNull(a_rig.Start());
            a_line = GatewaySoftphoneTests.OpenSoftphoneLine(a_rig, "+49301234100");
            SwitchLegs(a_rig, "+4930555");
            a_client = Guid.NewGuid();
            a_seen = PlayClient(a_rig, a_line, a_client);
            a_line.OpenSoftphone(a_client, "pc1", Guid.Empty, ClientConfig, null, "open");
            return Call(a_line, enumCallStates.CS_OFFERED);
        }

        private static void PickUp(ICall a_call, Guid a_client)
        {
            TelThreadContext.SofthoneGuid = a_client;
            try { a_call.Pickup("pickup"); }
            finally { TelThreadContext.SofthoneGuid = null; }
            Assert.True(GatewaySoftphoneTests.Until(() => a_call.State == enumCallStates.CS_CONNECTED), "not connected: " + a_call.State);
            // The client's SetAsConnected sends the 200; the switch's ACK then establishes the call (Connected once more): a hold
            // before would be undone by it.
            System.Threading.Thread.Sleep(1000);
        }

        private static ICall Call(Line a_line, enumCallStates a_state)
        {
            ICall call = null;
            GatewaySoftphoneTests.Until(() => (call = a_line.SnapshotCalls.FirstOrDefault(c => c.State == a_state)) != null);
            Assert.True(call != null, $"no {a_state} call: {string.Join(", ", a_line.SnapshotCalls.Select(c => c.State))}");
            return call;
        }

        [Fact]
        public void Offered_call_is_picked_up_by_the_client_held_and_retrieved_with_music_on_hold_takes_DTMF_mute_and_speaker_and_is_blind_transferred()
        {
            using (var peer = Profile())
            using (var rig = new GatewayRig("gw1", peer.Port))
            {
                // Offered by the switch; picked up by the client (the server names it in the thread's context).
                var call = Offered(rig, out var line, out var client, out var seen);
                Assert.Throws<ArgumentNullException>(() => call.Pickup("no-client"));
                PickUp(call, client);
                Assert.Contains(seen, s => s.StartsWith($"request {Action.A_SET_INITIAL_SDP} v=0"));

                // Hold: music on hold for the partner (the switch reports the displace on the caller's leg); retrieved: off again.
                call.Hold("hold");
                Call(line, enumCallStates.CS_HELD);
                Assert.Contains("moh", rig.Server.Switch.FindChannel(Other).Vars["displace_target"]);
                call.UnHold("unhold");
                Call(line, enumCallStates.CS_CONNECTED);
                Assert.False(rig.Server.Switch.FindChannel(Other).Vars.ContainsKey("displace_target"));

                // DTMF on the softphone's own leg; mute and speaker by the client (the line reports each once the client confirmed).
                call.DialDigits("12#", "dtmf");
                Assert.True(GatewaySoftphoneTests.Until(() => rig.Server.Switch.FindChannel(Own).DtmfSent.Any(d => d.StartsWith("12#"))));
                line.SetFeature(enumFeatures.LSM, enumFeatureStates.On, null, "mute");
                Assert.NotNull(rig.Next(e => e.Kind == TelEventKind.LineFeature && e.Feature == enumFeatures.FeatMute && e.FeatureState == enumFeatureStates.On));
                Assert.Contains(seen, s => s == $"request {Action.Mute} true");
                line.SetFeature(enumFeatures.AS, enumFeatureStates.On, null, "speaker");
                Assert.NotNull(rig.Next(e => e.Kind == TelEventKind.LineFeature && e.Feature == enumFeatures.FeatSpeaker && e.FeatureState == enumFeatureStates.On));

                // Blind transfer: the partner's leg learns the destination, the client's call is referred there (REFER); the
                // switch then ends the softphone's call (BYE): disconnected towards the destination, idle.
                call.BlindTransfer("+4930777", "blind");
                Assert.NotNull(rig.Next(e => e.Kind == TelEventKind.CallState && e.CallState == enumCallStates.CS_DISCONNECTED));
                Assert.True(GatewaySoftphoneTests.Until(() => call.State == enumCallStates.CS_IDLE), "not idle: " + call.State);
                var partner = rig.Server.Switch.FindChannel(Other).Vars;
                Assert.Equal("+4930777", partner["destination_number"]);
                Assert.Equal("+4930555|+4930777", partner["calberel_post_consultation_transfer_numbers"]);
                peer.AssertSucceeded(25);
            }
        }

        [Fact]
        public void Offered_call_is_redirected_to_another_destination_and_a_call_declined_meanwhile_leaves_the_line()
        {
            using (var peer = Profile())
            using (var rig = new GatewayRig("gw1", peer.Port))
            {
                var call = Offered(rig, out var line, out _, out _);
                int port = (int)rig.Pbx.Properties["XccGwB2BuaLocalPort"].Value;

                // A second offer while the first rings is declined (603): it goes idle and leaves the line.
                using (new SippPeer("uac_call.xml", true, port, "+49301234100"))
                    Assert.NotNull(rig.Next(e => e.Kind == TelEventKind.CallIdle && e.Call != call));
                Assert.Equal(new[] { call }, line.SnapshotCalls);

                // The switch's B2BUA profile gets 302 to the destination (sipp ACKs it); the caller's leg learns it; the call goes idle.
                Assert.Throws<ArgumentNullException>(() => call.Redirect("+4930777", null));
                call.Redirect("+4930777", "redirect");
                Assert.NotNull(rig.Next(e => e.Kind == TelEventKind.CallState && e.CallState == enumCallStates.CS_DISCONNECTED));
                Assert.True(GatewaySoftphoneTests.Until(() => call.State == enumCallStates.CS_IDLE), "not idle: " + call.State);
                Assert.Equal("+4930777", rig.Server.Switch.FindChannel(Other).Vars["destination_number"]);
                peer.AssertSucceeded(25);

                // The next offer is taken.
                using (new SippPeer("uac_call.xml", true, port, "+49301234100"))
                    Call(line, enumCallStates.CS_OFFERED).Drop("drop");
            }
        }

        [Fact]
        public void Picked_up_call_consults_swaps_hold_and_transfers_its_partner_to_the_consulted_one()
        {
            using (var peer = Profile(2))
            using (var rig = new GatewayRig("gw1", peer.Port))
            {
                var call = Offered(rig, out var line, out var client, out var seen);
                PickUp(call, client);

                // Consultation: the call is held, the client makes the consultation call (its INVITE; the switch's legs Own2|Other2).
                SwitchLegs(rig, "+4930777", Own2, Other2);
                var guid = Guid.NewGuid();
                call.Consultation("+4930777", guid, "consult");
                Assert.True(GatewaySoftphoneTests.Until(() => call.State == enumCallStates.CS_HELD), "not held: " + call.State);
                ICall consult = null;
                Assert.True(GatewaySoftphoneTests.Until(() => (consult = line.FindCall(guid))?.State == enumCallStates.CS_CONNECTED), "consultation: " + consult?.State);
                Assert.Contains(seen, s => s.StartsWith($"request {Action.MakeCall}"));

                // Swap hold: the consultation held, the first call back.
                consult.SwapHold(call, "swap");
                Assert.True(GatewaySoftphoneTests.Until(() => consult.State == enumCallStates.CS_HELD && call.State == enumCallStates.CS_CONNECTED), $"swap: {consult.State} {call.State}");
                Assert.Contains("moh", rig.Server.Switch.FindChannel(Other2).Vars["displace_target"]);

                // Consultation transfer: the two partners are connected with each other, the held one without its music.
                call.ConsultationTransfer(consult, "transfer");
                Assert.True(GatewaySoftphoneTests.Until(() => rig.Server.Switch.FindChannel(Other)?.Partner == Other2), "partners not bridged");
                Assert.False(rig.Server.Switch.FindChannel(Other2).Vars.ContainsKey("displace_target"), "music on hold stays");
                Assert.False(GatewaySoftphoneTests.Until(() => consult.State != enumCallStates.CS_HELD, 1), "the music's stop retrieved the transferred call");
                call.Drop("drop");
                consult.Drop("drop2");
                peer.AssertSucceeded(25);
            }
        }

        [Fact]
        public void Consultation_and_its_held_call_become_a_conference_in_the_room_the_server_booked()
        {
            using (var peer = Profile(2))
            using (var rig = new GatewayRig("gw1", peer.Port))
            {
                var call = Offered(rig, out var line, out var client, out _);
                PickUp(call, client);
                SwitchLegs(rig, "+4930777", Own2, Other2);
                var guid = Guid.NewGuid();
                call.Consultation("+4930777", guid, "consult");
                ICall consult = null;
                Assert.True(GatewaySoftphoneTests.Until(() => (consult = line.FindCall(guid))?.State == enumCallStates.CS_CONNECTED), "consultation: " + consult?.State);

                // The server books the ad-hoc room named by the conference call's guid; the module's answer (the members' dial-in
                // numbers) moves the softphone's leg (moderator) and both partners into it; the held call's own leg goes.
                var room = Guid.NewGuid();
                consult.Conference(call, room, "conference");
                var booking = new FsConferenceData { CallGuid = room, DBGuid = room, Subject = "ad-hoc" };
                booking.Members.Add(new FsConferenceData.FsConferenceMemberData { DBGuid = Guid.NewGuid(), CallGuid = Guid.NewGuid(),
                    MemberType = FsConferenceData.FsConferenceMemberData.enumMemberType.Moderator, PossibleFromNumbers = new System.Collections.Generic.List<string> { "+49301234100" },
                    DialInData = new System.Collections.Generic.List<FsConferenceData.FsConferenceDialInEntry> { new FsConferenceData.FsConferenceDialInEntry { Extern = "+4930111", Language = "en" } } });
                ((FsSipPbxLine)new FsSipPbx().AddLine("Conference")).FsInitConference(booking, "book");
                Assert.NotNull(rig.Next(e => e.Kind == TelEventKind.Success && e.Async == "conference"));
                Assert.True(GatewaySoftphoneTests.Until(() => rig.Channels().Where(c => c.Conference == room.ToString()).Select(c => c.Uuid).OrderBy(u => u)
                    .SequenceEqual(new[] { Own2, Other, Other2 }.OrderBy(u => u))), "the softphone's leg and both partners in the room: " + string.Join(",", rig.Channels().Select(c => c.Uuid.Substring(34) + ":" + c.Conference)));
                Assert.Null(rig.Server.Switch.FindChannel(Own));
                Assert.DoesNotContain(rig.Channels(), c => c.Vars.ContainsKey("displace_target"));
                Assert.Equal(enumCallStates.CS_CONFERENCED, consult.State);
                consult.Drop("drop");
                call.Drop("drop2");
                peer.AssertSucceeded(25);
            }
        }
    }
}
