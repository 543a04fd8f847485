/*
 * A COM-registered SIP gateway built on XccGatewayBase. The constructor sets up its properties and
 * checks that each one is listed in at least one of five change-tracking name arrays. Start is
 * guarded by the m_starting and m_stopped flags under m_syncRoot. It resets the per-run flags,
 * reparses the dial-in lists, subscribes to session leg events, builds the caller-ID regex
 * adaptors and then reports the PBX as UP. Stop and a failed Start both go through InternalStop.
 * TryGetInternalDiversionNumber compiles its pattern lazily and stops trying after the first
 * compile failure, until the next Start.
 */
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using CALBEREL.Atlas.Telephony.PBX;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.PBX.Tasks;
using XpTel3Net;
using static CALBEREL.Atlas.Telephony.PBX.TelPbx;
using FreeSwitchProperty = CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Property;
using SofiaProperty = XpTel3Net.Property;

namespace CALBEREL.Atlas.Telephony.PBX
{
    [ComVisible(true)]
    [Guid("39F39629-6238-4B2D-836B-5B5F8359920F")]
    [ProgId("FsGatewayPbx.PhoneCmd")]
    [ClassInterface(ClassInterfaceType.None)]
    public partial class FsGatewayPbx : XccGatewayBase
    {
        /// <summary>
        /// Stays null until the first call to TryGetInternalDiversionNumber builds it from
        /// XccInternalDiversionPattern. Once built it is kept and reused; Start does not clear it.
        /// </summary>
        private Regex m_internalDiversionExpr;
        /// <summary>
        /// Set when compiling the pattern fails, so later lookups return false at once instead of
        /// throwing again on each call. Start clears only this flag, so a pattern that failed to
        /// compile is tried again on the next start.
        /// </summary>
        private bool m_internalDiversionExprIsWrong;

        protected profile m_sofiaProfile;
        protected gateway m_sofiaGateway;
        protected profile m_sofiaB2BuaProfile;
        protected gateway m_sofiaB2buaGateway;

        protected string m_conferenceDialplanExp;
        internal ConcurrentDictionary<string, string> m_testCallNumbers;
        /// <summary>
        /// Cleared by Start together with m_configWrittenComplete before any configuration is
        /// produced for the new run.
        /// </summary>
        protected bool m_configWritten;
        /// <summary>
        /// Cleared at the very top of Start, before the restart guard, so even a rejected Start
        /// call resets it.
        /// </summary>
        private bool m_possibleRestart;
        private int m_sipErrorCounter;

        /// <summary>
        /// Returns false with empty outputs when the pattern is known to be bad, the header is null
        /// or empty, or compiling or matching throws. Otherwise group 1 is the name and group 2 is
        /// the number, both trimmed. A header the pattern does not match still returns true with
        /// two empty strings, because groups of a failed Match have empty values. Callers must
        /// therefore test the outputs, not just the return value.
        /// </summary>
        internal bool TryGetInternalDiversionNumber(string a_diversionHeader, out string a_name, out string a_number)
        {
            // The outputs are preset here so every false return leaves them defined as empty
            // strings.
            a_name = string.Empty;
            a_number = string.Empty;

            if (m_internalDiversionExprIsWrong || string.IsNullOrEmpty(a_diversionHeader))
                return false;

            if (m_internalDiversionExpr == null)
            {
                try
                {
                    // A property value that is not a string, a null pattern or invalid regex
                    // syntax all throw here and end in the catch below. Compiled mode costs time
                    // up front, but the instance is cached and reused for every later header.
                    m_internalDiversionExpr = new Regex((string)Properties["XccInternalDiversionPattern"].Value, RegexOptions.Compiled);

                }
                catch (Exception x)
                {
                    Log.Write(Log.FileInfo(), x);
                    // Remembering the failure means a bad pattern is logged once per run rather
                    // than on every diversion header.
                    m_internalDiversionExprIsWrong = true;
                    return false;
                }
            }

            try
            {

                // With a pattern such as "(.*)<(\d+)>" and the header "Desk <4711>", this gives
                // name "Desk" and number "4711".
                Match m = m_internalDiversionExpr.Match(a_diversionHeader);

                a_name = m.Groups[1].Value.Trim();
                a_number = m.Groups[2].Value.Trim();
                return true;
            }
            catch (Exception x)
            {
                // Any failure while matching is logged and turned into a false return with the
                // empty outputs from above.
                Log.Write(Log.FileInfo(), x);
            }

            return false;
        }

