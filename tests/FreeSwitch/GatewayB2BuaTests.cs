using System;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Tests.SipB2Bua;
using Xunit;

namespace Tests.FreeSwitch
{
    /// <summary>
    /// The SIP gateway pbx with its B2BUA on: the B2BUA profile, directory and ACL it writes, its SIP server started on the
    /// gateway's first status up, online or not as the switch's B2BUA profile (sipp) answers the keep-alive OPTIONS.
    /// </summary>
    [Collection("FreeSWITCH session")]
    public class GatewayB2BuaTests
    {
        /// <summary>
        /// Polls every 100 ms and returns true at the first success, or false once the deadline
        /// passes; with zero or negative seconds the condition is never evaluated and the result is
        /// false.
        /// </summary>
        private static bool Until(Func<bool> a_condition, int a_seconds = 25)
        {
            for (var until = DateTime.UtcNow.AddSeconds(a_seconds); DateTime.UtcNow < until; Thread.Sleep(100))
                if (a_condition())
                    return true;
            return false;
        }

        [Fact]
        public void With_the_B2bua_the_gateway_writes_its_B2bua_profile_directory_and_acl_and_stop_removes_the_profile()
        {
            // No sipp peer is started here, so this port is only checked as the profile's
            // sip-port.
            int remotePort = SippPeer.FreePort();
            using (var rig = new GatewayRig("gw1", remotePort))
            {
                rig.Pbx.Properties["XccLocalACLs"].Value = "10.0.0.0/8";
                Assert.NotNull(rig.Start());

                var profile = XElement.Parse(rig.Config("profile:gw1_B2Bua"));
                // A lookup tolerates repeated param names, and Single then fails the test if a
                // name occurs more than once.
                var settings = profile.Element("settings").Elements("param").ToLookup(p => (string)p.Attribute("name"), p => (string)p.Attribute("value"));
                Assert.Equal("127.0.0.1", settings["sip-ip"].Single());
                Assert.Equal(remotePort.ToString(), settings["sip-port"].Single());
                Assert.Equal("gw1_localnet", settings["local-network-acl"].Single());
                Assert.Equal("external/GW_gw1_B2Bua.conf.xml", (string)profile.Element("gateways").Element("X-PRE-PROCESS").Attribute("data"));
                // ToDictionary throws on a duplicate param name, which also fails the test.
                var gateway = XElement.Parse(rig.Config("Gateway:GW_gw1_B2Bua")).Elements("param").ToDictionary(p => (string)p.Attribute("name"), p => (string)p.Attribute("value"));
                // The realm pairs the loopback IP with the local B2BUA port that the rig drew.
                Assert.Equal("127.0.0.1:" + rig.Pbx.Properties["XccGwB2BuaLocalPort"].Value, gateway["realm"]);
                Assert.Equal("tcp", gateway["register-transport"]);
                Assert.Equal("false", gateway["register"]);
                Assert.Contains("gw1_B2Bua", rig.Server.Switch.RunningProfiles);

                var directory = XElement.Parse(rig.Config("Directory"));
                Assert.Equal("gw1.calberel", (string)directory.Attribute("name"));
                Assert.Equal("GW_gw1", directory.Element("variables").Elements("variable").Single(v => (string)v.Attribute("name") == "default_gateway").Attribute("value").Value);
                var group = directory.Element("groups").Element("group");
                Assert.Equal("gw1", (string)group.Attribute("name"));
                Assert.Equal("gw1.calberel/*.xml", (string)group.Element("users").Element("X-PRE-PROCESS").Attribute("data"));

                // The ACL holds the list the profile names: the local networks, the nodes allowed in a "deny" list.
                var list = XElement.Parse(rig.Config("acl")).Element("configuration").Element("network-lists").Element("list");
                Assert.Equal("gw1_localnet", (string)list.Attribute("name"));
                Assert.Equal("deny", (string)list.Attribute("default"));
                Assert.Equal("10.0.0.0/8", (string)list.Element("node").Attribute("cidr"));
                Assert.Equal("allow", (string)list.Element("node").Attribute("type"));

                // The test call records through an api variable that the switch expands.
                Assert.Contains(XElement.Parse(rig.Config("dialplan")).Descendants("action"), x => ((string)x.Attribute("data") ?? "").EndsWith("_testcall.wav'}"));

                // Stop must return well within the rig's 10 s wait and must not block until the
                // gateway goes.
                var t = DateTime.UtcNow;
                rig.Pbx.Stop();
                Assert.True(DateTime.UtcNow - t < TimeSpan.FromSeconds(10), "stop waited for the B2BUA gateway to go");
                Assert.DoesNotContain("gw1_B2Bua", rig.Server.Switch.RunningProfiles);
                Assert.False(rig.Pbx.B2BuaStarted);
            }
        }

        [Fact]
        public void B2bua_server_starts_on_the_gateway_up_and_is_online_when_the_switch_profile_answers_its_keep_alive()
        {
            using (var peer = new SippPeer("options_uas.xml", true))
            using (var rig = new GatewayRig("gw1", peer.Port))
            {
                Assert.NotNull(rig.Start());
                Assert.True(Until(() => rig.Pbx.B2BuaStarted), "B2BUA server not started");
                // The peer's result is checked before the online flag, so the keep-alive has been
                // answered by the time the flag is read.
                peer.AssertSucceeded(20);
                Assert.True(rig.Pbx.B2BuaOnline);
                Assert.Equal("", rig.Pbx.B2BuaStatusMessage);
            }
        }

        [Fact]
        public void B2bua_goes_offline_with_a_status_message_when_the_switch_profile_refuses_its_keep_alive()
        {
            using (var peer = new SippPeer("options_refused.xml", true))
            using (var rig = new GatewayRig("gw1", peer.Port))
            {
                Assert.NotNull(rig.Start());
                Assert.True(Until(() => rig.Pbx.B2BuaStarted), "B2BUA server not started");
                // Offline from the start: wait for the refused keep-alive's message.
                Assert.True(Until(() => !rig.Pbx.B2BuaOnline && rig.Pbx.B2BuaStatusMessage != ""), "B2BUA still online");
                Assert.Equal($"XCC is on [127.0.0.1:{peer.Port}] not available!", rig.Pbx.B2BuaStatusMessage);
                // Going offline leaves the B2BUA server started.
                Assert.True(rig.Pbx.B2BuaStarted);
            }
        }
    }
}
