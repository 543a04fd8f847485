// FreeSWITCH's configuration in its own XML format (the names of elements and attributes are FreeSWITCH's). Configuration
// files (acl.conf, logfile.conf, opus.conf, switch.conf, conference.conf) and the dialplan come wrapped in <include>, as
// FreeSWITCH's included files are; a sofia profile, gateway, directory domain or user is its own root element.
using System.Xml.Serialization;

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib
{
    /// <summary>name/value pair as FreeSWITCH writes settings: &lt;param name="" value=""/&gt;.</summary>
    public class NameValue
    {
        /// <summary>
        /// Both fields serialize as attributes named name and value. A null field is left out of
        /// the written element, and every NameValue subclass below keeps this shape.
        /// </summary>
        [XmlAttribute] public string name;
        [XmlAttribute] public string value;
    }

    /// <summary>&lt;X-PRE-PROCESS cmd="include" data="..."/&gt;</summary>
    public class XPreProcess
    {
        /// <summary>
        /// cmd and data become the attributes of the X-PRE-PROCESS element. The derived classes
        /// below add no members; they only give each place of use its own type.
        /// </summary>
        [XmlAttribute] public string cmd;
        [XmlAttribute] public string data;
    }

    // ----- acl.conf ----------------------------------------------------------------------------

    [XmlRoot("include")]
    public class acl
    {
        /// <summary>
        /// With no attribute, XmlSerializer writes this field as a child element named
        /// configuration inside the include root. The other configuration fields below work the
        /// same way.
        /// </summary>
        public aclConfiguration configuration;
    }

    public class aclConfiguration
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public string description;
        /// <summary>
        /// Maps the hyphenated network-lists element, which cannot be a C# identifier.
        /// </summary>
        [XmlElement("network-lists")] public aclConfigurationNetworklists networklists;
    }

    public class aclConfigurationNetworklists
    {
        /// <summary>
        /// Without an XmlArray wrapper, each entry is written as a repeated list element directly
        /// under network-lists. When written, all list elements come before all X-PRE-PROCESS
        /// elements, following field order, whatever their order was when read.
        /// </summary>
        [XmlElement("list")] public aclConfigurationNetworklistsList[] list;
        [XmlElement("X-PRE-PROCESS")] public aclConfigurationNetworklistsXPREPROCESS[] XPREPROCESS;
    }

    public class aclConfigurationNetworklistsList
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public string @default;
        [XmlElement("node")] public aclConfigurationNetworklistsListNode[] node;
    }

    public class aclConfigurationNetworklistsListNode
    {
        [XmlAttribute] public string type;
        [XmlAttribute] public string cidr;
    }

    public class aclConfigurationNetworklistsXPREPROCESS : XPreProcess { }

    // ----- dialplan ----------------------------------------------------------------------------

    [XmlRoot("include")]
    public class dialplan
    {
        /// <summary>
        /// Each context becomes a repeated context element directly under include, in array order.
        /// </summary>
        [XmlElement("context")] public dialplanContext[] Items;
    }

    public class dialplanContext
    {
        [XmlAttribute] public string name;
        /// <summary>
        /// Extensions keep array order, which is the order in which FreeSWITCH tries them.
        /// </summary>
        [XmlElement("extension")] public dialplanContextExtension[] Items;
    }

    public class dialplanContextExtension
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public string @continue;
        [XmlElement("condition")] public dialplanContextExtensionCondition[] condition;
    }

    public class dialplanContextExtensionCondition
    {
        [XmlAttribute] public string field;
        [XmlAttribute] public string expression;
        /// <summary>
        /// Values such as never or on-true are passed through as strings. A null leaves the
        /// attribute out, and FreeSWITCH then applies its own default.
        /// </summary>
        [XmlAttribute] public string @break;
        /// <summary>The condition's regex attribute (all, any, xor) over its &lt;regex&gt; children.</summary>
        [XmlAttribute("regex")] public string regex1;
        /// <summary>
        /// Child regex elements each carry their own field and expression. They don't clash with
        /// regex1, because that one is written as an attribute and these as elements.
        /// </summary>
        [XmlElement("regex")] public dialplanContextExtensionConditionRegex[] regex;
        [XmlElement("action")] public dialplanContextExtensionConditionAction[] action;
        /// <summary>
        /// anti-action elements reuse the action attributes through inheritance, so one condition
        /// can hold both lists.
        /// </summary>
        [XmlElement("anti-action")] public dialplanContextExtensionConditionAntiaction[] antiaction;
    }

    public class dialplanContextExtensionConditionRegex
    {
        [XmlAttribute] public string field;
        [XmlAttribute] public string expression;
    }

    public class dialplanContextExtensionConditionAction
    {
        [XmlAttribute] public string application;
        [XmlAttribute] public string data;
        /// <summary>
        /// inline is written as the given string, such as true, and is omitted when null.
        /// </summary>
        [XmlAttribute] public string inline;
    }

    /// <summary>
    /// Adds nothing to the action type, so anti-actions carry application, data and inline as well.
    /// </summary>
    public class dialplanContextExtensionConditionAntiaction : dialplanContextExtensionConditionAction { }

    // ----- directory ---------------------------------------------------------------------------

    /// <summary>A directory domain; calberel_private names the module's PBX (gateway) for it.</summary>
    [XmlRoot("domain")]
    public class domain
    {
        [XmlAttribute] public string name;
        /// <summary>
        /// XmlArray with XmlArrayItem writes a params wrapper holding one param per entry. A null
        /// array leaves the wrapper out, while an empty array writes an empty wrapper.
        /// </summary>
        [XmlArray("params"), XmlArrayItem("param")] public domainParam[] @params;
        [XmlArray("variables"), XmlArrayItem("variable")] public domainVariable[] variables;
        [XmlArray("groups"), XmlArrayItem("group")] public domainGroup[] groups;
        /// <summary>
        /// When set, this is written as a calberel_private element holding a pbx element with a
        /// name attribute.
        /// </summary>
        public domainCalberel_private calberel_private;
    }

    public class domainParam : NameValue { }
    public class domainVariable : NameValue { }

    public class domainGroup
    {
        [XmlAttribute] public string name;
        public domainGroupUsers users;
    }

    public class domainGroupUsers
    {
        /// <summary>
        /// users holds only pre-process include elements, so the user entries themselves come from
        /// the included files.
        /// </summary>
        [XmlElement("X-PRE-PROCESS")] public domainGroupUsersXPREPROCESS[] XPREPROCESS;
    }

    public class domainGroupUsersXPREPROCESS : XPreProcess { }

    public class domainCalberel_private
    {
        public domainCalberel_privatePbx pbx;
    }

    public class domainCalberel_privatePbx
    {
        [XmlAttribute] public string name;
    }

    /// <summary>A directory user; calberel_private names its line, PBX and SIP URI for the module.</summary>
    [XmlRoot("user")]
    public class user
    {
        [XmlAttribute] public string id;
        [XmlArray("params"), XmlArrayItem("param")] public userParam[] @params;
        [XmlArray("variables"), XmlArrayItem("variable")] public userVariable[] variables;
        /// <summary>
        /// Each gateway is written as a gateway element with a name attribute and its param
        /// children directly inside.
        /// </summary>
        [XmlArray("gateways"), XmlArrayItem("gateway")] public userGateway[] gateways;
        public userCalberel_private calberel_private;
    }

    public class userParam : NameValue { }
    public class userVariable : NameValue { }

    public class userGateway
    {
        [XmlAttribute] public string name;
        [XmlElement("param")] public userGatewayParam[] param;
    }

    public class userGatewayParam : NameValue { }

    public class userCalberel_private
    {
        public userCalberel_privateLine line;
        public userCalberel_privatePbx pbx;
        /// <summary>
        /// line, pbx and uri each become an empty element with only a name attribute.
        /// </summary>
        public userCalberel_privateUri uri;
    }

    public class userCalberel_privateLine { [XmlAttribute] public string name; }
    public class userCalberel_privatePbx { [XmlAttribute] public string name; }
    public class userCalberel_privateUri { [XmlAttribute] public string name; }

    // ----- sofia profile and gateway -----------------------------------------------------------

    [XmlRoot("profile")]
    public class profile
    {
        [XmlAttribute] public string name;
        [XmlArray("aliases"), XmlArrayItem("alias")] public profileAlias[] aliases;
        /// <summary>
        /// gateways is a single element, not an array, and it holds one X-PRE-PROCESS.
        /// </summary>
        public profileGateways gateways;
        [XmlArray("domains"), XmlArrayItem("domain")] public profileDomain[] domains;
        [XmlArray("settings"), XmlArrayItem("param")] public profileParam[] settings;
    }

    public class profileAlias { [XmlAttribute] public string name; }

    public class profileGateways
    {
        [XmlElement("X-PRE-PROCESS")] public profileGatewaysXPREPROCESS XPREPROCESS;
    }

    public class profileGatewaysXPREPROCESS : XPreProcess { }

    public class profileDomain
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public string alias;
        [XmlAttribute] public string parse;
    }

    public class profileParam : NameValue { }

    /// <summary>
    /// A gateway is its own root element, not wrapped in include.
    /// </summary>
    [XmlRoot("gateway")]
    public class gateway
    {
        [XmlAttribute] public string name;
        [XmlElement("param")] public gatewayParam[] param;
    }

    public class gatewayParam : NameValue { }

    // ----- logfile.conf ------------------------------------------------------------------------

    [XmlRoot("include")]
    public class log
    {
        public logConfiguration configuration;
    }

    public class logConfiguration
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public string description;
        [XmlArray("settings"), XmlArrayItem("param")] public logConfigurationParam[] settings;
        [XmlArray("profiles"), XmlArrayItem("profile")] public logConfigurationProfile[] profiles;
    }

    public class logConfigurationParam : NameValue { }

    public class logConfigurationProfile
    {
        [XmlAttribute] public string name;
        [XmlArray("settings"), XmlArrayItem("param")] public logConfigurationProfileParam[] settings;
        /// <summary>
        /// mappings holds map entries, each a name/value pair like the settings.
        /// </summary>
        [XmlArray("mappings"), XmlArrayItem("map")] public logConfigurationProfileMap[] mappings;
    }

    public class logConfigurationProfileParam : NameValue { }
    public class logConfigurationProfileMap : NameValue { }

    // ----- opus.conf, switch.conf --------------------------------------------------------------

    [XmlRoot("include")]
    public class opus
    {
        public opusConfiguration configuration;
    }

    public class opusConfiguration
    {
        [XmlAttribute] public string name;
        [XmlArray("settings"), XmlArrayItem("param")] public opusConfigurationParam[] settings;
    }

    public class opusConfigurationParam : NameValue { }

    [XmlRoot("include")]
    public class @switch
    {
        public switchConfiguration configuration;
    }

    public class switchConfiguration
    {
        [XmlAttribute] public string name;
        [XmlArray("settings"), XmlArrayItem("param")] public switchConfigurationParam[] settings;
    }

    public class switchConfigurationParam : NameValue { }

    // ----- conference.conf ---------------------------------------------------------------------

    [XmlRoot("include")]
    public class conference
    {
        public conferenceConfiguration configuration;
    }

    public class conferenceConfiguration
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public string description;
        [XmlArray("caller-controls"), XmlArrayItem("group")] public conferenceConfigurationGroup[] callercontrols;
        /// <summary>
        /// IsNullable = false makes a null entry in the array be skipped instead of being written
        /// as a nil element.
        /// </summary>
        [XmlArray("profiles"), XmlArrayItem("profile", IsNullable = false)] public conferenceConfigurationProfile[] profiles;
    }

    public class conferenceConfigurationGroup
    {
        [XmlAttribute] public string name;
        /// <summary>
        /// control entries repeat directly under their group, with no wrapper element.
        /// </summary>
        [XmlElement("control")] public conferenceConfigurationGroupControl[] control;
    }

    public class conferenceConfigurationGroupControl
    {
        [XmlAttribute] public string action;
        [XmlAttribute] public string digits;
    }

    public class conferenceConfigurationProfile
    {
        [XmlAttribute] public string name;
        [XmlElement("param")] public conferenceConfigurationProfileParam[] param;
    }

    public class conferenceConfigurationProfileParam : NameValue { }
}