        internal string GlobalFollowMeNumberE164 { get; private set; } = string.Empty;

        private object m_perfMonLock = new object();
        private DateTime m_timestampCallQualityInfo = DateTime.Now;

        /// <summary>
        /// Filled from ParseConferenceDialInData on each Start. The list is cleared first, so
        /// repeated starts replace its entries rather than append duplicates. The field is
        /// readonly: the list object stays the same and only its contents change.
        /// </summary>
        private readonly List<(string lang, string number)> m_conferenceDialInDataParsed =
            new List<(string lang, string number)>();

        /// <summary>
        /// Rebuilt on each Start from ParseCallCenterDialInData in the same clear-then-fill way as
        /// the conference list.
        /// </summary>
        private readonly List<(string queueName, string domain, string number)> m_callCenterDialInDataParsed =
            new List<(string queueName, string domain, string number)>();

        /// <summary>
        /// Starts true so the first Start can pass its guard. Start sets it to false, and it stays
        /// false after a successful start.
        /// </summary>
        private bool m_stopped = true;
        /// <summary>
        /// Taken by both Start and Dispose, so a start and a dispose cannot run interleaved on the
        /// same instance.
        /// </summary>
        private readonly object m_syncRoot = new object();

        /// <summary>
        /// This and the four arrays below are concatenated by ValidateProperties. Every property in
        /// Properties has to appear in at least one of them, otherwise a
        /// PropertyInitializationException is logged. A name may sit in several arrays:
        /// XccLoopbackDevicePattern is in both the ACL and logging lists.
        /// </summary>
        private readonly string[] m_dialplanRelevantProps =
        {
            "XccRestrictiveNat",
            "EnableJitterBuffer",
            "SP2SPEnableJitterBuffer",
            "JitterBufferInitialSize",
            "JitterBufferMaxSize",
            "JitterBufferActivatePLC",
            "JitterBufferMaxDrift",
            "EnableJitterBufferDebugging",
            "XccMaxSessionTransfers",
            "XccUseAdaptedInboundCallerClipOnLeg2",
            "XccSipEarlyRingBack",
            "XccSipEarlyRingBackSound",
            "XccSipEarlyMedia",
            "XccForceSip180Ringing",
            "XccBlindTransferRingbackEnabled",
            "XccSipIgnoreEarlyMedieAnyDevice",
            "XccFromHeaderAsCLIP",
            "XccQueueNumberAsFromHeaderForCTI",
            "XccBypassMediaInboundDirectly",
            "ConferencePermitted",
            "ConferenceDialInData",
            "ConferenceUseInBandDtmf",
            "ConferenceEnableJitterBuffer",
            "CallCenterRecordingEnabled",
            "SpBridgeEarlyMediaOutbound",
            "SpRingBack",
            "SpForceRingBack",
            "SpForceCodec",
            "SpExtraSipHeaderFilter",
            "XccCallerIdType",
            "CallCenterPermitted",
            "CallCenterDialInData",
            "CustomizingNumbers",
        };

        /// <summary>
        /// Tracked names grouped as ACL-relevant; membership is only ever checked by name equality.
        /// </summary>
        private readonly string[] m_aclRelevantProps =
        {
            "XccRegisterACLs",
            "TraceSipEnabled",
            "TraceRTPPortRange",
            "XccDumpTraceFileSize",
            "TraceArguments",
            "TraceSpArguments",
            "TraceInterface",
            "TraceShowWindow",
            "XccLoopbackDevicePattern"
        };

        /// <summary>
        /// Tracked names grouped as logging-relevant. The comparison is case-sensitive, so spelling
        /// must match the property name exactly.
        /// </summary>
        private readonly string[] m_loggingRelevantProps =
        {
            "LogFile",
            "LogMode2",
            "LogLevel",
            "LogCommand",
            "XccLoopbackDevicePattern",
            "XccGwTraceWinDumpInterface",
            "XccGwTraceWinDumpLoopbackInterface",
        };

