/*
 * Builds the SIP B2BUA profile and its gateway definition from the "GwB2BuaSetting_*" and
 * "GwB2BuaGateway_*" properties, fills empty values with derived defaults, and serializes both to
 * XML. It also controls SIP packet capture. On Windows it starts and stops windump.exe processes,
 * held in m_tcpDump for the gateway side and m_tcpDumpSp for the B2BUA side. On other systems it
 * sends tcpdump-style arguments through XccSession.SatelliteExchange instead. UpdateSipLogging and
 * EvtOnExitProgram both read and replace the two process fields. A capture that ends with exit
 * code 0 is restarted on the next numbered pcap file, so one capture can span a chain of files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Telefonie;
using XpPbx;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper;
using FsSipPbx;
using CALBEREL.Atlas.SipB2Bua.Server;
using CALBEREL.Atlas.SipB2Bua;
using NSoup.Helpers;
using Prio = CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio;

namespace CALBEREL.Atlas.Telephony.PBX
{
	/// <summary>
	/// Abstract base for gateway PBX types; subclasses get the profile builder and the capture
	/// control, while the constructor adds the gateway and trace properties on top of those from
	/// XccBasePbx.
	/// </summary>
	public abstract class XccGatewayBase : XccBasePbx
	{
		#region class members
		/// <summary>
		/// Running capture process for the gateway-side SIP traffic, or null when none is running;
		/// UpdateSipLogging replaces it and EvtOnExitProgram clears it when the process ends with a
		/// non-zero code.
		/// </summary>
		protected Process m_tcpDump = null;
		/// <summary>
		/// Running capture process for the B2BUA side (a_b2bua true), managed the same way as
		/// m_tcpDump.
		/// </summary>
		protected Process m_tcpDumpSp = null;
		/// <summary>
		/// Interface name passed to windump for B2BUA captures when no loopback interface index is
		/// configured; while null, a B2BUA capture is refused with "No loopback adapter found!".
		/// </summary>
		protected string m_loopBackAdapter = null;
		protected CALBEREL.Atlas.SipB2Bua.SipB2Bua m_b2bua = null;
		protected SipServer m_server = null;
		/// <summary>
		/// Index template for capture file names: GetFile turns "trace.log" into "trace_0.pcap",
		/// and EvtOnExitProgram bumps "_0.pcap" to "_1.pcap" on restart.
		/// </summary>
		private static string s_winDumpReplacer = "_{0}.pcap";
		/// <summary>
		/// B2BUA variant: "trace.log" becomes "trace_SP_0.pcap"; because "_SP_0.pcap" also contains
		/// "_0.pcap", the restart logic using s_winDumpReplacer still finds and bumps the index.
		/// </summary>
		private static string s_winDumpSpReplacer = "_SP_{0}.pcap";

		private string m_b2buaDomainName = null;
		private string m_domain = null;
		private string m_profileName = null;

		/// <summary>
		/// Captures the digits in the last "_&lt;n&gt;.pcap" of an argument string; at least one
		/// character must follow ".pcap", which the closing quote of the -w path provides, e.g. -w
		/// "trace_3.pcap" "filter" yields 3.
		/// </summary>
		private static Regex m_winDumpIndexExpr = new Regex(@"^.+_(\d+)\.pcap.+$");
		/// <summary>
		/// Starts unsignaled and, being auto-reset, releases one waiter per Set before resetting
		/// itself.
		/// </summary>
		protected EventWaitHandle m_stopWaitHanlde = new EventWaitHandle(false, EventResetMode.AutoReset);
		#endregion class members


		#region PROPERTIES

		/// <summary>
		/// Unboxed straight to bool; when false, TryGetB2BuaSofiaProfile returns false with null
		/// outputs.
		/// </summary>
		public bool B2BuaEnabled { get { return (bool)Properties["XccB2BuaEnabled"].Value; } }

		/// <summary>
		/// Cached after the first read; an empty property falls back to "&lt;profile
		/// name&gt;.calberel". Setting null or empty makes the next read resolve it again.
		/// </summary>
		internal string SipB2BuaDomainName {
			get {
				if (string.IsNullOrEmpty(m_b2buaDomainName))
				{
					// get from property
					if (string.IsNullOrEmpty(m_b2buaDomainName = (string)Properties["GwB2BuaDomainName"].Value))
					{
						// set from profle name
						m_b2buaDomainName = SipProfileName + ".calberel";
					}
				}
				return m_b2buaDomainName;
			}
			set {
				m_b2buaDomainName = value;
			}
		}

		/// <summary>
		/// Same lazy caching as SipB2BuaDomainName but read from "GwDomainName"; an empty property
		/// falls back to the profile name plus the same fixed suffix, and the result becomes the
		/// domain name of the built profile.
		/// </summary>
		internal string SipDomainName {
			get {
				if (string.IsNullOrEmpty(m_domain))
				{
					// get from property
					if (string.IsNullOrEmpty(m_domain = (string)Properties["GwDomainName"].Value))
					{
						// set from profle name
						m_domain = SipProfileName + ".calberel";
					}
				}

				return m_domain;
			}
			set {
				m_domain = value;
			}
		}

		/// <summary>
		/// Cached ASCII form of "XccProfileName"; if the conversion yields an empty string it is
		/// recomputed on every read. It feeds the domain fallbacks, the ACL names, the B2BUA
		/// profile name and the Linux log folder.
		/// </summary>
		internal string SipProfileName {
			get {
				if (string.IsNullOrEmpty(m_profileName))
				{
					m_profileName = StringHelper.GetPrettyAsciiString((string)Properties["XccProfileName"].Value, null);
				}
				return m_profileName;
			}
			set {
				m_profileName = value;
			}
		}

		/// <summary>
		/// Example: profile name "gw1" gives "gw1_B2Bua", so the gateway becomes "GW_gw1_B2Bua",
		/// included from "external/GW_gw1_B2Bua.conf.xml".
		/// </summary>
		internal string SipProfileB2BuaName {
			get {
				return SipProfileName + "_B2Bua";
			}
		}

        /// <summary>
        /// Exact, case-sensitive comparison with "true", so "True" counts as disabled; it decides
        /// the ext-rtp-ip placeholder and whether ext-sip-ip is emitted at all.
        /// </summary>
        protected bool StunEnabled { get => (string)Properties["GwB2BuaSetting_stun-enabled"].Value == "true"; }

        #endregion
        /// <summary>
        /// Registers gateway-level network, DTMF, trace and ACL properties with their defaults; the
        /// getters and builders below read them by these names.
        /// </summary>
        public XccGatewayBase( ) : base()
		{
			// string
			PropsPbx.Add(new TelProperty("GwDomainName", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, String.Empty));
			
			// An empty value here is used as the rtp-ip setting and as the last fallback for
			// ext-rtp-ip.
			PropsPbx.Add(new TelProperty("XccGwLocalIP", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, String.Empty));
			PropsPbx.Add(new TelProperty("XccExternalIpAddress", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, String.Empty));
			// Kept as a string; it is copied into rfc2833-pt when that setting is left empty.
			PropsPbx.Add(new TelProperty("XccDtmfPayloadType", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "98"));
			
			// TraceSip
			PropsPbx.Add(new TelProperty("TraceSipEnabled", Property.PropertyType.TYPE_BOOLEAN, Property.PropertyFlag.None, true));
			// Empty means only SIP ports are captured; a non-empty range adds a "portrange" clause
			// to the capture filters.
			PropsPbx.Add(new TelProperty("TraceRTPPortRange", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, ""));
			// Values above 0 become a " -C <n>" rotation option in both the windump and tcpdump
			// arguments; 0 or below omits it.
			PropsPbx.Add(new TelProperty("XccDumpTraceFileSize", Property.PropertyType.TYPE_INT, Property.PropertyFlag.None, 1000));
			
			// Trace
			PropsPbx.Add(new TelProperty("TraceArguments", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, ""));
			// A non-empty TraceArguments or TraceSpArguments replaces the whole generated capture
			// command line, filter and output file included; TraceSpArguments applies only to the
			// B2BUA side.
			PropsPbx.Add(new TelProperty("TraceSpArguments", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, ""));
			PropsPbx.Add(new TelProperty("TraceInterface", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, ""));
			// Interface indexes: 0, the default, means "not set" because UpdateSipLogging compares
			// the value with DefaultValue.
			PropsPbx.Add(new TelProperty("XccGwTraceWinDumpInterface", Property.PropertyType.TYPE_INT, Property.PropertyFlag.None, 0 ));
			PropsPbx.Add(new TelProperty("XccGwTraceWinDumpLoopbackInterface", Property.PropertyType.TYPE_INT, Property.PropertyFlag.None, 0 ));
			// False hides the capture window (CreateNoWindow plus Hidden style).
			PropsPbx.Add(new TelProperty("TraceShowWindow", Property.PropertyType.TYPE_BOOLEAN, Property.PropertyFlag.None, false));

			// A non-empty value makes the ACL settings use the named list "<profile>_localnet"
			// instead of the session or auto defaults.
			PropsPbx.Add(new TelProperty("XccLocalACLs", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, ""));
			PropsPbx.Add(new TelProperty("XccWanV4ACLs", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, ""));
			// Any non-empty value is added as an extra apply-candidate-acl entry, so this default
			// puts "wan_v6.auto" in the profile unless cleared.
			PropsPbx.Add(new TelProperty("XccWanV6ACLs", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "wan_v6.auto"));
			PropsPbx.Add(new TelProperty("XccRegisterACLs", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, ""));
			// When true, external RTP addresses get an "autonat:" prefix.
			PropsPbx.Add(new TelProperty("XccRtpAutonatEnabled", Property.PropertyType.TYPE_BOOLEAN, Property.PropertyFlag.None, true));
		}

		/// <summary>
		/// Returns a fresh list on each call. "GwB2BuaSetting_x" becomes profile setting x and
		/// "GwB2BuaGateway_x" becomes gateway parameter x, so the part after the prefix must not
		/// contain '_' or the entry is skipped. An empty string default asks
		/// TryGetB2BuaSofiaProfile to derive a value.
		/// </summary>
		public List<Property> InitB2BuaSofiaProperties()
		{
			return new List<Property>
			{
                // boolean
                new TelProperty("XccB2BuaEnabled", Property.PropertyType.TYPE_BOOLEAN, Property.PropertyFlag.None, false),
				// int 
				new TelProperty("XccB2BuaKeepAliveInterval", Property.PropertyType.TYPE_INT, Property.PropertyFlag.None, 60),
				new TelProperty("XccB2BuaMaxThreadCount", Property.PropertyType.TYPE_INT, Property.PropertyFlag.None, 0),
				new TelProperty("XccB2BuaSipProtocol", Property.PropertyType.TYPE_INT, Property.PropertyFlag.None, (int)CALBEREL.Atlas.SipB2Bua.EnumSipProtocol.TCPv4),
                new TelProperty("XccB2BuaCallerIdType", Property.PropertyType.TYPE_INT, Property.PropertyFlag.None, (int)CALBEREL.Atlas.SipB2Bua.EnumCallerIdType.RemotePartyId),
				
				// string
				new TelProperty("XccGwB2BuaLocalIP", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, String.Empty),
				new TelProperty("XccGwB2BuaLocalPort", Property.PropertyType.TYPE_INT, Property.PropertyFlag.None, 4898 ),
				new TelProperty("XccGwB2BuaRemotePort", Property.PropertyType.TYPE_INT, Property.PropertyFlag.None, 4899 ),
				
				// boolean
				new TelProperty("GwB2BuaDomainName", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, String.Empty ),
				new TelProperty("GwB2BuaDomainAlias", Property.PropertyType.TYPE_BOOLEAN, Property.PropertyFlag.None, false ),
				new TelProperty("GwB2BuaDomainParse", Property.PropertyType.TYPE_BOOLEAN, Property.PropertyFlag.None, true ),
				
				// SIP profile parameter
				new TelProperty("GwB2BuaSetting_user-agent-string", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "XPhone Call Controller" ),
				new TelProperty("GwB2BuaSetting_stun-enabled", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "false" ),
				new TelProperty("GwB2BuaSetting_stun-auto-disable", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "false" ),
				new TelProperty("GwB2BuaSetting_debug", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "0" ),
				new TelProperty("GwB2BuaSetting_sip-trace", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "no" ),
				new TelProperty("GwB2BuaSetting_sip-capture", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "no" ),
				new TelProperty("GwB2BuaSetting_dialplan", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "XML" ),
				new TelProperty("GwB2BuaSetting_dtmf-type", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "rfc2833" ),
				new TelProperty("GwB2BuaSetting_dtmf-duration", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "100" ),
				new TelProperty("GwB2BuaSetting_rfc2833-pt", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaSetting_inbound-codec-prefs", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "OPUS,PCMU,PCMA,VP8" ),
				new TelProperty("GwB2BuaSetting_outbound-codec-prefs", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "OPUS,PCMU,PCMA,VP8" ),
				new TelProperty("GwB2BuaSetting_hold-music", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "local_stream://moh" ),
				new TelProperty("GwB2BuaSetting_rtp-timer-name", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "none" ),
				new TelProperty("GwB2BuaSetting_rtp-rewrite-timestamps", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "false" ),
				new TelProperty("GwB2BuaSetting_manage-presence", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "false" ),
				new TelProperty("GwB2BuaSetting_inbound-codec-negotiation", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "generous" ),
				new TelProperty("GwB2BuaSetting_inbound-late-negotiation", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "true" ),
				new TelProperty("GwB2BuaSetting_nonce-ttl", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "60" ),
				new TelProperty("GwB2BuaSetting_auth-calls", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "false" ),
				new TelProperty("GwB2BuaSetting_sip-port", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaSetting_rtp-ip", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaSetting_sip-ip", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaSetting_ext-rtp-ip", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaSetting_ext-sip-ip", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaSetting_local-network-acl", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaSetting_apply-candidate-acl", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaSetting_apply-inbound-acl", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaSetting_enable-3pcc", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "true" ),
				new TelProperty("GwB2BuaSetting_inbound-use-callid-as-uuid", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "true" ),
				new TelProperty("GwB2BuaSetting_tls", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "false" ),
				new TelProperty("GwB2BuaSetting_tls-only", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "false" ),
				new TelProperty("GwB2BuaSetting_tls-bind-params", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "transport=tls" ),
				new TelProperty("GwB2BuaSetting_tls-sip-port", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaSetting_tls-passphrase", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaSetting_tls-verify-date", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "true" ),
				new TelProperty("GwB2BuaSetting_tls-verify-depth", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "2" ),
				new TelProperty("GwB2BuaSetting_tls-verify-in-subjects", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaSetting_tls-version", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "tlsv1,tlsv1.1,tlsv1.2" ),
				new TelProperty("GwB2BuaSetting_tls-ciphers", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "ALL:!ADH:!LOW:!EXP:!MD5:@STRENGTH" ),
				new TelProperty("GwB2BuaSetting_inbound-late-negotiation", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "true" ),
				new TelProperty("GwB2BuaSetting_zrtp-passthru", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "true" ),
				new TelProperty("GwB2BuaSetting_nonce-ttl", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "60" ),
				new TelProperty("GwB2BuaSetting_inbound-reg-force-matching-username", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "true" ),
				new TelProperty("GwB2BuaSetting_auth-all-packets", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "false" ),
				new TelProperty("GwB2BuaSetting_ws-binding", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaSetting_caller-id-type", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaSetting_manual-redirect", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "true" ),
				new TelProperty("GwB2BuaSetting_rtcp-audio-interval-msec", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "5000" ),
				new TelProperty("GwB2BuaSetting_rtcp-video-interval-msec", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "5000" ),
				
				// SIP gateway parameter
				new TelProperty("GwB2BuaGateway_username", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "XCC" ),
				new TelProperty("GwB2BuaGateway_password", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaGateway_realm", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaGateway_from-user", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaGateway_from-domain", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaGateway_caller-id-in-from", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "true" ),
				new TelProperty("GwB2BuaGateway_expire-seconds", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "600" ),
				new TelProperty("GwB2BuaGateway_register", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "false" ),
				new TelProperty("GwB2BuaGateway_retry-seconds", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "30" ),
				new TelProperty("GwB2BuaGateway_extension", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "" ),
				new TelProperty("GwB2BuaGateway_extension-in-contact", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "true" ),
				new TelProperty("GwB2BuaGateway_ping", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "30" ),
				new TelProperty("GwB2BuaGateway_ping-monitoring", Property.PropertyType.TYPE_STRING, Property.PropertyFlag.None, "true" )
			};
		}

		/// <summary>
		/// Walks the properties and sorts them by prefix into domain attributes, profile settings
		/// and gateway parameters, then wraps them in profile and gateway objects. It returns false
		/// with both outputs null when the B2BUA is disabled or when any step throws (logged).
		/// </summary>
		public bool TryGetB2BuaSofiaProfile(out profile a_profile, out gateway a_gateway)
		{
			a_profile = null;
			a_gateway = null;

			List<profileAlias> aliases = new List<profileAlias>();
			List<profileDomain> domains = new List<profileDomain>();
			List<profileParam> profileParams = new List<profileParam>();
			List<gatewayParam> gatewayParams = new List<gatewayParam>();
			profileDomain domain = new profileDomain();
			profile profile = null;
			gateway gateway = null;

			if (!B2BuaEnabled)
			{
				return false;
			}

			try
			{
				// Scans the whole property collection by index, so the outcome depends on property
				// names, not on where InitB2BuaSofiaProperties entries sit in it.
				for (int i = 0; i <= Properties.Count; i++)
				{
					// Alias properties are skipped, so profile.aliases is always an empty array.
					if (Properties[i] == null || Properties[i].Name.StartsWith("GwB2BuaAlias")) // currently not supported
					{
						continue;
					}
					else if (Properties[i].Name.StartsWith("GwB2BuaDomain"))
					{
						// Only the two boolean entries map to domain attributes as "true"/"false";
						// "GwB2BuaDomainName" also has this prefix but matches no case, and its
						// value reaches the profile through SipDomainName instead.
						switch (Properties[i].Name)
						{
							case "GwB2BuaDomainAlias":
								domain.alias = ((bool)Properties[i].Value ? "true" : "false");
							break;
							case "GwB2BuaDomainParse":
								domain.parse = ( (bool)Properties[i].Value ? "true" : "false");
							break;
						}
					}
					else if (Properties[i].Name.StartsWith("GwB2BuaSetting"))
					{
						// Example: "GwB2BuaSetting_tls-sip-port" splits into ["GwB2BuaSetting",
						// "tls-sip-port"], giving setting name "tls-sip-port".
						string[] items = Properties[i].Name.Split('_');
						if (items.Length == 2 && !string.IsNullOrEmpty(items[1]))
						{
							profileParam param = new profileParam();
							param.name = items[1];
							param.value = (string)Properties[i].Value;

							// Derived defaults apply only to empty values; any configured value is
							// used verbatim. Names with no case below are emitted with their empty
							// value.
							if (string.IsNullOrEmpty(param.value))
							{
								switch (param.name)
								{
									case "caller-id-type":
										// Maps the B2BUA caller-ID enum to "rpid", "pid" or
										// "none".
										param.value = GetCallerIdType(true);
									break;
									case "sip-port":
										// With defaults this yields "4899", the B2BUA remote port.
										param.value = ((int)Properties["XccGwB2BuaRemotePort"].Value).ToString();
									break;
									case "rtp-ip":
										param.value = (string)Properties["XccGwLocalIP"].Value;
									break;
									case "ext-rtp-ip":
									// Three cases: a configured external IP gives "autonat:<ip>"
									// or "<ip>"; with no IP but STUN enabled, the literal variable
									// text "$${external_rtp_ip}" is written, optionally with the
									// autonat prefix; otherwise the local gateway IP is used.
									string ip = (string)Properties["XccExternalIpAddress"].Value;
									if (!string.IsNullOrWhiteSpace(ip)) {
										param.value = (bool) Properties["XccRtpAutonatEnabled"].Value ? $"autonat:{ip}" : ip;
									} else if (string.IsNullOrWhiteSpace(ip) && StunEnabled) {
										param.value = (bool) Properties["XccRtpAutonatEnabled"].Value ? "autonat:$${external_rtp_ip}" : "$${external_rtp_ip}";
									} else {
										param.value = (string)Properties["XccGwLocalIP"].Value;
									}
									break;
									case "ext-sip-ip":
										if (StunEnabled) {
											continue;
										}
										// Copies the sip-ip setting, which is itself empty by
										// default.
										param.value = (string)Properties["GwB2BuaSetting_sip-ip"].Value;
									break;
									case "rfc2833-pt":
										if (string.IsNullOrEmpty(param.value))
										{
											// Falls back to the gateway DTMF payload type, "98" by
											// default.
											param.value = (string)Properties["XccDtmfPayloadType"].Value;
										}
									break;
									case "local-network-acl":
									case "apply-inbound-acl":
									case "apply-candidate-acl":
										// The same choice applies to all three ACL settings: the
										// profile-specific "<profile>_localnet" list if local ACLs
										// are configured, else the session's IPv4 ACL, else
										// "localnet.auto".
										if (!string.IsNullOrEmpty((string)Properties["XccLocalACLs"].Value))
										{
											param.value = string.Format("{0}_localnet", SipProfileName);
										}
										else if (!string.IsNullOrEmpty(XccSession.LocalIPv4ACL))
										{
											param.value = XccSession.LocalIPv4ACL;
										}
										else
										{
											param.value = "localnet.auto";
										}

										if (param.name == "apply-candidate-acl")
										{
											// WAN IPv4 choice follows the same order: profile list
											// "<profile>_wan_v4", else the session ACL, else
											// "wan_v4.auto".
											profileParam param2 = new profileParam() { name = "apply-candidate-acl", value = "wan_v4.auto" };
											if (!string.IsNullOrEmpty((string)Properties["XccWanV4ACLs"].Value))
											{
												param2.value = string.Format("{0}_wan_v4", SipProfileName);
											}
											else if (!string.IsNullOrEmpty(XccSession.WanIPv4ACL))
											{
												param2.value = XccSession.WanIPv4ACL;
											}
											profileParams.Add(param2);

											if (!string.IsNullOrEmpty((string)Properties["XccWanV6ACLs"].Value))
											{
												profileParam param3 = new profileParam() { name = "apply-candidate-acl", value = (string)Properties["XccWanV6ACLs"].Value };
												profileParams.Add(param3);
											}
										}
										break;
								}
							}

							// Reached for every well-formed setting name except ext-sip-ip with
							// STUN on.
							profileParams.Add(param);
						}
					}
					else if (Properties[i].Name.StartsWith("GwB2BuaGateway") && B2BuaEnabled)
					{
						string[] items = Properties[i].Name.Split('_');
						if (items.Length == 2 && !string.IsNullOrEmpty(items[1]))
						{
							gatewayParam param = new gatewayParam();
							param.name = items[1];
							param.value = (string)Properties[i].Value;
							if (string.IsNullOrEmpty(param.value))
							{
								switch (param.name)
								{
									case "realm":
										// Example: local IP <ip> with the default port gives
										// "<ip>:4898".
										param.value = string.Format("{0}:{1}", ((string)Properties["XccGwB2BuaLocalIP"].Value), (int)Properties["XccGwB2BuaLocalPort"].Value);
									break;
									case "from-domain":	
										param.value = (string)Properties["XccGwB2BuaLocalIP"].Value;
									break;
								}
							}
							gatewayParams.Add(param);
						}
					}
				}

				// ADD SIP register transport property
				gatewayParam transportParam = new gatewayParam();
				transportParam.name = "register-transport";
				if ((int)Properties["XccB2BuaSipProtocol"].Value == (int)EnumSipProtocol.TCPv4)
				{
					transportParam.value = "tcp";
				}
				else
				{
					transportParam.value = "udp";
				}
				gatewayParams.Add(transportParam);

				// The gateway is not embedded in the profile; the profile only carries an
				// "include" directive naming "external/GW_<profile>.conf.xml", and the gateway
				// object is returned separately.
				profile = new profile();
				profile.name = SipProfileB2BuaName;
				profile.aliases = aliases.ToArray();
				domain.name = SipDomainName;
				domains.Add(domain);
				profile.domains = domains.ToArray();
				profile.settings = profileParams.ToArray();
				profileGateways gateways = new profileGateways();
				profileGatewaysXPREPROCESS xpPreProcessForGateways = new profileGatewaysXPREPROCESS();
				xpPreProcessForGateways.cmd = "include";
				xpPreProcessForGateways.data = string.Format("external/{0}.conf.xml", "GW_" + profile.name);
				gateways.XPREPROCESS = xpPreProcessForGateways;
				profile.gateways = gateways;

				gateway = new gateway();
				gateway.name = "GW_" + profile.name;
				gateway.param = gatewayParams.ToArray();

				// Outputs are set only after everything is built, so a throw earlier leaves both
				// null.
				a_profile = profile;
				a_gateway = gateway;

				return true;
			}
			catch (Exception ex)
			{
				Log.Write(Log.FileInfo(), ex);
			}

			return false;
		}

		/// <summary>
		/// Wraps TryGetB2BuaSofiaProfile and serializes both objects with FsXmlLibHelper. Both must
		/// produce a non-null string; otherwise the serializer's error text is logged and false is
		/// returned with null outputs.
		/// </summary>
		public bool TryGetB2BuaSofiaProfileXmlString(out string a_profileXml, out string a_gatewayXml)
		{
			a_profileXml = null;
			a_gatewayXml = null;

			if (!TryGetB2BuaSofiaProfile(out profile blaProfile, out gateway blaGateway))
			{
				Log.Write(Log.FileInfo(), Prio.Error, "Invalid SIP profile!");
				return false;
			}

			try
			{
				string profileXml = null;
				string error = null;
				profileXml = FsXmlLibHelper.ObjectToXmlString(blaProfile, out error);

				string gatewayXml = null;
				string error2 = null;
				gatewayXml = FsXmlLibHelper.ObjectToXmlString(blaGateway, out error2);

				// Checked only after both serializations, so the gateway is serialized even when
				// the profile already failed.
				if (profileXml == null)
				{
					Log.Write(Log.FileInfo(), Prio.Error, "Profile XML string is null! -> " + error);
					return false;
				}

				if (gatewayXml == null)
				{
					Log.Write(Log.FileInfo(), Prio.Error, "Gateway XML string is null! -> " + error2);
					return false;
				}
		
				a_profileXml = profileXml;
				a_gatewayXml = gatewayXml;

				return true;
			}
			catch (Exception ex)
			{
				Log.Write(Log.FileInfo(), ex);
			}
			return false;
		}

		/// <summary>
		/// a_b2bua selects "XccB2BuaCallerIdType" or "XccCallerIdType". RemotePartyId and
		/// PreferdIdentity map to "rpid", the two P-identity values to "pid", and any other value
		/// to "none".
		/// </summary>
		protected string GetCallerIdType(bool a_b2bua = false)
		{
			string callerIdType = "none";
			int c_callerIdType = a_b2bua ? (int)Properties["XccB2BuaCallerIdType"].Value : (int)Properties["XccCallerIdType"].Value;
			switch (c_callerIdType)
			{
				case (int)EnumCallerIdType.RemotePartyId:
				case (int)EnumCallerIdType.PreferdIdentity:
					callerIdType = "rpid";
				break;
				case (int)EnumCallerIdType.P_Asserted_Identity:
				case (int)EnumCallerIdType.P_Preferred_Identity:
					callerIdType = "pid";
				break;
			}

			return callerIdType;
		}

		/// <summary>
		/// Only the two TCP values pass through; every other value, UDPv6 included, returns UDPv4.
		/// </summary>
		protected EnumSipProtocol GetB2BuaSipProtocol()
		{

			switch ((int)Properties["XccB2BuaSipProtocol"].Value)
			{
				case (int)EnumSipProtocol.TCPv4:
					return EnumSipProtocol.TCPv4;
				case (int)EnumSipProtocol.TCPv6:
					return EnumSipProtocol.TCPv6;
				default:
					return EnumSipProtocol.UDPv4;
			}
		}

		/// <summary>
		/// Starts or stops the capture for one side; a_level 0 requests capture and any other value
		/// only stops it. The non-Windows branch hands the request to the satellite and returns,
		/// while the Windows branch manages a local windump process and stores it in the matching
		/// field.
		/// </summary>
		protected void UpdateSipLogging(string a_file, int a_level, bool a_b2bua = false)
		{
			if (!XccSession.IsWindowsOs)
			{
				Log.Write(Log.FileInfo(), Prio.Critical, $"Is a linux connection!");

				// For example, "GW_WPCAP_main.log" becomes "GW_main_0.pcap", written under
				// /var/log/freeswitch/<profile>.
				string fileName = GetTcpDumpFileName(a_file, a_b2bua);
				var filePath = "/var/log/freeswitch/" + SipProfileName;

				string commandArguments = string.Empty;
				// Arguments are sent only for level 0 with tracing enabled and a file name; in
				// every other case empty arguments are sent.
				if (!string.IsNullOrEmpty(fileName) && a_level == 0 && (bool) Properties["TraceSipEnabled"].Value ) {
					commandArguments = GenerateTcpDumpCommandArguments(filePath, fileName, a_b2bua);
				}

				// Blocks the caller for at most 5000 ms. Wait returns false on timeout, but the
				// task is not cancelled and may still finish and log afterwards.
				if (!Task.Run(async () =>
				{
					try
					{
						await XccSession.SatelliteExchange.UpdateSipGatewayLogging(XccSession.XccSatelliteGuid, a_level, filePath, commandArguments);
						Log.Write(Log.FileInfo(), Prio.Info, "Sip gateway logging updated successfully!");
					}
					catch (Exception ex)
					{
						Log.Write(Log.FileInfo(), Prio.Error, "Exception occurred: {0}", ex.Message);
					}
				}).Wait(5000))
				{
					Log.Write(Log.FileInfo(), Prio.Error, "Operation timed out");
				}
				return;
			}

			// Picks the process field for the requested side; the result is written back to the
			// same field at the end.
			Process tcpDump = m_tcpDump;
			if (a_b2bua)
			{
				tcpDump = m_tcpDumpSp;
			}

			try
			{
				if (string.IsNullOrEmpty(a_file))
				{
					// Without a file name the level is forced away from 0, so the existing capture
					// is stopped and no new one is started.
					a_level = int.MaxValue;
				}
				string wpcapInfo = a_b2bua ? "SP: " : "" ;
				Log.Write(Log.FileInfo(), Prio.Critical, $"{wpcapInfo}a_file:{a_file} a_level:{a_level} a_b2bua:{a_b2bua}");

				// Any existing capture for this side is always ended first, even when a new one
				// follows.
				if (tcpDump != null)
				{
					Log.Write(Log.FileInfo(), Prio.Critical, wpcapInfo + "WinDump.exe is stopped!");
					if (tcpDump.HasExited)
					{
						// check if winpcap is installed
						switch( tcpDump.ExitCode)
						{
							// An exited process is only logged by exit code; unknown codes log
							// nothing further.
							case -1073741515:
								// winpcap is not installed
								Log.Write(Log.FileInfo(), Prio.Warning, wpcapInfo + "WinDump.exe could not be started. WinPCap is not installed!");
							break;
							case -1:
								Log.Write(Log.FileInfo(), Prio.Critical, wpcapInfo + "WinDump.exe is stopped by XPhone Server!");
							break;
							case 0:
								Log.Write(Log.FileInfo(), Prio.Critical, wpcapInfo + "WinDump.exe is stopped by itself via package counter!");
							break;
						}
					}
					else
					{
						Log.Write(Log.FileInfo(), Prio.Info, wpcapInfo + "Kill WinDump Process");
						// Unsubscribing before Kill keeps EvtOnExitProgram from acting on this
						// deliberate stop.
						tcpDump.Exited -= new EventHandler(EvtOnExitProgram);
						tcpDump.Kill();
					}
					tcpDump.Close();
					tcpDump = null;
				}

				if (tcpDump == null && (bool)Properties["TraceSipEnabled"].Value && a_level == 0)
				{
					// Example: "trace.log" gives "trace_0.pcap", or "trace_SP_0.pcap" for the
					// B2BUA side.
					string fileWithPath = GetFile(a_file, a_b2bua);
					tcpDump = new Process();
					tcpDump.StartInfo = new ProcessStartInfo("windump.exe");

					// Precedence is TraceSpArguments (B2BUA only), then TraceArguments for either
					// side, then the generated arguments below.
					if (a_b2bua && !string.IsNullOrEmpty((string)Properties["TraceSpArguments"].Value))
					{
						tcpDump.StartInfo.Arguments = (string)Properties["TraceSpArguments"].Value;
					}
					else if (!string.IsNullOrEmpty((string)Properties["TraceArguments"].Value))
					{
						tcpDump.StartInfo.Arguments = (string)Properties["TraceArguments"].Value;
					}
					else
					{
						string maxBytes = "";
						// With the default size this adds " -C 1000".
						if (((int)Properties["XccDumpTraceFileSize"].GetValue<int>()) > 0)
						{
							maxBytes = string.Format(" -C {0}",	Properties["XccDumpTraceFileSize"].GetValue<int>());
						}

						StringBuilder wpcapArgs = new StringBuilder();
						if (a_b2bua)
						{
							// Interface choice: the configured loopback index if it differs from
							// its default 0, else m_loopBackAdapter; e.g. index 3 gives -nq -s 0
							// -i 3 -C 1000 -w "trace_SP_0.pcap"  followed by the filter.
							if ((int)Properties["XccGwTraceWinDumpLoopbackInterface"].Value != (int)Properties["XccGwTraceWinDumpLoopbackInterface"].DefaultValue)
							{
								wpcapArgs.Append(string.Format("-nq -s 0 -i {0}{1} -w \"{2}\"  ", (int)Properties["XccGwTraceWinDumpLoopbackInterface"].Value, maxBytes, fileWithPath));
							}
							else if (m_loopBackAdapter != null)
							{
								wpcapArgs.Append("-nq -s 0 -i " + m_loopBackAdapter + maxBytes + " -w \"" + fileWithPath + "\" ");
							}
							else
							{
								// Releases the unstarted Process created above; because the return
								// skips the write-back at the end, m_tcpDumpSp is cleared here.
								tcpDump?.Close();
								tcpDump = null;
								m_tcpDumpSp = tcpDump;
								Log.Write(Log.FileInfo(), Prio.Error, "No loopback adapter found!");
								return;
							}

							if (!string.IsNullOrEmpty((string)Properties["TraceRTPPortRange"].Value))
							{
								// With defaults and a range R the filter reads "port 4899 or
								// portrange R".
								wpcapArgs.AppendFormat("port {0} or portrange {1}",((int)Properties["XccGwB2BuaRemotePort"].Value), (string)Properties["TraceRTPPortRange"].Value);
							}
							else
							{
								wpcapArgs.AppendFormat("port {0}", ((int)Properties["XccGwB2BuaRemotePort"].Value));
							}
						}
						else
						{
							// Gateway side: a non-zero numeric index wins, then the TraceInterface
							// name; with neither, no -i is passed.
							if ((int)Properties["XccGwTraceWinDumpInterface"].Value != (int)Properties["XccGwTraceWinDumpInterface"].DefaultValue)
							{
								wpcapArgs.Append(string.Format("-i {0} ", (int)Properties["XccGwTraceWinDumpInterface"].Value ));
							}
							else if (!string.IsNullOrEmpty((string)Properties["TraceInterface"].Value))
							{
								wpcapArgs.AppendFormat("-i {0} ", ((string)Properties["TraceInterface"].Value));
							}
							
							// Produces, for example, -i 2 -nq -s 0 -C 1000 -w "trace_0.pcap"
							// "(host <ip>) and (udp port <port>)". The quoted path followed by a
							// space is what m_winDumpIndexExpr needs on restart.
							wpcapArgs.Append("-nq -s 0" + maxBytes + " -w \"" + fileWithPath + "\" \"" + GetSipCaptureFilter() + "\" ");
						}
						tcpDump.StartInfo.Arguments = wpcapArgs.ToString();
					}

					tcpDump.StartInfo.CreateNoWindow = !(bool)Properties["TraceShowWindow"].Value;

					if (tcpDump.StartInfo.CreateNoWindow)
					{
						tcpDump.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					}
					else
					{
						tcpDump.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
					}
                    
                    // UseShellExecute true requires RedirectStandardError to stay false.
                    tcpDump.StartInfo.UseShellExecute = true;
					tcpDump.StartInfo.RedirectStandardError = false;
					tcpDump.StartInfo.WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory;

					Log.Write(Log.FileInfo(), Prio.Critical, wpcapInfo + tcpDump.StartInfo.FileName + " " + tcpDump.StartInfo.Arguments);
					// Without EnableRaisingEvents the Exited event never fires, so the restart and
					// cleanup in EvtOnExitProgram depend on it.
					tcpDump.EnableRaisingEvents = true;
					tcpDump.Exited += new EventHandler(EvtOnExitProgram);

					if (!tcpDump.Start())
					{
						Log.Write(Log.FileInfo(), Prio.Warning, wpcapInfo+ "WinDump.exe could not be started!");
						// When Start reports failure, the field for this side ends up null.
						tcpDump = null;
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write(Log.FileInfo(), ex);
				// A failed start or stop leaves no process recorded for this side.
				if (tcpDump != null)
				{
					tcpDump.Close();
					tcpDump = null;
				}
			}

			if (a_b2bua)
			{
				m_tcpDumpSp = tcpDump;
			}
			else
			{
				m_tcpDump = tcpDump;
			}
		}

		#region private methods
		/// <summary>
		/// Used by the non-Windows branch. It applies GetFile, turns "_WPCAP_" and spaces into "_",
		/// and keeps only the file name without folders. An empty a_file returns an empty string.
		/// </summary>
		private string GetTcpDumpFileName(string a_file, bool a_b2bua)
		{
			string fileName = GetFile(a_file, a_b2bua);
			if (string.IsNullOrEmpty(a_file))
			{
				return fileName;
			}

			fileName = fileName.Replace("_WPCAP_", "_", StringComparison.InvariantCultureIgnoreCase);
			fileName = fileName.Replace(" ", "_", StringComparison.InvariantCultureIgnoreCase);

			return Path.GetFileName(fileName);
		}

		/// <summary>
		/// Replaces every ".log", ignoring case, with the side's template at index 0, e.g.
		/// "Trace.LOG" gives "Trace_0.pcap"; a name without ".log" is returned unchanged, and an
		/// empty one gives an empty string.
		/// </summary>
		private string GetFile( string a_file, bool a_b2bua)
		{
			string fileName = string.Empty;
			if (string.IsNullOrEmpty(a_file))
			{
				return fileName;
			}

			string tag = a_b2bua ? s_winDumpSpReplacer : s_winDumpReplacer;
			return a_file.Replace(".log", string.Format(tag, 0), StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Builds a tcpdump-style command line for the satellite, with the same override precedence
		/// as the Windows path.
		/// </summary>
		private string GenerateTcpDumpCommandArguments( string a_filePath, string a_fileName, bool a_b2bua) {
			if (a_b2bua && !string.IsNullOrEmpty( (string)Properties["TraceSpArguments"].Value)) {
				return (string) Properties["TraceSpArguments"].Value;
			}

			if (!string.IsNullOrEmpty( (string)Properties["TraceArguments"].Value)) {
				return (string)Properties["TraceArguments"].Value;
			}

			// Only UDPv4 yields "udp"; UDPv6 and the TCP values all yield "tcp".
			string protocol = ((int) Properties["XccSipProtocol"].Value)  == (int) EnumSipProtocol.UDPv4 ? $"udp" : $"tcp";
			string trafficBuffer = string.Empty;
			if (((int)Properties["XccDumpTraceFileSize"].GetValue<int>()) > 0)
			{
				trafficBuffer = string.Format(" -C {0}",	Properties["XccDumpTraceFileSize"].GetValue<int>());
			}

			StringBuilder argumentBuilder = new StringBuilder();
			argumentBuilder.Append("-i any -s0 -vv '");
			argumentBuilder.Append($"({protocol} and host {(string)Properties["XccGwLocalIP"].Value} and (port {(int)Properties["XccGwLocalPort"].Value} or port {(int)Properties["XccGwPbxPort"].Value}))");

			if (a_b2bua ) {
				// User-Agents
				string protocolB2Bua = ((int) Properties["XccB2BuaSipProtocol"].Value)  == (int) EnumSipProtocol.UDPv4 ? $"udp" : $"tcp";
				// The B2BUA side adds a second OR clause covering the B2BUA local and remote
				// ports, so one capture file holds both sides.
				argumentBuilder.Append($" or ({protocolB2Bua} and host {(string)Properties["XccGwB2BuaLocalIP"].Value} and (port {(int)Properties["XccGwB2BuaLocalPort"].Value} or port {(int)Properties["XccGwB2BuaRemotePort"].Value}))");
			}
			argumentBuilder.Append("'");
			// Example ending: ' -U -C 1000 -w /var/log/freeswitch/gw1/GW_main_0.pcap'.
			argumentBuilder.Append(" -U" + trafficBuffer + " -w " + a_filePath + "/" + a_fileName);

			return argumentBuilder.ToString();
		}

		/// <summary>
		/// UDP and unknown protocol values give "(host &lt;local ip&gt;) and (udp port &lt;local
		/// port&gt;[ or udp portrange R])". The TCP values filter on the PBX address instead:
		/// "(host &lt;pbx ip&gt; and tcp port &lt;pbx port&gt;)[ or (host &lt;local ip&gt; and udp
		/// portrange R)]".
		/// </summary>
		private string GetSipCaptureFilter()
		{
			StringBuilder sb = new StringBuilder("(host ");

			switch ((int)Properties["XccSipProtocol"].Value)
			{
				default:
				case (int)EnumSipProtocol.UDPv4:
				case (int)EnumSipProtocol.UDPv6:
					sb.Append(string.Format("{0}) and (udp port {1}", ((string)Properties["XccGwLocalIP"].Value), (int)Properties["XccGwLocalPort"].Value));
					if (!string.IsNullOrEmpty((string)Properties["TraceRTPPortRange"].Value))
					{
						sb.Append(" or udp portrange " + (string)Properties["TraceRTPPortRange"].Value);
					}
					sb.Append(")");
					break;

				case (int)EnumSipProtocol.TCPv4:
				case (int)EnumSipProtocol.TCPv6:
					sb.Append(string.Format("{0} and tcp port {1})", (string)Properties["XccGwPbxIP"].Value, (int)Properties["XccGwPbxPort"].Value));

					if (!string.IsNullOrEmpty((string)Properties["TraceRTPPortRange"].Value))
					{
						sb.Append(" or (host " + (string)Properties["XccGwLocalIP"].Value + " and udp portrange " + (string)Properties["TraceRTPPortRange"].Value + ")");
					}
					break;
			}

			return sb.ToString();
		}
		#endregion private methods
		/// <summary>
		/// Adds no behaviour of its own; the command is handled entirely by the base class.
		/// </summary>
		protected override void ExecuteLogCommand(int a_command)
		{
			base.ExecuteLogCommand(a_command);
		}

		/// <summary>
		/// Runs when a capture process exits. Exit code 0 restarts the same Process object on the
		/// next file index, so the field keeps pointing at it and the handler stays attached. Any
		/// other code clears whichever field holds the process, detaches the handler, logs the code
		/// and closes the process.
		/// </summary>
		protected void EvtOnExitProgram(object a_object, EventArgs a_args)
		{
			Process process = null;
			try
			{
				process = a_object as Process;

				if (process != null
					&& process.StartInfo != null
					&& !String.IsNullOrEmpty(process.StartInfo.Arguments))
				{
					if (process.ExitCode == 0)
					{
						Match varIndex = m_winDumpIndexExpr.Match(process.StartInfo.Arguments);
						// Groups.Count is 2 for this pattern even when nothing matches, but a
						// failed match has an empty group that TryParse rejects. Arguments without
						// "_<n>.pcap", such as custom TraceArguments, therefore end the capture
						// silently.
						if (varIndex.Groups.Count == 2 && int.TryParse(varIndex.Groups[1].Value, out int varIndexNb))
						{
							
							string oldVarIndex = string.Format(s_winDumpReplacer, varIndexNb);
							// Example: index 0 gives old "_0.pcap" and new "_1.pcap"; Replace
							// changes every occurrence of the old text in the arguments.
							string newVarIndex = string.Format(s_winDumpReplacer, ++varIndexNb);

							process.StartInfo.Arguments = process.StartInfo.Arguments.Replace(oldVarIndex, newVarIndex);
							// Reuses the same StartInfo with the updated arguments; since the
							// Exited subscription remains, the next clean exit bumps the index
							// again.
							process.Start();
						}
					}
					else
					{
						if (process == m_tcpDump)
						{
							m_tcpDump = null;
						}
						else if (process == m_tcpDumpSp)
						{
							m_tcpDumpSp = null;
						}
						process.Exited -= new EventHandler(EvtOnExitProgram);
						Log.Write(Log.FileInfo(), Prio.Warning, "WinDump.exe ended with error code:[{0}]", process.ExitCode);
						process.Close();
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write(Log.FileInfo(), ex);
				// On any exception the process is closed, but a field that still references it is
				// not cleared here.
				if (process != null)
				{
					process.Close();
				}
			}
		}
	}
}
