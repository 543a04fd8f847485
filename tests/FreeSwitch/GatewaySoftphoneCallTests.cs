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
        private const string ClientSdp = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 7000 RTP/AVP 0\r\n";
        private const string ClientConfig = "<configuration interfaceVersion=\"2\"><entry type=\"Enabled\" status=\"ON\"/><entry type=\"FMCDeviceTypes\">4</entry>"
            + "<entry type=\"KeepAliveEnabled\" status=\"ON\"/><entry type=\"CanMute\" supported=\"true\"/><entry type=\"CanSpeaker\" supported=\"true\"/></configuration>";

        /// <summary>The softphone client program: answers the line's requests; once it answered a call it reports it connected.</summary>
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
                    if (request.Action == Action.A_SET_INITIAL_SDP)
                        a_line.SetSoftphoneData(a_client, "request", 0, "xml",
                            new OperationData(request.ID, DataType.None, "", Action.SetAsConnected, a_client).Serialize(), "sp");
                });
            };
            return seen;
        }

        /// <summary>The switch's legs of the softphone's call: its own leg on the B2BUA profile, bridged with the partner's.</summary>
        private static void SwitchLegs(GatewayRig a_rig, string a_partner)
        {
            Assert.StartsWith("+OK", a_rig.Server.Switch.Execute(
                $"originate {{origination_uuid={Own}}}sofia/gw1_B2Bua/+49301234100@127.0.0.1 &bridge({{origination_uuid={Other}}}sofia/gateway/GW_gw1/{a_partner})"));
            Assert.True(GatewaySoftphoneTests.Until(() => a_rig.Server.Switch.FindChannel(Own)?.Partner == Other));
        }

        private static ICall Call(Line a_line, enumCallStates a_state)
        {
            ICall call = null;
            GatewaySoftphoneTests.Until(() => (call = a_line.SnapshotCalls.FirstOrDefault(c => c.State == a_state)) != null);
            Assert.True(call != null, $"no {a_state} call: {string.Join(", ", a_line.SnapshotCalls.Select(c => c.State))}");
            return call;
        }

        [Fact]
        public void Offered_call_is_picked_up_by_the_client_held_and_retrieved_with_music_on_hold_takes_DTMF_and_mute_and_is_blind_transferred()
        {
            using (var peer = new SippPeer("b2bua_profile_incoming.xml", true, 0, null, 1, $"-key own {Own} -key other {Other} -d 1500"))
            using (var rig = new GatewayRig("gw1", peer.Port))
            {
                Assert.NotNull(rig.Start());
                var line = GatewaySoftphoneTests.OpenSoftphoneLine(rig, "+49301234100");
                SwitchLegs(rig, "+4930555");
                var client = Guid.NewGuid();
                var seen = PlayClient(rig, line, client);
                line.OpenSoftphone(client, "pc1", Guid.Empty, ClientConfig, null, "open");

                // Offered by the switch; picked up by the client (the server names it in the thread's context).
                var call = Call(line, enumCallStates.CS_OFFERED);
                Assert.Throws<ArgumentNullException>(() => call.Pickup("no-client"));
                TelThreadContext.SofthoneGuid = client;
                try { call.Pickup("pickup"); }
                finally { TelThreadContext.SofthoneGuid = null; }
                Call(line, enumCallStates.CS_CONNECTED);
                Assert.Contains(seen, s => s.StartsWith($"request {Action.A_SET_INITIAL_SDP} v=0"));

                // Hold: music on hold for the partner (the switch reports the displace on the caller's leg); retrieved: off again.
                call.Hold("hold");
                Call(line, enumCallStates.CS_HELD);
                Assert.Contains("moh", rig.Server.Switch.FindChannel(Other).Vars["displace_target"]);
                call.UnHold("unhold");
                Call(line, enumCallStates.CS_CONNECTED);
                Assert.False(rig.Server.Switch.FindChannel(Other).Vars.ContainsKey("displace_target"));

                // DTMF on the softphone's own leg; mute by the client (the line reports it once the client confirmed).
                call.DialDigits("12#", "dtmf");
                Assert.True(GatewaySoftphoneTests.Until(() => rig.Server.Switch.FindChannel(Own).DtmfSent.Any(d => d.StartsWith("12#"))));
                line.SetFeature(enumFeatures.LSM, enumFeatureStates.On, null, "mute");
                Assert.NotNull(rig.Next(e => e.Kind == TelEventKind.LineFeature && e.Feature == enumFeatures.FeatMute && e.FeatureState == enumFeatureStates.On));
                Assert.Contains(seen, s => s == $"request {Action.Mute} true");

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
        public void Offered_call_is_redirected_to_another_destination()
        {
            using (var peer = new SippPeer("b2bua_profile_incoming.xml", true, 0, null, 1, $"-key own {Own} -key other {Other} -d 1500"))
            using (var rig = new GatewayRig("gw1", peer.Port))
            {
                Assert.NotNull(rig.Start());
                var line = GatewaySoftphoneTests.OpenSoftphoneLine(rig, "+49301234100");
                SwitchLegs(rig, "+4930555");
                var client = Guid.NewGuid();
                PlayClient(rig, line, client);
                line.OpenSoftphone(client, "pc1", Guid.Empty, ClientConfig, null, "open");

                // The switch's B2BUA profile gets 302 to the destination (sipp ACKs it); the caller's leg learns it; the call goes idle.
                var call = Call(line, enumCallStates.CS_OFFERED);
                Assert.Throws<ArgumentNullException>(() => call.Redirect("+4930777", null));
                call.Redirect("+4930777", "redirect");
                Assert.NotNull(rig.Next(e => e.Kind == TelEventKind.CallState && e.CallState == enumCallStates.CS_DISCONNECTED));
                Assert.True(GatewaySoftphoneTests.Until(() => call.State == enumCallStates.CS_IDLE), "not idle: " + call.State);
                Assert.Equal("+4930777", rig.Server.Switch.FindChannel(Other).Vars["destination_number"]);
                peer.AssertSucceeded(25);
            }
        }
    }
}