        /// <summary>
        /// Tracked names grouped as needing no restart. XccGwFirstRun is listed twice; the Any
        /// check in ValidateProperties treats duplicates the same as a single entry.
        /// XccInternalDiversionPattern also appears in the gateway list.
        /// </summary>
        private readonly string[] m_noRestartNeeded =
        {
            "XccGwFirstRun",
            "Version",
            "SystemCLSID",
            "SystemName",
            "SystemFlags",
            "XccGwFirstRun",

            "LineName",
            "LineNameDescription",
            "FilterNumbers",
            "LineCfgDlgDescription",

            "EnableRegCfg",
            "ReplaceNumbers",

            "CheckStoppedIntervall",
            "XccSoftphoneTimeOutInterval",

            "XccGatewayOutPrefix",
            "XccGatewayInPrefix",
            "XccInternalDiversionPattern",

            "XccOverwriteProfile",
            "XccOverwriteDialplan",
            "XccOverwriteDirectory",
            "XccOverwriteACL",
            "XccDiversionHeaderFwdFormat",
            "XccLineNumberAsClipFirstLeg",
            "XccLineNumberAsClipSecondLeg",
            "XccAgentContactAsE164",
            "ConferenceDialInNumber",

            "ConfigCommand",
            "XccFmcNoFlags",
        };

