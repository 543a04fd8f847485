using System;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX;
using CALBEREL.Atlas.Telephony.SoftphoneXmlLib;
using SpAction = CALBEREL.Atlas.Telephony.SoftphoneXmlLib.Action;
using Tests.SipB2Bua;
using Xunit;

namespace Tests.FreeSwitch
{
    /// <summary>
    /// A softphone line of the SIP gateway pbx (B2BUA on): its SIP user in the switch's directory, its SIP client registering
    /// at the switch's B2BUA profile (sipp) when the softphone is selected, the softphone clients opened and closed with their
    /// keep-alive, the client unregistered when the softphone is deselected.
    /// </summary>
    [Collection("FreeSWITCH session")]
    public class GatewaySoftphoneTests
    {
        internal const string ClientConfig = "<configuration interfaceVersion=\"2\"><entry type=\"Enabled\" status=\"ON\"/>"
            + "<entry type=\"FMCDeviceTypes\">4</entry><entry type=\"KeepAliveEnabled\" status=\"ON\"/></configuration>";

        internal static bool Until(Func<bool> a_condition, int a_seconds = 10)
        {
            for (var until = DateTime.UtcNow.AddSeconds(a_seconds); DateTime.UtcNow < until; Thread.Sleep(50))
                if (a_condition())
                    return true;
            return a_condition();
        }

        /// <summary>Opens a softphone line (every line of a B2BUA gateway is one) and selects its softphone: its SIP client starts.</summary>
        internal static FsFmcLine OpenSoftphoneLine(GatewayRig a_rig, string a_address)
        {
            var line = (FsFmcLine)a_rig.Pbx.AddLine(a_address);
            line.Properties[Prop.LineAddress].Value = a_address;
            line.Properties["XccSoftphonePw"].Value = "secret";
            line.CnoService = a_rig.Cno;
            line.Open(false);
            Assert.True(Until(() => a_rig.Config("user:" + a_address) != null), "no user directory entry");
            line.SetFeature(enumFeatures.FMC_CONTROLL, enumFeatureStates.Enabled, Softphone(true), "sp");
            Assert.True(Until(() => line.StateObject.PhoneState == enumPhoneStates.NowInservice), "SIP client not started: " + line.StateObject.PhoneState);
            return line;
        }

        internal static string Softphone(bool a_on)
        {
            var data = new TelOptions();
            data.SetBool("Softphone", a_on);
            data.SetInt("FmcDeviceFlags", a_on ? 0x0404 : 0);   // ringing on and selected: the desktop softphone
            return data.Options;
        }

        /// <summary>Answers the line's requests to the softphone client as the client program does (with SDP where asked), and reports media connected with the partner's or its own answer.</summary>
        internal static void PlayClient(FsGatewayPbx a_pbx, System.Collections.Concurrent.ConcurrentQueue<string> a_seen)
        {
            a_pbx.OnSoftphoneDataEvent = (lineGuid, eventId, data) =>
            {
                var request = OperationData.Deserialize(data.Item5);
                a_seen.Enqueue(data.Item2 + " " + request.Action);
                if (data.Item2 != "request" || data.Item3 == 0)
                    return;
                var line = a_pbx.Lines.Snapshot.OfType<FsFmcLine>().Single(l => l.LineGuid == lineGuid);
                bool sdp = request.Action == SpAction.MakeCall || request.Action == SpAction.A_SET_INITIAL_SDP;
                System.Threading.Tasks.Task.Run(() =>
                {
                    line.SetSoftphoneData(request.ClientGuid, "response", data.Item3, "xml",
                        new OperationData(request.ID, sdp ? DataType.SDP : DataType.None, sdp ? Sdp : "", request.Action, request.ClientGuid).Serialize(), "r");
                    // Its media flows a moment after its answer (the line's 183 with its SDP has gone out).
                    if (request.Action == SpAction.A_GET_ANSWERED_SDP || request.Action == SpAction.A_SET_INITIAL_SDP)
                    {
                        Thread.Sleep(300);
                        line.SetSoftphoneData(request.ClientGuid, "request", 0, "xml",
                            new OperationData(request.ID, DataType.None, "", SpAction.SetAsConnected, request.ClientGuid).Serialize(), "c");
                    }
                });
            };
        }

        private const string Sdp = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 7000 RTP/AVP 0\r\n";

        [Fact]
        public void Softphone_call_is_made_through_the_sip_client_connected_with_the_partners_answer_and_dropped()
        {
            using (var peer = new SippPeer("b2bua_profile_call.xml", true, 0, null, 20))
            using (var rig = new GatewayRig("gw1", peer.Port))
            {
                var seen = new System.Collections.Concurrent.ConcurrentQueue<string>();
                PlayClient(rig.Pbx, seen);
                Assert.NotNull(rig.Start());
                var line = OpenSoftphoneLine(rig, "+49301234100");
                var client = Guid.NewGuid();
                line.OpenSoftphone(client, "pc1", Guid.Empty, ClientConfig, null, "open");
                Assert.True(Until(() => line.StateObject.PhoneState == enumPhoneStates.InService));

                // Made from the client: the line asks the client for its offer, the SIP client sends the INVITE; the partner's
                // 200 goes to the client, whose media connect makes the call connected.
                var id = Guid.NewGuid();
                TelThreadContext.SofthoneGuid = client;
                line.MakeCall("+4930555", id, "call");
                TelThreadContext.SofthoneGuid = null;
                var call = rig.Next(e => e.Kind == TelEventKind.CallState && e.Call.Guid == id && e.CallState == enumCallStates.CS_DIALING)?.Call;
                Assert.NotNull(call);
                Assert.NotNull(rig.Next(e => e.Kind == TelEventKind.CallState && e.Call == call && e.CallState == enumCallStates.Connected));
                Assert.Equal("+4930555", call.GetNumber(enumCallNumbers.Partner));
                Assert.Equal(new[] { "request MakeCall", "request A_GET_ANSWERED_SDP" }, seen.Take(2).Select(x => x.Replace("AddConfserviceuser", "MakeCall")));

                // Dropped: BYE (the partner answers 200), the client is told, the call goes idle.
                call.Drop("drop");
                Assert.NotNull(rig.Next(e => e.Kind == TelEventKind.CallIdle && e.Call == call));
                Assert.True(Until(() => seen.Contains("request A_DROP_CALL")));
                Assert.Empty(line.SnapshotCalls);
            }
        }

