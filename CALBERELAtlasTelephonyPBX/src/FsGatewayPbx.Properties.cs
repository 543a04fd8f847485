/*
 * Builds the default property catalogue for the FreeSWITCH gateway PBX and hands it to Init in
 * three lists: system-level settings, per-line settings and per-call settings. Each entry is a
 * TelProperty made from a name, a value type, an access flag (ReadOnly or System) and a default
 * value. The system list starts with everything in PropsPbx, then adds fixed defaults grouped by
 * area, and then splices in the entries from InitB2BuaSofiaProperties. The line list is built
 * separately, and the call list is passed to Init empty. Init is called only at the very end, so
 * any new property must be added to its list before that call.
 */
using CALBEREL.Atlas.SoftphoneXml.Xcc.FreeSwitchXmlPbx;
using CALBEREL.Atlas.Telephony;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows.Forms;
using Property = CALBEREL.Atlas.Telephony.Property;
using TelProperty = CALBEREL.Atlas.Telephony.TelProperty;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public partial class FsGatewayPbx : XccGatewayBase
    {
        /// <summary>
        /// Takes no input and has no branches, so every run produces the same lists in the same
        /// order. Its only effect beyond building the lists is the final Init call, which receives
        /// all three lists at once.
        /// </summary>
        private void InitProperies()
        {
            // System-level list. Entries stay in the order they are added: the PropsPbx entries
            // first, then the fixed defaults below, with the Sofia B2BUA block and its context
            // entry near the end.
            List<Property> properties = new List<Property>();

            // add pbx properties
            properties.AddRange(PropsPbx);

            // System Properties

            properties.Add(new TelProperty("Version", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, (int)enumTelephonyVersion.v4096));
            // The identifier is written in braced GUID text form, but it is declared as TypeString
            // rather than TypeGuid. Any code that reads it therefore gets plain text and has to
            // parse it itself.
            properties.Add(new TelProperty("SystemCLSID", Property.PropertyType.TypeString, Property.PropertyFlag.ReadOnly, "{39F39629-6238-4B2D-836B-5B5F8359920F}"));
            // A read-only display name for the system, held as plain text.
            properties.Add(new TelProperty("SystemName", Property.PropertyType.TypeString, Property.PropertyFlag.ReadOnly, "FreeSwitch"));
            // This ORs together five line flags: call control, call info, party info, message
            // waiting and conference call. The per-line LineFlags entry further down uses exactly
            // the same five flags, so a change to one set can be checked against the other.
            properties.Add(new TelProperty("SystemFlags", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, CALBEREL.Atlas.Telephony.enumLineFlags.Line_HasCallControl | CALBEREL.Atlas.Telephony.enumLineFlags.Line_HasCallInfo | CALBEREL.Atlas.Telephony.enumLineFlags.Line_HasPartyInfo | CALBEREL.Atlas.Telephony.enumLineFlags.Line_SupportsMessageWaiting | CALBEREL.Atlas.Telephony.enumLineFlags.Line_HasConferenceCall));
            // Defaults to true. It is declared System, not ReadOnly, so it keeps the writable flag
            // that the other configurable entries carry.
            properties.Add(new TelProperty("XccGwFirstRun", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // System-level LineName with an empty default. The line list declares its own LineName
            // later. Because the two live in separate lists, both entries exist side by side.
            properties.Add(new TelProperty("LineName", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Read-only caption text. Unlike the configurable System entries, it is fixed here.
            properties.Add(new TelProperty("LineNameDescription", Property.PropertyType.TypeString, Property.PropertyFlag.ReadOnly, "FreeSwitch Line"));
            // Read-only caption for the settings dialog, kept as a fixed string next to the line
            // caption above.
            properties.Add(new TelProperty("LineCfgDlgDescription", Property.PropertyType.TypeString, Property.PropertyFlag.ReadOnly, "FreeSwitch Settings"));
            // Defaults to true.
            properties.Add(new TelProperty("EnableRegCfg", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Empty by default. Whatever string format it expects is decided by the code that
            // reads it, not here.
            properties.Add(new TelProperty("ReplaceNumbers", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Also an empty string by default, declared with the same type and flag as
            // ReplaceNumbers.
            properties.Add(new TelProperty("FilterNumbers", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Holds the number 500 as TypeLong. No unit is attached to the value in this method.
            properties.Add(new TelProperty("CheckStoppedIntervall", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 500));

            // Add log properties
            properties.Add(new TelProperty("LogFile", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // All four log entries from here down default to 0, and LogFile defaults to an empty
            // string.
            properties.Add(new TelProperty("LogMode2", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 0));
            // Defaults to 0 like its neighbours.
            properties.Add(new TelProperty("LogLevel", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 0));
            // Defaults to 0.
            properties.Add(new TelProperty("LogCommand", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 0));

            // Add config properties
            properties.Add(new TelProperty("ConfigCommand", Property.PropertyType.TypeLong, Property.PropertyFlag.System, -1));

            // Add xcc properties
            properties.Add(new TelProperty("XccLoopbackDevicePattern", Property.PropertyType.TypeString, Property.PropertyFlag.System, @"^(\d+).+LoopBack Driver[)]$"));
            // The interval and the value below both default to 15000.
            properties.Add(new TelProperty("XccSoftphoneTimeOutInterval", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 15000));
            // Same default as the interval above, 15000. Nothing here ties the two together, so
            // changing one does not change the other.
            properties.Add(new TelProperty("XccSoftphoneTimeOutValue", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 15000));
            // Numeric setting, defaulting to 0.
            properties.Add(new TelProperty("XccRestrictiveNat", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 0));
            // Jitter buffering is off by default both here and for the softphone-to-softphone case
            // below. The size, drift and PLC entries that follow only supply defaults and do not
            // switch anything on.
            properties.Add(new TelProperty("EnableJitterBuffer", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Separate switch for the softphone-to-softphone case, also defaulting to false.
            properties.Add(new TelProperty("SP2SPEnableJitterBuffer", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Nothing here checks that the initial size stays at or below the maximum. With the
            // defaults it does: 60 against 800.
            properties.Add(new TelProperty("JitterBufferInitialSize", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 60));
            // Maximum size default, 800.
            properties.Add(new TelProperty("JitterBufferMaxSize", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 800));
            // Drift default, 20.
            properties.Add(new TelProperty("JitterBufferMaxDrift", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 20));
            // Defaults to true, even though both jitter-buffer switches above default to false.
            properties.Add(new TelProperty("JitterBufferActivatePLC", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Debugging is off by default.
            properties.Add(new TelProperty("EnableJitterBufferDebugging", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Empty profile name by default.
            properties.Add(new TelProperty("XccProfileName", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Gateway type is numeric, defaulting to 0.
            properties.Add(new TelProperty("XccGatewayType", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 0));
            // The outbound and inbound prefixes both default to empty strings.
            properties.Add(new TelProperty("XccGatewayOutPrefix", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Empty inbound prefix by default.
            properties.Add(new TelProperty("XccGatewayInPrefix", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Defaults to false.
            properties.Add(new TelProperty("XccUseDirectRedirecting", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // The three string settings from here down to XccGwCnoGuid default to empty.
            properties.Add(new TelProperty("XccGlobalFmcExt", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Empty by default.
            properties.Add(new TelProperty("XccGlobalVirtualFollowMeUserNo", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Declared as TypeString, not TypeGuid, so a GUID stored here is handled as text.
            properties.Add(new TelProperty("XccGwCnoGuid", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Numeric default of 40.
            properties.Add(new TelProperty("XccMediaTimeout", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 40));
            // Empty string by default, like the global FMC extension above.
            properties.Add(new TelProperty("XccGlobalFmcExtOnXccSide", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Empty by default. Any list format is up to the reader of the value.
            properties.Add(new TelProperty("XccGwListedDirectoryNumbers", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Defaults to false.
            properties.Add(new TelProperty("XccUseRedirectionIdOnFmc", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Empty by default, unlike the internal pattern below, which ships with a ready
            // regular expression.
            properties.Add(new TelProperty("XccDiversionPattern", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Group 1 takes everything before the first "<", and group 2 takes the digits, with an
            // optional leading "+", after "tel:" or "sip:". For example, "Desk <sip:1234@host>"
            // gives group 1 "Desk " (with its trailing space) and group 2 "1234". At least one
            // non-digit must follow the number, so "<tel:1234" with nothing after it does not
            // match.
            properties.Add(new TelProperty("XccInternalDiversionPattern", Property.PropertyType.TypeString, Property.PropertyFlag.System, @"^([^<]*)<(?:tel|sip):([+]?\d+)\D+.*$"));
            // The four overwrite switches for profile, dialplan, directory and ACL all default to
            // true.
            properties.Add(new TelProperty("XccOverwriteProfile", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Defaults to true, like the other overwrite switches.
            properties.Add(new TelProperty("XccOverwriteDialplan", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Defaults to true.
            properties.Add(new TelProperty("XccOverwriteDirectory", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Defaults to true.
            properties.Add(new TelProperty("XccOverwriteACL", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // The address-format entries store enumAddressFormat members cast to int. Across the
            // nine format entries here, five use CanonicalPretty, three use Canonical and one uses
            // CanonicalNoScreening.
            properties.Add(new TelProperty("XccToHeaderFormat", Property.PropertyType.TypeLong, Property.PropertyFlag.System, (int)enumAddressFormat.CanonicalPretty));
            // The only format entry that uses CanonicalNoScreening.
            properties.Add(new TelProperty("XccFollowMeFormat", Property.PropertyType.TypeLong, Property.PropertyFlag.System, (int)enumAddressFormat.CanonicalNoScreening));
            // Diversion header default is Canonical. The forwarding variant below uses
            // CanonicalPretty instead.
            properties.Add(new TelProperty("XccDiversionHeaderFormat", Property.PropertyType.TypeLong, Property.PropertyFlag.System, (int)enumAddressFormat.Canonical));
            // Numeric flag word, defaulting to 0, meaning no flags are set.
            properties.Add(new TelProperty("XccFmcNoFlags", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 0));
            // CanonicalPretty, the same as the To header format.
            properties.Add(new TelProperty("XccLineAddressFormat", Property.PropertyType.TypeLong, Property.PropertyFlag.System, (int)enumAddressFormat.CanonicalPretty));
            // CanonicalPretty, which differs from the plain diversion header format above.
            properties.Add(new TelProperty("XccDiversionHeaderFwdFormat", Property.PropertyType.TypeLong, Property.PropertyFlag.System, (int)enumAddressFormat.CanonicalPretty));
            // CanonicalPretty.
            properties.Add(new TelProperty("XccClipNoScreeningFormat", Property.PropertyType.TypeLong, Property.PropertyFlag.System, (int)enumAddressFormat.CanonicalPretty));
            // The external From header defaults to Canonical, while the internal variant on the
            // next line defaults to CanonicalPretty.
            properties.Add(new TelProperty("XccFromHeaderFormat", Property.PropertyType.TypeLong, Property.PropertyFlag.System, (int)enumAddressFormat.Canonical));
            // CanonicalPretty for the internal From header.
            properties.Add(new TelProperty("XccFromHeaderFormatIntern", Property.PropertyType.TypeLong, Property.PropertyFlag.System, (int)enumAddressFormat.CanonicalPretty));
            // Canonical, the third entry using that format.
            properties.Add(new TelProperty("XccCTIAgentCallingNumberFormat", Property.PropertyType.TypeLong, Property.PropertyFlag.System, (int)enumAddressFormat.Canonical));
            // The three adapt-From settings all default to empty strings.
            properties.Add(new TelProperty("XccAdaptFromHeader", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // The name is spelled with upper-case "XCC", unlike XccAdaptFromHeader above. Code
            // that reads it must use this exact spelling.
            properties.Add(new TelProperty("XCCAdaptFromHeaderIntern", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Also spelled with upper-case "XCC". Empty by default.
            properties.Add(new TelProperty("XCCAdaptFromHeaderInbound", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Defaults to false.
            properties.Add(new TelProperty("XccUseAdaptedInboundCallerClipOnLeg2", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Empty by default.
            properties.Add(new TelProperty("XccAdaptCSTAAddress", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Early ringback is off by default. The sound string below is still stored as its
            // default text.
            properties.Add(new TelProperty("XccSipEarlyRingBack", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // The tone definition is kept as plain text and passed on unchanged as a TypeString
            // value.
            properties.Add(new TelProperty("XccSipEarlyRingBackSound", Property.PropertyType.TypeString, Property.PropertyFlag.System, "%(1500,3000,425)"));
            // Early media defaults to true, while early ringback above defaults to false.
            properties.Add(new TelProperty("XccSipEarlyMedia", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Defaults to true.
            properties.Add(new TelProperty("XccBlindTransferRingbackEnabled", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Defaults to false.
            properties.Add(new TelProperty("XccForceSip180Ringing", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Despite its name, this is a TypeString entry with the text default "ring_ready", not
            // a boolean.
            properties.Add(new TelProperty("XccSipIgnoreEarlyMedieAnyDevice", Property.PropertyType.TypeString, Property.PropertyFlag.System, "ring_ready"));
            // The three CLIP- and CTI-related switches from here down default to false.
            properties.Add(new TelProperty("XccFromHeaderAsCLIP", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Defaults to false.
            properties.Add(new TelProperty("XccQueueNumberAsFromHeaderForCTI", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Defaults to false.
            properties.Add(new TelProperty("XccAgentContactAsE164", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // The first-leg and second-leg line-number switches are separate entries, and both
            // default to false.
            properties.Add(new TelProperty("XccLineNumberAsClipFirstLeg", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Defaults to false.
            properties.Add(new TelProperty("XccLineNumberAsClipSecondLeg", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Seven pipe-separated label:number pairs, for example "de" with "#91" and
            // "video_play" with "#97". Changing the default means keeping both separators, "|"
            // between pairs and ":" inside each pair.
            properties.Add(new TelProperty("XccTestCallNumbers", Property.PropertyType.TypeString, Property.PropertyFlag.System, "de:#91|en:#92|it:#93|fr:#94|video_echo:#95|video_record:#96|video_play:#97"));
            // Empty pattern by default.
            properties.Add(new TelProperty("AnyDeviceRangePattern", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Media bypass is off by default, both in general and for direct inbound calls.
            properties.Add(new TelProperty("XccBypassMedia", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Defaults to false.
            properties.Add(new TelProperty("XccBypassMediaInboundDirectly", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Defaults to 0. The same holds for SpDtmfDuration below, while
            // GwSetting_dtmf-duration carries the text "100".
            properties.Add(new TelProperty("AnyDeviceDtmfDuration", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 0));
            // Numeric default of 0.
            properties.Add(new TelProperty("XccMaxSessionTransfers", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 0));

            // Add XccConferenceBase properties
            properties.Add(new TelProperty("ConferencePermitted", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Conference dial-in number, dialing number and dial-in data all default to empty
            // strings. Only ConferencePermitted above defaults to true.
            properties.Add(new TelProperty("ConferenceDialInNumber", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Defaults to false.
            properties.Add(new TelProperty("ConferenceUsePrefixForDialIn", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Empty by default.
            properties.Add(new TelProperty("ConferenceDialingNumber", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Empty by default.
            properties.Add(new TelProperty("ConferenceDialInData", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Defaults to false.
            properties.Add(new TelProperty("ConferenceUseCanonicalFormatAsPretty", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Defaults to false.
            properties.Add(new TelProperty("ConferenceUseInBandDtmf", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Conference jitter buffering has its own switch, separate from EnableJitterBuffer,
            // and also defaults to false.
            properties.Add(new TelProperty("ConferenceEnableJitterBuffer", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));

            // Add XccCallCenterBase
            properties.Add(new TelProperty("CallCenterPermitted", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Empty dial-in data by default. The two call-center booleans around it default to
            // true.
            properties.Add(new TelProperty("CallCenterDialInData", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Recording defaults to true.
            properties.Add(new TelProperty("CallCenterRecordingEnabled", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));

            // Add XccSoftphoneBase
            properties.Add(new TelProperty("CustomizingNumbers", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // The softphone ringback is a media string kept as text. SpForceRingBack below
            // defaults to true.
            properties.Add(new TelProperty("SpRingBack", Property.PropertyType.TypeString, Property.PropertyFlag.System, "silence_stream://-1"));
            // Defaults to true.
            properties.Add(new TelProperty("SpForceRingBack", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Defaults to false.
            properties.Add(new TelProperty("SpBridgeEarlyMediaOutbound", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Numeric default of 0.
            properties.Add(new TelProperty("SpDtmfDuration", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 0));
            // Defaults to false.
            properties.Add(new TelProperty("SpForceCodec", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // The mobile call timeout defaults to 15 and the keep-alive timeout to 90. Both are
            // TypeLong.
            properties.Add(new TelProperty("SpMobileCallTimeout", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 15));
            // Keep-alive default, 90.
            properties.Add(new TelProperty("SpMobileKeepAliveTimeout", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 90));
            // Matches the names of SIP header variables that start with "sip_h_" or "sip_ph_",
            // followed by the X-calberel-sp prefix and at least one more character. A bare prefix
            // with nothing after it does not match.
            properties.Add(new TelProperty("SpExtraSipHeaderFilter", Property.PropertyType.TypeString, Property.PropertyFlag.System, @"^sip_p?h_X-calberel-sp.+$"));

            // Add XccGatewayForwardCallBase
            properties.Add(new TelProperty("ShowForwardNoAnswer", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Every ShowForward entry, including the numbered _2 and _3 variants, defaults to
            // true.
            properties.Add(new TelProperty("ShowForwardBusy", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Defaults to true.
            properties.Add(new TelProperty("ShowForwardBusy_2", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Defaults to true.
            properties.Add(new TelProperty("ShowForwardBusy_3", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Defaults to true.
            properties.Add(new TelProperty("ShowForwardUnavailable", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Defaults to true.
            properties.Add(new TelProperty("ShowForwardUnavailable_2", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));

            // Add XccSipPbxBase and derived properties

            properties.Add(new TelProperty("XccGwLocalPort", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 5060));
            // The PBX address is empty by default, while both the local port and the PBX port
            // default to 5060, the standard SIP port.
            properties.Add(new TelProperty("XccGwPbxIP", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Defaults to 5060.
            properties.Add(new TelProperty("XccGwPbxPort", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 5060));
            // Stores enumSIPTransportProtocol.Udp cast to int.
            properties.Add(new TelProperty("XccSipProtocol", Property.PropertyType.TypeLong, Property.PropertyFlag.System, (int)enumSIPTransportProtocol.Udp));
            // Stores enumCallerIdType.PAssertedId cast to int.
            properties.Add(new TelProperty("XccCallerIdType", Property.PropertyType.TypeLong, Property.PropertyFlag.System, (int)enumCallerIdType.PAssertedId));
            // Defaults to false.
            properties.Add(new TelProperty("XccUseLocalIpAsFromDomain", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // The domain name defaults to empty. The alias switch defaults to false and the parse
            // switch to true.
            properties.Add(new TelProperty("GwDomainName", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Defaults to false.
            properties.Add(new TelProperty("GwDomainAlias", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Defaults to true.
            properties.Add(new TelProperty("GwDomainParse", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // The GwSetting_ entries are all TypeString, so numbers and booleans such as "0",
            // "100" or "true" are held as text. The part after the prefix follows Sofia SIP
            // profile parameter naming.
            properties.Add(new TelProperty("GwSetting_user-agent-string", Property.PropertyType.TypeString, Property.PropertyFlag.System, "XPhone Call Controller"));
            // Numeric-looking, but stored as the string "0".
            properties.Add(new TelProperty("GwSetting_debug", Property.PropertyType.TypeString, Property.PropertyFlag.System, "0"));
            // Tracing and capture both default to the text "no".
            properties.Add(new TelProperty("GwSetting_sip-trace", Property.PropertyType.TypeString, Property.PropertyFlag.System, "no"));
            // Defaults to "no".
            properties.Add(new TelProperty("GwSetting_sip-capture", Property.PropertyType.TypeString, Property.PropertyFlag.System, "no"));
            // Text default "XML".
            properties.Add(new TelProperty("GwSetting_dialplan", Property.PropertyType.TypeString, Property.PropertyFlag.System, "XML"));
            // Empty context by default. GwB2BuaSetting_context near the end is a separate entry.
            properties.Add(new TelProperty("GwSetting_context", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // DTMF type text default.
            properties.Add(new TelProperty("GwSetting_dtmf-type", Property.PropertyType.TypeString, Property.PropertyFlag.System, "rfc2833"));
            // The duration is the string "100" here, unlike the numeric DTMF duration entries
            // elsewhere.
            properties.Add(new TelProperty("GwSetting_dtmf-duration", Property.PropertyType.TypeString, Property.PropertyFlag.System, "100"));
            // Empty by default.
            properties.Add(new TelProperty("GwSetting_rfc2833-pt", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Comma-separated codec list in preference order. Inbound and outbound start out
            // identical.
            properties.Add(new TelProperty("GwSetting_inbound-codec-prefs", Property.PropertyType.TypeString, Property.PropertyFlag.System, "OPUS,G722,PCMU,PCMA"));
            // The same list as the inbound preferences.
            properties.Add(new TelProperty("GwSetting_outbound-codec-prefs", Property.PropertyType.TypeString, Property.PropertyFlag.System, "OPUS,G722,PCMU,PCMA"));
            // Hold music source, kept as a text URL-style string.
            properties.Add(new TelProperty("GwSetting_hold-music", Property.PropertyType.TypeString, Property.PropertyFlag.System, "local_stream://moh"));
            // Text default "soft".
            properties.Add(new TelProperty("GwSetting_rtp-timer-name", Property.PropertyType.TypeString, Property.PropertyFlag.System, "soft"));
            // Empty by default.
            properties.Add(new TelProperty("GwSetting_local-network-acl", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Booleans in this group are written as the strings "false" and "true", not as
            // TypeBool values.
            properties.Add(new TelProperty("GwSetting_manage-presence", Property.PropertyType.TypeString, Property.PropertyFlag.System, "false"));
            // Text default "generous".
            properties.Add(new TelProperty("GwSetting_inbound-codec-negotiation", Property.PropertyType.TypeString, Property.PropertyFlag.System, "generous"));
            // Stored as the text "true".
            properties.Add(new TelProperty("GwSetting_inbound-late-negotiation", Property.PropertyType.TypeString, Property.PropertyFlag.System, "true"));
            // The string "60".
            properties.Add(new TelProperty("GwSetting_nonce-ttl", Property.PropertyType.TypeString, Property.PropertyFlag.System, "60"));
            // Stored as the text "false".
            properties.Add(new TelProperty("GwSetting_auth-calls", Property.PropertyType.TypeString, Property.PropertyFlag.System, "false"));
            // The SIP port, RTP and SIP addresses, and both external addresses all default to
            // empty strings.
            properties.Add(new TelProperty("GwSetting_sip-port", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Empty by default.
            properties.Add(new TelProperty("GwSetting_rtp-ip", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Empty by default.
            properties.Add(new TelProperty("GwSetting_sip-ip", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Empty by default.
            properties.Add(new TelProperty("GwSetting_ext-rtp-ip", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Empty by default.
            properties.Add(new TelProperty("GwSetting_ext-sip-ip", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Stored as the text "true".
            properties.Add(new TelProperty("GwSetting_enable-3pcc", Property.PropertyType.TypeString, Property.PropertyFlag.System, "true"));
            // Stored as the text "true".
            properties.Add(new TelProperty("GwSetting_inbound-use-callid-as-uuid", Property.PropertyType.TypeString, Property.PropertyFlag.System, "true"));
            // Empty text, separate from the numeric XccCallerIdType above.
            properties.Add(new TelProperty("GwSetting_caller-id-type", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // The string "5000".
            properties.Add(new TelProperty("GwSetting_rtcp-audio-interval-msec", Property.PropertyType.TypeString, Property.PropertyFlag.System, "5000"));
            // gateway
            properties.Add(new TelProperty("GwGateway_username", Property.PropertyType.TypeString, Property.PropertyFlag.System, "XCC"));
            // The gateway username defaults to "XCC", and the password defaults to an empty
            // string.
            properties.Add(new TelProperty("GwGateway_password", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // The realm, from-user and from-domain entries default to empty strings.
            properties.Add(new TelProperty("GwGateway_realm", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Empty by default.
            properties.Add(new TelProperty("GwGateway_from-user", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Empty by default.
            properties.Add(new TelProperty("GwGateway_from-domain", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Stored as the text "true".
            properties.Add(new TelProperty("GwGateway_caller-id-in-from", Property.PropertyType.TypeString, Property.PropertyFlag.System, "true"));
            // Expiry "600" and retry "30" are strings, like the other gateway entries.
            properties.Add(new TelProperty("GwGateway_expire-seconds", Property.PropertyType.TypeString, Property.PropertyFlag.System, "600"));
            // Registration is off by default, written as the text "false".
            properties.Add(new TelProperty("GwGateway_register", Property.PropertyType.TypeString, Property.PropertyFlag.System, "false"));
            // The string "30".
            properties.Add(new TelProperty("GwGateway_retry-seconds", Property.PropertyType.TypeString, Property.PropertyFlag.System, "30"));
            // Empty extension by default.
            properties.Add(new TelProperty("GwGateway_extension", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Stored as the text "true".
            properties.Add(new TelProperty("GwGateway_extension-in-contact", Property.PropertyType.TypeString, Property.PropertyFlag.System, "true"));
            // Ping interval "30", with ping monitoring "true".
            properties.Add(new TelProperty("GwGateway_ping", Property.PropertyType.TypeString, Property.PropertyFlag.System, "30"));
            // Stored as the text "true".
            properties.Add(new TelProperty("GwGateway_ping-monitoring", Property.PropertyType.TypeString, Property.PropertyFlag.System, "true"));

            // B2Bua Sofia
            properties.AddRange(InitB2BuaSofiaProperties());
            // Added right after the entries returned by InitB2BuaSofiaProperties, so it follows
            // that block in the system list.
            properties.Add(new TelProperty("GwB2BuaSetting_context", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));

            // Add line properties
            List<Property> lineProperties = new List<Property>();
            // Per-line list, passed to Init as its second argument. It repeats the name LineName,
            // independent of the system-level entry.
            lineProperties.Add(new TelProperty("LineName", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // The only TypeGuid entry in this method. It defaults to Guid.Empty.
            lineProperties.Add(new TelProperty("LineGUID", Property.PropertyType.TypeGuid, Property.PropertyFlag.System, Guid.Empty));
            // Empty by default.
            lineProperties.Add(new TelProperty("LineNameExternal", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // The writable LineAddress defaults to empty. LineAddress0 below is read-only.
            lineProperties.Add(new TelProperty("LineAddress", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Read-only, empty by default.
            lineProperties.Add(new TelProperty("LineAddress0", Property.PropertyType.TypeString, Property.PropertyFlag.ReadOnly, ""));
            // The read-only count defaults to 1, matching the single indexed entry LineAddress0.
            lineProperties.Add(new TelProperty("LineAddresses", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, 1));
            // Numeric default of 0.
            lineProperties.Add(new TelProperty("LineAddressID", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 0));
            // The two service strings default to empty.
            lineProperties.Add(new TelProperty("CnoServiceRegKey", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Empty by default.
            lineProperties.Add(new TelProperty("CnoServiceStream", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // A string tag and a numeric tag, defaulting to an empty string and 0.
            lineProperties.Add(new TelProperty("TagString", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Defaults to 0.
            lineProperties.Add(new TelProperty("TagLong", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 0));

            // The same five flags as SystemFlags: call control, call info, party info, message
            // waiting and conference call.
            lineProperties.Add(new TelProperty("LineFlags", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, CALBEREL.Atlas.Telephony.enumLineFlags.Line_HasCallControl | CALBEREL.Atlas.Telephony.enumLineFlags.Line_HasCallInfo | CALBEREL.Atlas.Telephony.enumLineFlags.Line_HasPartyInfo | CALBEREL.Atlas.Telephony.enumLineFlags.Line_SupportsMessageWaiting | CALBEREL.Atlas.Telephony.enumLineFlags.Line_HasConferenceCall));
            // Transfer and complete modes are read-only and default to 0.
            lineProperties.Add(new TelProperty("TransferModes", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, 0));
            // Defaults to 0.
            lineProperties.Add(new TelProperty("CompleteModes", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, 0));

            // Features and FeaturesWithEvents get the same raw value, cast from an integer to
            // enumFeatures. If one changes, compare it against the other.
            lineProperties.Add(new TelProperty("Features", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, (CALBEREL.Atlas.Telephony.enumFeatures)2096));
            // Same raw value as Features above.
            lineProperties.Add(new TelProperty("FeaturesWithEvents", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, (CALBEREL.Atlas.Telephony.enumFeatures)2096));

            // The read-only feature and call-info entries from here down to LinePickupFlags
            // default to 0.
            lineProperties.Add(new TelProperty("FeaturesReadonly", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, 0));
            // Defaults to 0.
            lineProperties.Add(new TelProperty("CallInfos", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, 0));
            // Defaults to 0.
            lineProperties.Add(new TelProperty("CallInfosWithEvents", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, 0));
            // Defaults to 0.
            lineProperties.Add(new TelProperty("CallInfosReadonly", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, 0));
            // Defaults to 0.
            lineProperties.Add(new TelProperty("LinePickupFlags", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, 0));
            // ORs six forward flags: active, cancel, busy, static, unavailable and no-answer
            // forwarding.
            lineProperties.Add(new TelProperty("FeatureForwardFlags", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, CALBEREL.Atlas.Telephony.enumFeatureForwardFlags.Forward_FeatureActive | CALBEREL.Atlas.Telephony.enumFeatureForwardFlags.Forward_FeatureCancel | CALBEREL.Atlas.Telephony.enumFeatureForwardFlags.Forward_HasBusyForward | CALBEREL.Atlas.Telephony.enumFeatureForwardFlags.Forward_HasStaticForward | CALBEREL.Atlas.Telephony.enumFeatureForwardFlags.Forward_HasUnavailableForward | CALBEREL.Atlas.Telephony.enumFeatureForwardFlags.Forward_HasNoAnswerForward));

            // The conference limit and both agent entries are read-only and default to 0.
            lineProperties.Add(new TelProperty("MaxConferenceCalls", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, 0));
            // Defaults to 0.
            lineProperties.Add(new TelProperty("AgentStates", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, 0));
            // Defaults to 0.
            lineProperties.Add(new TelProperty("AgentMaxGroups", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, 0));
            // Read-only, defaulting to true.
            lineProperties.Add(new TelProperty("Secure", Property.PropertyType.TypeBool, Property.PropertyFlag.ReadOnly, true));
            // Stores enumCstaDeviceCategory.XCstaCategory_PhoneCallControl cast to int.
            lineProperties.Add(new TelProperty("CSTADeviceCategory", Property.PropertyType.TypeLong, Property.PropertyFlag.ReadOnly, (int)enumCstaDeviceCategory.XCstaCategory_PhoneCallControl));
            // Two tokens separated by a semicolon, "fs" and "fmc".
            lineProperties.Add(new TelProperty("LineClass", Property.PropertyType.TypeString, Property.PropertyFlag.ReadOnly, "fs;fmc"));

            // Writable numeric default of 0, next to the read-only CallInfos entries above.
            lineProperties.Add(new TelProperty("CallInfosExternal", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 0));

            // 0xffffffff is a uint constant above int.MaxValue, so the cast has to be unchecked to
            // compile. The result is -1, with all 32 bits set. ANDing any 32-bit value with it
            // leaves that value unchanged.
            lineProperties.Add(new TelProperty("MaskLineFlags", Property.PropertyType.TypeLong, Property.PropertyFlag.System, unchecked((int)(0xffffffff))));
            // Same all-bits value, -1.
            lineProperties.Add(new TelProperty("MaskTransferModes", Property.PropertyType.TypeLong, Property.PropertyFlag.System, unchecked((int)(0xffffffff))));
            // Same all-bits value, -1.
            lineProperties.Add(new TelProperty("MaskCompleteModes", Property.PropertyType.TypeLong, Property.PropertyFlag.System, unchecked((int)(0xffffffff))));
            // Same all-bits value, -1.
            lineProperties.Add(new TelProperty("MaskLinePickupFlags", Property.PropertyType.TypeLong, Property.PropertyFlag.System, unchecked((int)(0xffffffff))));
            // Same all-bits value, -1.
            lineProperties.Add(new TelProperty("MaskFeatures", Property.PropertyType.TypeLong, Property.PropertyFlag.System, unchecked((int)(0xffffffff))));
            // Same all-bits value, -1.
            lineProperties.Add(new TelProperty("MaskLineStateFlags", Property.PropertyType.TypeLong, Property.PropertyFlag.System, unchecked((int)(0xffffffff))));
            // MaskCallStateFlags and MaskCallStateFlags2 are separate entries, and both are all
            // bits set.
            lineProperties.Add(new TelProperty("MaskCallStateFlags", Property.PropertyType.TypeLong, Property.PropertyFlag.System, unchecked((int)(0xffffffff))));
            // Same all-bits value, -1.
            lineProperties.Add(new TelProperty("MaskCallStateFlags2", Property.PropertyType.TypeLong, Property.PropertyFlag.System, unchecked((int)(0xffffffff))));
            // Same all-bits value, -1.
            lineProperties.Add(new TelProperty("MaskCallInfos", Property.PropertyType.TypeLong, Property.PropertyFlag.System, unchecked((int)(0xffffffff))));
            // Same all-bits value, -1.
            lineProperties.Add(new TelProperty("MaskAgentStates", Property.PropertyType.TypeLong, Property.PropertyFlag.System, unchecked((int)(0xffffffff))));
            // The last of the eleven Mask entries, each defaulting to all bits set.
            lineProperties.Add(new TelProperty("MaskFeatureForwardFlags", Property.PropertyType.TypeLong, Property.PropertyFlag.System, unchecked((int)(0xffffffff))));

            // ORs sixteen event filter members, covering call info and state, line, device,
            // couple, digit, message waiting, forward, park, phone, unknown, agent and one-step
            // transfer and conference events.
            lineProperties.Add(new TelProperty("EventFilter", Property.PropertyType.TypeLong, Property.PropertyFlag.System, CALBEREL.Atlas.Telephony.enumEventFilter.Clear_CallInfo_Event | CALBEREL.Atlas.Telephony.enumEventFilter.Call_Info_Event | CALBEREL.Atlas.Telephony.enumEventFilter.Call_State_Event | CALBEREL.Atlas.Telephony.enumEventFilter.Line_State_Event | CALBEREL.Atlas.Telephony.enumEventFilter.Device_Specific_Event | CALBEREL.Atlas.Telephony.enumEventFilter.Couple_Event | CALBEREL.Atlas.Telephony.enumEventFilter.Digit_Event | CALBEREL.Atlas.Telephony.enumEventFilter.Message_Waiting_Event | CALBEREL.Atlas.Telephony.enumEventFilter.Feature_Forward | CALBEREL.Atlas.Telephony.enumEventFilter.CallParkRetrieved_Event | CALBEREL.Atlas.Telephony.enumEventFilter.Phone_Event | CALBEREL.Atlas.Telephony.enumEventFilter.Unknown_Event | CALBEREL.Atlas.Telephony.enumEventFilter.Agent_Event | CALBEREL.Atlas.Telephony.enumEventFilter.Line_Event | CALBEREL.Atlas.Telephony.enumEventFilter.OneStepTransfer_Event | CALBEREL.Atlas.Telephony.enumEventFilter.OneStepConference_Event));
            // -1 has every bit set in two's complement, so the enum value includes every
            // line-change flag.
            lineProperties.Add(new TelProperty("LineChangeFilter", Property.PropertyType.TypeLong, Property.PropertyFlag.System, unchecked((CALBEREL.Atlas.Telephony.enumLineChange)(-1))));
            // Zero, so no phone-change flags are selected, even though EnablePhone below defaults
            // to true.
            lineProperties.Add(new TelProperty("PhoneChangeFilter", Property.PropertyType.TypeLong, Property.PropertyFlag.System, (CALBEREL.Atlas.Telephony.enumPhoneChange)0));
            // ORs six features: consult, consult 2, one-step conference, one-step transfer,
            // transfer and transfer 2.
            lineProperties.Add(new TelProperty("FeatureFilter", Property.PropertyType.TypeLong, Property.PropertyFlag.System, CALBEREL.Atlas.Telephony.enumFeatures.Features_Consult | CALBEREL.Atlas.Telephony.enumFeatures.Features_Consult2 | CALBEREL.Atlas.Telephony.enumFeatures.Features_OneStepConference | CALBEREL.Atlas.Telephony.enumFeatures.Features_OneStepTransfer | CALBEREL.Atlas.Telephony.enumFeatures.Features_Transfer | CALBEREL.Atlas.Telephony.enumFeatures.Features_Transfer2));
            // Zero, so no agent-change flags are selected, which matches EnableAgent defaulting to
            // false.
            lineProperties.Add(new TelProperty("AgentChangeFilter", Property.PropertyType.TypeLong, Property.PropertyFlag.System, (CALBEREL.Atlas.Telephony.enumAgentChange)0));
            // -1 again selects every call-change flag.
            lineProperties.Add(new TelProperty("CallChangeFilter", Property.PropertyType.TypeLong, Property.PropertyFlag.System, unchecked((CALBEREL.Atlas.Telephony.enumCallChange)(-1))));
            // -1 selects every call-info flag.
            lineProperties.Add(new TelProperty("CallInfoFilter", Property.PropertyType.TypeLong, Property.PropertyFlag.System, unchecked((CALBEREL.Atlas.Telephony.enumCallInfo)(-1))));
            // Defaults to Address_All.
            lineProperties.Add(new TelProperty("CallNumberFilter", Property.PropertyType.TypeLong, Property.PropertyFlag.System, CALBEREL.Atlas.Telephony.enumCallNumbers.Address_All));
            // Agent is off and phone is on by default.
            lineProperties.Add(new TelProperty("EnableAgent", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Defaults to true.
            lineProperties.Add(new TelProperty("EnablePhone", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Defaults to false.
            lineProperties.Add(new TelProperty("EnableAutoLineOpen", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // The time-handling switches both default to false.
            lineProperties.Add(new TelProperty("UTCTime", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Defaults to false.
            lineProperties.Add(new TelProperty("DisablePBXTime", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // The assisted-dial and CLIP strings from here down default to empty, and the mode
            // defaults to 0.
            lineProperties.Add(new TelProperty("AnyDeviceIndependentNumber", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Empty by default.
            lineProperties.Add(new TelProperty("AssistedDialCLIP", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Empty by default.
            lineProperties.Add(new TelProperty("AssistedDialCLIPIntern", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Numeric mode, defaulting to 0.
            lineProperties.Add(new TelProperty("AssistedDialCLIPMode", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 0));
            // Empty by default.
            lineProperties.Add(new TelProperty("AssistedCallerClipFirstLeg", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Customized CLIP is off by default, while the script entry below still holds a
            // default value.
            lineProperties.Add(new TelProperty("EnableCustomizedDialClip", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // A script file name and a number, separated by "|". Both parts stay as one string.
            lineProperties.Add(new TelProperty("CustomizedDialClipScript", Property.PropertyType.TypeString, Property.PropertyFlag.System, "DemoScript.ps1|2000"));
            // Empty by default.
            lineProperties.Add(new TelProperty("AssistedDialNumber", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Numeric default of 45.
            lineProperties.Add(new TelProperty("AssistedCallTimeout", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 45));
            // Empty redirecting ID by default. The one-number switch below defaults to true.
            lineProperties.Add(new TelProperty("RedirectingId", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // Defaults to true.
            lineProperties.Add(new TelProperty("UseRedirectingIdAsOneNumber", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Defaults to false, and the name is spelled exactly as it stands.
            lineProperties.Add(new TelProperty("UseExstensionAsRedirectingId", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Call checking is on by default, with an interval value of 30000.
            lineProperties.Add(new TelProperty("EnableCheckCalls", Property.PropertyType.TypeBool, Property.PropertyFlag.System, true));
            // Defaults to 30000.
            lineProperties.Add(new TelProperty("IntervalCheckCalls", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 30000));
            // Defaults to false.
            lineProperties.Add(new TelProperty("DisableBypassMedia", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // The softphone alive and fail intervals default to 1800 and 60.
            lineProperties.Add(new TelProperty("XccSoftphoneAliveInterval", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 1800));
            // Defaults to 60.
            lineProperties.Add(new TelProperty("XccSoftphoneFailInterval", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 60));
            // Empty password string by default.
            lineProperties.Add(new TelProperty("XccSoftphonePw", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // The SIP softphone and permanent-register switches both default to false.
            lineProperties.Add(new TelProperty("XccSipSoftphone", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // Defaults to false.
            lineProperties.Add(new TelProperty("XccSipSoftphonePermanentRegister", Property.PropertyType.TypeBool, Property.PropertyFlag.System, false));
            // The jitter log border defaults to 50 and the packet-loss border to 0. The names are
            // spelled exactly as they stand.
            lineProperties.Add(new TelProperty("XccCallQualitiyJitterLogBorder", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 50));
            // Defaults to 0.
            lineProperties.Add(new TelProperty("XccCallQualitiyAvgPackageLostLogBorder", Property.PropertyType.TypeLong, Property.PropertyFlag.System, 0));
            // Empty by default.
            lineProperties.Add(new TelProperty("XccOwnerDisplayName", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));
            // The last line entry. It is an empty string, and the call list that follows is passed
            // to Init with no entries.
            lineProperties.Add(new TelProperty("SoftphoneClientConfig", Property.PropertyType.TypeString, Property.PropertyFlag.System, ""));


            // Add call properties
            List<Property> callProperties = new List<Property>();

            // Init underlaying PBX
            Init(properties, lineProperties, callProperties);
        }
    }
}