        /// <summary>
        /// Tracked names grouped as gateway-relevant. A few B2Bua settings, such as
        /// inbound-late-negotiation and nonce-ttl, are listed twice, which has no effect on the
        /// membership check.
        /// </summary>
        private readonly string[] m_gatewayRelevantProps =
        {
            "XccProfileName",
            "XccGatewayType",
            "XccUseDirectRedirecting",
            "XccGlobalFmcExt",
            "XccGlobalVirtualFollowMeUserNo",
            "XccGlobalFmcExtOnXccSide",
            "XccGwCnoGuid",
            "XccGwListedDirectoryNumbers",
            "XccUseRedirectionIdOnFmc",
            "XccDiversionPattern",
            "XccInternalDiversionPattern",
            "XccToHeaderFormat",
            "XccDiversionHeaderFormat",
            "XccFollowMeFormat",
            "XccLineAddressFormat",
            "XccClipNoScreeningFormat",
            "XccFromHeaderFormat",
            "XccFromHeaderFormatIntern",
            "XccCTIAgentCallingNumberFormat",
            "XccAdaptFromHeader",
            "XCCAdaptFromHeaderIntern",
            "XCCAdaptFromHeaderInbound",
            "XccAdaptCSTAAddress",
            "XccTestCallNumbers",

            "AnyDeviceRangePattern",
            "XccBypassMedia",
            "AnyDeviceDtmfDuration",

            "ConferenceUsePrefixForDialIn",
            "ConferenceDialingNumber",
            "ConferenceUseCanonicalFormatAsPretty",

            "SpDtmfDuration",

            "ShowForwardNoAnswer",
            "ShowForwardBusy",
            "ShowForwardBusy_2",
            "ShowForwardBusy_3",
            "ShowForwardUnavailable",
            "ShowForwardUnavailable_2",

            "XccB2BuaEnabled",
            "XccB2BuaKeepAliveInterval",
            "XccB2BuaMaxThreadCount",
            "XccB2BuaSipProtocol",
            "XccB2BuaCallerIdType",
            "XccExternalIpAddress",
            "XccGwLocalIP",
            "XccGwLocalPort",
            "XccGwPbxIP",
            "XccGwPbxPort",
            "XccSipProtocol",
            "XccUseLocalIpAsFromDomain",
            "XccGwB2BuaLocalIP",
            "XccGwB2BuaLocalPort",
            "XccGwB2BuaRemotePort",
            "XccDtmfPayloadType",
            "XccLocalACLs",
            "XccWanV4ACLs",
            "XccRtpAutonatEnabled",

            "GwDomainName",
            "GwDomainAlias",
            "GwDomainParse",
            "GwSetting_user-agent-string",
            "GwSetting_debug",
            "GwSetting_sip-trace",
            "GwSetting_sip-capture",
            "GwSetting_dialplan",
            "GwSetting_context",
            "GwSetting_dtmf-type",
            "GwSetting_dtmf-duration",
            "GwSetting_rfc2833-pt",
            "GwSetting_inbound-codec-prefs",
            "GwSetting_outbound-codec-prefs",
            "GwSetting_hold-music",
            "GwSetting_rtp-timer-name",
            "GwSetting_local-network-acl",
            "GwSetting_manage-presence",
            "GwSetting_inbound-codec-negotiation",
            "GwSetting_inbound-late-negotiation",
            "GwSetting_nonce-ttl",
            "GwSetting_auth-calls",
            "GwSetting_sip-port",
            "GwSetting_rtp-ip",
            "GwSetting_sip-ip",
            "GwSetting_ext-rtp-ip",
            "GwSetting_ext-sip-ip",
            "GwSetting_enable-3pcc",
            "GwSetting_inbound-use-callid-as-uuid",
            "GwSetting_caller-id-type",
            "GwSetting_rtcp-audio-interval-msec",

            "GwB2BuaDomainName",
            "GwB2BuaDomainAlias",
            "GwB2BuaDomainParse",
            "GwB2BuaSetting_user-agent-string",
            "GwB2BuaSetting_stun-enabled",
            "GwB2BuaSetting_stun-auto-disable",
            "GwB2BuaSetting_debug",
            "GwB2BuaSetting_sip-trace",
            "GwB2BuaSetting_sip-capture",
            "GwB2BuaSetting_dialplan",
            "GwB2BuaSetting_context",
            "GwB2BuaSetting_dtmf-type",
            "GwB2BuaSetting_dtmf-duration",
            "GwB2BuaSetting_rfc2833-pt",
            "GwB2BuaSetting_inbound-codec-prefs",
            "GwB2BuaSetting_outbound-codec-prefs",
            "GwB2BuaSetting_hold-music",
            "GwB2BuaSetting_rtp-timer-name",
            "GwB2BuaSetting_rtp-rewrite-timestamps",
            "GwB2BuaSetting_manage-presence",
            "GwB2BuaSetting_inbound-codec-negotiation",
            "GwB2BuaSetting_inbound-late-negotiation",
            "GwB2BuaSetting_nonce-ttl",
            "GwB2BuaSetting_auth-calls",
            "GwB2BuaSetting_sip-port",
            "GwB2BuaSetting_rtp-ip",
            "GwB2BuaSetting_sip-ip",
            "GwB2BuaSetting_ext-rtp-ip",
            "GwB2BuaSetting_ext-sip-ip",
            "GwB2BuaSetting_local-network-acl",
            "GwB2BuaSetting_apply-candidate-acl",
            "GwB2BuaSetting_apply-inbound-acl",
            "GwB2BuaSetting_enable-3pcc",
            "GwB2BuaSetting_inbound-use-callid-as-uuid",
            "GwB2BuaSetting_tls",
            "GwB2BuaSetting_tls-only",
            "GwB2BuaSetting_tls-bind-params",
            "GwB2BuaSetting_tls-sip-port",
            "GwB2BuaSetting_tls-passphrase",
            "GwB2BuaSetting_tls-verify-date",
            "GwB2BuaSetting_tls-verify-depth",
            "GwB2BuaSetting_tls-verify-in-subjects",
            "GwB2BuaSetting_tls-version",
            "GwB2BuaSetting_tls-ciphers",
            "GwB2BuaSetting_inbound-late-negotiation",
            "GwB2BuaSetting_zrtp-passthru",
            "GwB2BuaSetting_nonce-ttl",
            "GwB2BuaSetting_inbound-reg-force-matching-username",
            "GwB2BuaSetting_auth-all-packets",
            "GwB2BuaSetting_ws-binding",
            "GwB2BuaSetting_caller-id-type",
            "GwB2BuaSetting_manual-redirect",
            "GwB2BuaSetting_rtcp-audio-interval-msec",
            "GwB2BuaSetting_rtcp-video-interval-msec",

            "GwGateway_username",
            "GwGateway_password",
            "GwGateway_realm",
            "GwGateway_from-user",
            "GwGateway_from-domain",
            "GwGateway_caller-id-in-from",
            "GwGateway_expire-seconds",
            "GwGateway_register",
            "GwGateway_retry-seconds",
            "GwGateway_extension",
            "GwGateway_extension-in-contact",
            "GwGateway_ping",
            "GwGateway_ping-monitoring",

            "GwB2BuaGateway_username",
            "GwB2BuaGateway_password",
            "GwB2BuaGateway_realm",
            "GwB2BuaGateway_from-user",
            "GwB2BuaGateway_from-domain",
            "GwB2BuaGateway_caller-id-in-from",
            "GwB2BuaGateway_expire-seconds",
            "GwB2BuaGateway_register",
            "GwB2BuaGateway_retry-seconds",
            "GwB2BuaGateway_extension",
            "GwB2BuaGateway_extension-in-contact",
            "GwB2BuaGateway_ping",
            "GwB2BuaGateway_ping-monitoring"
        };

