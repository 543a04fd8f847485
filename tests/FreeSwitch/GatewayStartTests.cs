/*
 * Starts the SIP gateway pbx through a rig and reads back what it handed to the switch: the SIP
 * profile, the gateway, the dialplan context and the number data sent as a database message. It
 * then checks that repeated config commands are handled and that Stop clears the profile within
 * seconds.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using CALBEREL.Atlas.Telephony.PBX;
using Xunit;

namespace Tests.FreeSwitch
{
    /// <summary>The SIP gateway pbx: start, in service once the switch wrote its configuration, the configuration it writes, stop.</summary>
    [Collection("FreeSWITCH session")]
    public class GatewayStartTests
    {
        [Fact]
        public void Start_writes_profile_gateway_dialplan_and_number_data_goes_in_service_and_stop_removes_the_gateway()
        {
            using (var rig = new GatewayRig())
            {
                Assert.NotNull(rig.Start());
                Assert.Equal(Pbx.PbxState.InService, rig.Pbx.State);

                // Config returns the XML the pbx wrote under a key, or null once it is removed,
                // which the last assertion relies on.
                var profile = XElement.Parse(rig.Config("profile:gw1"));
                Assert.Equal("gw1", (string)profile.Attribute("name"));
                // The profile pulls in the gateway file by X-PRE-PROCESS, and that file's name
                // matches the gateway element GW_gw1 checked below.
                Assert.Equal("external/GW_gw1.conf.xml", (string)profile.Element("gateways").Element("X-PRE-PROCESS").Attribute("data"));
                Assert.Equal("gw1.calberel", (string)profile.Element("domains").Element("domain").Attribute("name"));
                var settings = profile.Element("settings").Elements("param").ToDictionary(p => (string)p.Attribute("name"), p => (string)p.Attribute("value"));
                Assert.Equal("rfc2833", settings["dtmf-type"]);
                Assert.Equal("127.0.0.1", settings["sip-ip"]);
                Assert.Equal("5060", settings["sip-port"]);

                var gateway = XElement.Parse(rig.Config("Gateway"));
                Assert.Equal("GW_gw1", (string)gateway.Attribute("name"));
                var gwParams = gateway.Elements("param").ToDictionary(p => (string)p.Attribute("name"), p => (string)p.Attribute("value"));
                Assert.Equal("127.0.0.1:5080", gwParams["realm"]);
                // cnoID must equal the pbx's XccGwCnoGuid property exactly.
                Assert.Equal((string)rig.Pbx.Properties["XccGwCnoGuid"].Value, gwParams["cnoID"]);

                var context = XElement.Parse(rig.Config("dialplan")).Element("context");
                Assert.Equal("gw1", (string)context.Attribute("name"));
                Assert.Contains(context.Elements("extension"), x => (string)x.Attribute("name") == "unloop");

                // Of all database messages, exactly one carries a CnoData element. Single fails on
                // none and on two.
                var cno = rig.Server.Switch.DbMessages.Select(XElement.Parse).Select(x => x.Element("CnoData")).Single(x => x != null);
                Assert.Equal("49", (string)cno.Attribute("countryCode"));
                Assert.Equal("30", (string)cno.Attribute("areaCode"));
                Assert.Contains("gw1", rig.Server.Switch.RunningProfiles);

                // The settings are read for the configuration dialog each time it opens, also after a cancelled one.
                rig.Pbx.Properties["ConfigCommand"].Value = (int)FsPbx.ConfigCommandType.FmcGetConfig;
                // The same command is written a second time and must be handled again; afterwards
                // the property reads -1.
                rig.Pbx.Properties["ConfigCommand"].Value = (int)FsPbx.ConfigCommandType.FmcGetConfig;
                Assert.Equal(-1, (int)rig.Pbx.Properties["ConfigCommand"].Value);

                var t = DateTime.UtcNow;
                rig.Pbx.Stop();
                // Stop must return in under 10 s and must not wait for the gateway to go.
                Assert.True(DateTime.UtcNow - t < TimeSpan.FromSeconds(10), "stop waited for the gateway to go");
                Assert.Equal(Pbx.PbxState.Off, rig.Pbx.State);
                Assert.DoesNotContain("gw1", rig.Server.Switch.RunningProfiles);
                Assert.Null(rig.Config("profile:gw1"));
            }
        }
    }
}
