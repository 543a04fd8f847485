/*
 * Serialises the FreeSWITCH XML library's object graphs through FsXmlLibHelper.ObjectToXmlString
 * and walks the result with LINQ to XML to check names and values. Each test builds the objects,
 * turns them into an XElement through the Xml helper, and looks up elements and attributes by bare
 * name. The cases focus on C# members whose XML name differs: XPREPROCESS, regex1, antiaction,
 * callercontrols, networklists and keyword members escaped with @. A dialplan root comes out as
 * include, and a configuration file comes out as a configuration element inside its wrapper.
 */
using System.Linq;
using System.Xml.Linq;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using Xunit;

namespace Tests.FreeSwitch
{
    /// <summary>The XML library's configuration objects as the XML FreeSWITCH reads.</summary>
    public class ConfigurationXmlTests
    {
        /// <summary>
        /// Fails with the helper's error text when serialisation returns null. Any namespace
        /// declaration is rejected too, because a default namespace would make every bare-name
        /// lookup such as Element("aliases") return null.
        /// </summary>
        private static XElement Xml(object a_config)
        {
            string xml = FsXmlLibHelper.ObjectToXmlString(a_config, out string error);
            Assert.True(xml != null, error);
            Assert.DoesNotContain("xmlns", xml);
            return XElement.Parse(xml);
        }

        [Fact]
        public void A_sofia_profile_its_gateway_and_a_dialplan_serialise_with_freeswitchs_element_and_attribute_names()
        {
            // Every optional part of a sofia profile is filled in once, so each part's element
            // name gets checked.
            var profile = Xml(new profile
            {
                name = "trunk",
                aliases = new[] { new profileAlias { name = "trunk_alias" } },
                gateways = new profileGateways { XPREPROCESS = new profileGatewaysXPREPROCESS { cmd = "include", data = "trunk/*.xml" } },
                domains = new[] { new profileDomain { name = "example.org", alias = "true", parse = "false" } },
                settings = new[] { new profileParam { name = "sip-port", value = "5080" } },
            });
            Assert.Equal("profile", profile.Name.LocalName);
            Assert.Equal("trunk", (string)profile.Attribute("name"));
            Assert.Equal("trunk_alias", (string)profile.Element("aliases").Element("alias").Attribute("name"));
            // The XPREPROCESS member must come out with the hyphenated name X-PRE-PROCESS; here
            // its cmd is include with a glob in data.
            var include = profile.Element("gateways").Element("X-PRE-PROCESS");
            // Comparing value tuples checks several attributes in one assertion; a missing
            // attribute casts to a null string and fails it.
            Assert.Equal(("include", "trunk/*.xml"), ((string)include.Attribute("cmd"), (string)include.Attribute("data")));
            var domain = profile.Element("domains").Element("domain");
            Assert.Equal(("example.org", "true", "false"), ((string)domain.Attribute("name"), (string)domain.Attribute("alias"), (string)domain.Attribute("parse")));
            var param = profile.Element("settings").Element("param");
            Assert.Equal(("sip-port", "5080"), ((string)param.Attribute("name"), (string)param.Attribute("value")));

            // A gateway's params are repeated param elements, so the wanted one is picked by its
            // name attribute rather than by position.
            var gateway = Xml(new gateway { name = "GW_trunk", param = new[] { new gatewayParam { name = "register-transport", value = "tcp" } } });
            Assert.Equal("gateway", gateway.Name.LocalName);
            Assert.Equal("GW_trunk", (string)gateway.Attribute("name"));
            Assert.Equal("tcp", (string)gateway.Elements("param").Single(p => (string)p.Attribute("name") == "register-transport").Attribute("value"));

            // The nesting FreeSWITCH reads is include, then context, extension and condition, with
            // regex, action and anti-action children under the condition.
            var dialplan = Xml(new dialplan
            {
                Items = new[]
                {
                    new dialplanContext
                    {
                        name = "default",
                        Items = new[]
                        {
                            new dialplanContextExtension
                            {
                                // @continue and @break are escaped C# keywords; they still
                                // serialise as plain continue and break attributes.
                                name = "conference", @continue = "true",
                                condition = new[]
                                {
                                    new dialplanContextExtensionCondition
                                    {
                                        // regex1 becomes the condition's regex attribute (all),
                                        // kept apart from the regex array of child elements that
                                        // shares the same XML name.
                                        regex1 = "all", @break = "never",
                                        regex = new[] { new dialplanContextExtensionConditionRegex { field = "destination_number", expression = "^conference$" } },
                                        action = new[] { new dialplanContextExtensionConditionAction { application = "set", data = "a=b", inline = "true" } },
                                        antiaction = new[] { new dialplanContextExtensionConditionAntiaction { application = "hangup" } },
                                    },
                                },
                            },
                        },
                    },
                },
            });
            // The dialplan root serialises as include, not as dialplan.
            Assert.Equal("include", dialplan.Name.LocalName);
            var extension = dialplan.Element("context").Element("extension");
            Assert.Equal("default", (string)dialplan.Element("context").Attribute("name"));
            Assert.Equal(("conference", "true"), ((string)extension.Attribute("name"), (string)extension.Attribute("continue")));
            var condition = extension.Element("condition");
            Assert.Equal(("all", "never"), ((string)condition.Attribute("regex"), (string)condition.Attribute("break")));
            Assert.Equal("^conference$", (string)condition.Element("regex").Attribute("expression"));
            var action = condition.Element("action");
            Assert.Equal(("set", "a=b", "true"), ((string)action.Attribute("application"), (string)action.Attribute("data"), (string)action.Attribute("inline")));
            // The antiaction member is written with FreeSWITCH's hyphenated name anti-action.
            Assert.Equal("hangup", (string)condition.Element("anti-action").Attribute("application"));
        }