        private readonly Dictionary<string, string> m_propsBeforeChange = new Dictionary<string, string>();
        private readonly Dictionary<string, string> m_propsAfterChange = new Dictionary<string, string>();

        /// <summary>
        /// The order matters. InitProperies must fill Properties before ValidateProperties walks
        /// them, and the change handler is attached last. Any property change raised during setup
        /// therefore never reaches EvtOnPropertyChange.
        /// </summary>
        public FsGatewayPbx()
        {
            m_conferenceDialplanExp = null;              //  cache for dynamically builded expressions
            m_enableOutOfServiceEventWithValidDescriptionOnly = true;
            m_sipErrorCounter = 0;
            m_cnoServiceClass = null;
            // The B2Bua status starts as not started, offline and with an empty message until a
            // run reports otherwise.
            B2BuaStarted = false;
            B2BuaOnline = false;
            B2BuaStatusMessage = "";

            //
            //  every gateway have custom properties individual for its type (SIP, FAX, ..).
            //  These properties are displayed When user selects "Configure Gateway".
            //  Simply configure this control then.
            //  Properties can be served by the CP Explorer
            //

            //
            // add properties here
            //
            InitProperies();
            // Only logs untracked properties; it never throws, so construction continues even with
            // a bad property list.
            ValidateProperties();
            OnPropertyChange += EvtOnPropertyChange;
        }

        /// <summary>
        /// For each property, the five tracked-name arrays are searched in turn. The exception is
        /// thrown and caught within the same iteration, so an untracked name produces one log entry
        /// and the loop moves on to the next property.
        /// </summary>
        private void ValidateProperties()
        {
            // Concat is lazy, so nothing is copied: each Any call re-enumerates the five arrays.
            // The cost is the number of properties times the number of tracked names.
            var allGwProps = m_gatewayRelevantProps
                .Concat(m_aclRelevantProps)
                .Concat(m_loggingRelevantProps)
                .Concat(m_noRestartNeeded)
                .Concat(m_dialplanRelevantProps);

            for (var i = 0; i < Properties.Count; i++)
            {
                try
                {
                    if (allGwProps.Any(x => x == Properties[i].Name))
                        continue;

                    throw new PropertyInitializationException(
                        "All properties assigned to this gateway must be tracked for changes, this is not the case for Property " +
                        Properties[i].Name);
                }
                catch (PropertyInitializationException x)
                {
                    Log.Write(Log.FileInfo(), x);
                }
            }
        }

        /// <summary>
        /// Runs under m_syncRoot so it cannot overlap a Start. Cleanup and base.Dispose happen only
        /// when disposing is true and the instance is not yet disposed, so a call with disposing
        /// false does nothing here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock (m_syncRoot)
            {
                if (disposing && !m_disposed)
                {
                    // Detaching the handler first stops property changes from reaching this
                    // instance while its timer and trace objects are being disposed.
                    OnPropertyChange -= EvtOnPropertyChange;
                    // The null-conditional calls cover runs where the timer, trace dumps or wait
                    // handle were never created.
                    m_softphoneCleanupTimer?.Dispose();
                    m_tcpDump?.Dispose();
                    m_tcpDumpSp?.Dispose();
                    m_stopWaitHanlde?.Dispose();
                    base.Dispose(disposing);
                }
            }
        }