        [Fact]
        public void Incoming_softphone_call_is_offered_answered_on_the_client_and_ends_when_the_caller_hangs_up()
        {
            using (var peer = new SippPeer("b2bua_profile_call.xml", true, 0, null, 20))
            using (var rig = new GatewayRig("gw1", peer.Port))
            {
                var seen = new System.Collections.Concurrent.ConcurrentQueue<string>();
                PlayClient(rig.Pbx, seen);
                Assert.NotNull(rig.Start());
                var line = OpenSoftphoneLine(rig, "+49301234100");
                var client = Guid.NewGuid();
                line.OpenSoftphone(client, "pc1", Guid.Empty, ClientConfig, null, "open");
                Assert.True(Until(() => line.StateObject.PhoneState == enumPhoneStates.InService));

                // The switch's profile calls the line's SIP user: the call is offered with the caller's number.
                using (var caller = new SippPeer("uac_call.xml", true, (int)rig.Pbx.Properties["XccGwB2BuaLocalPort"].Value, "+49301234100"))
                {
                    var call = rig.Next(e => e.Kind == TelEventKind.CallState && e.CallState == enumCallStates.CS_OFFERED)?.Call;
                    Assert.NotNull(call);
                    Assert.True(Until(() => call.GetNumber(enumCallNumbers.Partner) == "4711"), call.GetNumber(enumCallNumbers.Partner));

                    // Answered on the client: the line asks it for its answer, its media connect answers the INVITE (200, ACK).
                    TelThreadContext.SofthoneGuid = client;
                    call.Answer("answer");
                    TelThreadContext.SofthoneGuid = null;
                    Assert.NotNull(rig.Next(e => e.Kind == TelEventKind.CallState && e.Call == call && e.CallState == enumCallStates.Connected));
                    Assert.Contains("request " + SpAction.A_SET_INITIAL_SDP, seen);

                    // The caller hangs up (BYE 3 s after its ACK): the call goes idle.
                    Assert.NotNull(rig.Next(e => e.Kind == TelEventKind.CallIdle && e.Call == call));
                    caller.AssertSucceeded();
                    Assert.True(Until(() => seen.Contains("request " + SpAction.A_DROP_CALL)));
                }
            }
        }

        [Fact]
        public void Softphone_line_writes_its_user_registers_takes_a_client_with_keep_alive_and_unregisters_when_deselected()
        {
            using (var peer = new SippPeer("b2bua_profile_registrar.xml", true, 0, null, 2))
            using (var rig = new GatewayRig("gw1", peer.Port))
            {
                rig.Pbx.SetProperty("SpMobileKeepAliveTimeout", 1, false);   // a system setting, as the server loads it
                Assert.NotNull(rig.Start());
                var line = OpenSoftphoneLine(rig, "+49301234100");

                var user = XElement.Parse(rig.Config("user:+49301234100"));
                Assert.Equal("+49301234100", (string)user.Attribute("id"));
                Assert.Equal("secret", (string)user.Element("params").Element("param").Attribute("value"));
                var own = user.Element("calberel_private");
                Assert.Equal("gw1", (string)own.Element("pbx").Attribute("name"));
                Assert.Equal("+49301234100", (string)own.Element("line").Attribute("name"));
                Assert.Equal("+49301234100@gw1.calberel", (string)own.Element("uri").Attribute("name"));

                // A softphone client opened: the softphone is in service once the SIP client is registered; the client's
                // keep-alive expires and is renewed.
                var client = Guid.NewGuid();
                line.OpenSoftphone(client, "pc1", Guid.Empty, ClientConfig, null, "open");
                Assert.True(Until(() => line.StateObject.PhoneState == enumPhoneStates.InService), $"softphone not in service: {line.StateObject.PhoneState} line {line.StateObject.State}");
                Assert.True(line.SimpleState.IsInservice());
                Thread.Sleep(1100);
                Assert.False(line.IsSoftphoneAlive(client));
                line.SoftphoneKeepAlive(client, null);
                Assert.True(line.IsSoftphoneAlive(client));
                line.CloseSoftphone(client, null);
                Assert.Equal(enumPhoneStates.OutOfService, line.StateObject.PhoneState);
                Assert.Throws<ArgumentOutOfRangeException>(() => line.OpenSoftphone(client, "pc1", Guid.Empty, "<configuration>", null, "open"));

                // Deselected: the SIP client unregisters (sipp checked the digest of the REGISTER and takes the Expires 0).
                line.SetFeature(enumFeatures.FMC_CONTROLL, enumFeatureStates.Disabled, Softphone(false), "sp");
                Assert.True(Until(() => line.StateObject.PhoneState == enumPhoneStates.None));
                peer.AssertSucceeded(25);
            }
        }
    }
}