        [Fact]
        public void Configuration_files_come_as_freeswitch_configuration_sections_and_an_unset_profile_is_left_out()
        {
            // As the conference line builds it: room for a screen-share profile that stays empty when screen sharing is off.
            var conference = Xml(new conference
            {
                configuration = new conferenceConfiguration
                {
                    name = "conference.conf",
                    callercontrols = new[] { new conferenceConfigurationGroup { name = "default", control = new conferenceConfigurationGroupControl[0] } },
                    profiles = new[] { new conferenceConfigurationProfile { name = "default", param = new[] { new conferenceConfigurationProfileParam { name = "rate", value = "8000" } } }, null },
                },
            });
            // The trailing null in profiles must produce no element, so Assert.Single below finds
            // only the default profile; the empty control array still yields its group element.
            var section = conference.Element("configuration");
            Assert.Equal("conference.conf", (string)section.Attribute("name"));
            Assert.Equal("default", (string)section.Element("caller-controls").Element("group").Attribute("name"));
            // Assert.Single both proves there is exactly one profile and returns it for the rate
            // check.
            var profile = Assert.Single(section.Element("profiles").Elements());
            Assert.Equal("8000", (string)profile.Elements("param").Single(p => (string)p.Attribute("name") == "rate").Attribute("value"));

            // A network list that denies by default and allows one node, checked for the
            // hyphenated network-lists name and the @default keyword member.
            var acl = Xml(new acl
            {
                configuration = new aclConfiguration
                {
                    name = "acl.conf",
                    networklists = new aclConfigurationNetworklists
                    {
                        list = new[] { new aclConfigurationNetworklistsList { name = "event_socket", @default = "deny", node = new[] { new aclConfigurationNetworklistsListNode { type = "allow", cidr = "127.0.0.1/32" } } } },
                    },
                },
            });
            // networklists serialises as network-lists.
            var list = acl.Element("configuration").Element("network-lists").Element("list");
            Assert.Equal(("event_socket", "deny"), ((string)list.Attribute("name"), (string)list.Attribute("default")));
            Assert.Equal("127.0.0.1/32", (string)list.Element("node").Attribute("cidr"));
        }
    }
}