        public override void Start()
        {
            // Called before any flag changes, so an uninitialized instance is rejected without
            // touching state.
            VerifyInitialized();

            m_possibleRestart = false;

            // Unlocked fast path; the same test is repeated inside the lock. Two threads could
            // both pass this first check, and only the locked re-check lets just one of them
            // continue.
            if (m_starting || !m_stopped)
            {
                Log.Write(Log.FileInfo(), Log.Prio.Notice, $"SIP Gateway is currently restarting");
                return;
            }

            lock (m_syncRoot)
            {
                if (m_starting || !m_stopped)
                {
                    Log.Write(Log.FileInfo(), Log.Prio.Notice, $"SIP Gateway is currently restarting");
                    return;
                }

                try
                {
                    // Logging is updated before the run flags are set, so messages from the rest
                    // of the start go to the current log settings.
                    UpdateLogging(true);

                    // Setting m_starting and clearing m_stopped makes any concurrent or repeated
                    // Start return from the guard. The finally clears m_starting, but m_stopped
                    // stays false after success, so a second Start is rejected until a stop sets
                    // it again.
                    m_starting = true;
                    m_stopped = false;
                    m_configWritten = false;
                    m_configWrittenComplete = false;
                    m_internalDiversionExprIsWrong = false;

                    // An existing session is reused; only the first start takes the SessionControl
                    // singleton.
                    if (XccSession == null)
                    {
                        XccSession = SessionControl.Instance;
                    }

                    // ackquire loopback adapter index if necessary (not needed for SP.)
                    string errorMessage = null;
                    // The loopback adapter index is looked up only when B2Bua is enabled and the
                    // session runs on Windows. A failed lookup is logged at Notice level and does
                    // not abort the start.
                    if (B2BuaEnabled && XccSession.IsWindowsOs)
                    {
                        if (!TryGetLoopBackAdapterIndex(out m_loopBackAdapter, out errorMessage))
                        {
                            Log.Write(Log.FileInfo(), Log.Prio.Notice, "Obsolete, but loopback auto detection error: {0}", errorMessage);
                        }
                        else
                        {
                            Log.Write(Log.FileInfo(), Log.Prio.Notice, "Loopback adapter index is [{0}]", m_loopBackAdapter);
                        }
                    }

                    Log.Write(Log.FileInfo(), Log.Prio.Debug, "Start writing gateway configuration for profile " + SipProfileName);

                    // cleaning up
                    m_callCenterDialInDataParsed.Clear();
                    // Both dial-in lists are cleared and refilled here, before the leg event
                    // subscription below.
                    m_callCenterDialInDataParsed.AddRange(ParseCallCenterDialInData());

                    m_conferenceDialInDataParsed.Clear();
                    m_conferenceDialInDataParsed.AddRange(ParseConferenceDialInData());

                    // From here on OnLegControlEvent receives session leg events, even though the
                    // regex adaptors below may not be built yet.
                    XccSession.LegControlEvent += OnLegControlEvent;

                    // init the CallerIdAdaptor
                    try
                    {
                        // Each adaptor is built in its own try, so a bad pattern in one does not
                        // prevent the others or the UP state. A pattern that fails to parse leaves
                        // the field null. An empty property leaves the field as it was, including
                        // an adaptor kept from an earlier start.
                        if (!string.IsNullOrEmpty((string)Properties["XccAdaptFromHeader"].Value))
                        {
                            CallerIdAdaptor = new RegExpArray(RegExpArray.enumMode.PARSE, null);
                            if (CallerIdAdaptor.Initialize((string)Properties["XccAdaptFromHeader"].Value) == RegExpArray.enumInternalState.OK)
                            {
                                Log.Write(Log.FileInfo(), Log.Prio.Notice, CallerIdAdaptor.ParseReport);
                            }
                            else
                            {
                                Log.Write(Log.FileInfo(), Log.Prio.Error, CallerIdAdaptor.ParseReport);
                                CallerIdAdaptor = null;
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Log.Write(Log.FileInfo(), x);
                    }

                    // init the CallerIdAdaptorIntern
                    try
                    {
                        // Both conditions are required: with format 0 and a non-empty pattern, no
                        // intern adaptor is built. If the format value is not a boxed int, the
                        // cast throws and the catch below logs it.
                        if ((int)Properties["XccFromHeaderFormatIntern"].Value != 0 && !string.IsNullOrEmpty((string)Properties["XCCAdaptFromHeaderIntern"].Value))
                        {
                            CallerIdAdaptorIntern = new RegExpArray(RegExpArray.enumMode.PARSE, null);
                            if (CallerIdAdaptorIntern.Initialize((string)Properties["XCCAdaptFromHeaderIntern"].Value) == RegExpArray.enumInternalState.OK)
                            {
                                Log.Write(Log.FileInfo(), Log.Prio.Notice, CallerIdAdaptorIntern.ParseReport);
                            }
                            else
                            {
                                Log.Write(Log.FileInfo(), Log.Prio.Error, CallerIdAdaptorIntern.ParseReport);
                                CallerIdAdaptorIntern = null;
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Log.Write(Log.FileInfo(), x);
                    }

                    // init the AdaptCSTAAddress
                    try
                    {
                        // Same build-or-null rule as the two adaptors above, applied to
                        // XccAdaptCSTAAddress.
                        if (!string.IsNullOrEmpty((string)Properties["XccAdaptCSTAAddress"].Value))
                        {
                            AdaptCSTAAddress = new RegExpArray(RegExpArray.enumMode.PARSE, null);
                            if (AdaptCSTAAddress.Initialize((string)Properties["XccAdaptCSTAAddress"].Value) == RegExpArray.enumInternalState.OK)
                            {
                                Log.Write(Log.FileInfo(), Log.Prio.Notice, AdaptCSTAAddress.ParseReport);
                            }
                            else
                            {
                                Log.Write(Log.FileInfo(), Log.Prio.Error, AdaptCSTAAddress.ParseReport);
                                AdaptCSTAAddress = null;
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Log.Write(Log.FileInfo(), x);
                    }

                    // UP is reported even if some adaptors were dropped; only an exception
                    // escaping the steps above prevents it.
                    FireOnPbxState(PbxState.UP);
                }
                catch (Exception x)
                {
                    // The failure is logged, the partial start is undone with InternalStop(false),
                    // and the exception is rethrown so the caller sees it. The finally then clears
                    // m_starting on both the success and the failure path.
                    Log.Write(Log.FileInfo(), x);
                    InternalStop(false);
                    throw;
                }
                finally
                {
                    m_starting = false;
                }
            }
        }

        public override void Stop()
        {
            // A normal stop passes true; the failure path in Start passes false.
            InternalStop(true);
        }

        private bool m_starting = false;
        private bool m_stopping = false;

        private RestartNeeded m_restartNeeded = RestartNeeded.None;
        private int m_inServiceCounter = 0;
        private Timer m_softphoneCleanupTimer = null;
        private readonly object m_softphoneCleanupTimerLock = new object();
        private bool m_isB2BuaInitialized = false;
        private int m_clientCounter = 0;
        /// <summary>
        /// Fifteen seconds, written as 15000 milliseconds.
        /// </summary>
        private TimeSpan m_softphoneOperationTimeout = TimeSpan.FromMilliseconds(15000);
        private int m_currentKeepAliveInterval;
        internal readonly TelTaskQueue SipClientDelayedStartQueue = new TelTaskQueue(null);

        /// <summary>
        /// Built in Start from XccAdaptFromHeader. It is null when that pattern failed to parse, or
        /// when no pattern was set and no earlier adaptor exists.
        /// </summary>
        internal RegExpArray CallerIdAdaptor;                   // regular expression adaptor

        /// <summary>
        /// Built in Start from XCCAdaptFromHeaderIntern, but only when XccFromHeaderFormatIntern is
        /// not 0.
        /// </summary>
        internal RegExpArray CallerIdAdaptorIntern;             // regular expression adaptor

        /// <summary>
        /// Built in Start from XccAdaptCSTAAddress, using the same build-or-null rule as the
        /// caller-ID adaptors.
        /// </summary>
        internal RegExpArray AdaptCSTAAddress;                  // regular expression adaptor for ATTN adaptation

        /// <summary>
        /// fallen wird zurückgegeben wenn die Method InitCnoServiceList noch keine Daten geladen hat
        /// oder der angeforderte Schlüssel CnoGuid nicht bekannt ist.
        /// </summary>
        private static CnoServiceClass m_cnoServiceFallback;
        private CnoServiceClass m_cnoServiceClass;

        public Action<string, int> SetCallsCountAction = null;
        private int m_callsCount;
        public Action<string, int> SetMaxJitterAction = null;
        private int m_maxJitter;
        public Action<string, int> SetMaxLostAvgAction = null;
        private int m_maxLostAvg;

        /// <summary>
        /// Sub an den die ComInterface's an registriert werden können
        /// </summary>
        /// <param name="t"></param>
        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            // Registration runs only for this exact type. The first GUID matches the class's Guid
            // attribute, so the component category is attached to the CLSID that COM creates.
            if (t == typeof(FsGatewayPbx))
            {
                RegisterComCat(new Guid("{39F39629-6238-4B2D-836B-5B5F8359920F}"), new Guid("{44C82020-F0FB-11D3-AD69-0000E86AC553}"));
            }
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            // Removes the same GUID pair that RegisterFunction adds, so registering and
            // unregistering stay symmetric.
            if (t == typeof(FsGatewayPbx))
            {
                UnregisterComCat(new Guid("{39F39629-6238-4B2D-836B-5B5F8359920F}"), new Guid("{44C82020-F0FB-11D3-AD69-0000E86AC553}"));
            }
        }
    }
}
