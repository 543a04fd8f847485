/*
 * Connects a COM-registered telephony PBX driver to a FreeSWITCH switch through the shared
 * SessionControl singleton, and keeps that switch configured. The constructor declares the PBX and
 * line properties. Start reads host, port and password, subscribes to leg and gateway events and
 * starts the session; Stop tears this down in roughly the reverse order. When the connection comes
 * up, OnLegControlEvent puts the PBX in service and opens lines. Once the sofia configuration is
 * confirmed, the gateway handler uploads switch, dialplan, ACL, Opus and logging XML. Logging
 * changes fan out to the driver, event-socket and SipB2Bua logs, the switch log and packet capture
 * processes.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Net;
using System.Windows.Forms;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX.Interfaces;
using CALBEREL.Atlas.Telephony.PBX;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Common;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using System.Linq;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.LogConfiguration;
using enumPBXStates = CALBEREL.Atlas.Telephony.PBX.Pbx.PbxState;
using enumLogCommand = CALBEREL.Atlas.Telephony.enumLogCommands;
using enumSimpleLineStates = CALBEREL.Atlas.Telephony.PBX.Line.LineState;

namespace CALBEREL.Atlas.Telephony.PBX
{
  /// <summary>
  /// Exposed to COM under a fixed class id and ProgID. ClassInterfaceType.None means COM clients
  /// reach the object only through the interfaces it implements, not through a generated class
  /// interface. The same id is repeated in CLSID, which the registration functions and the
  /// SystemCLSID property use, so the two must be changed together.
  /// </summary>
  [System.Runtime.InteropServices.ComVisible(true)]
  [System.Runtime.InteropServices.Guid("789EC7A3-A9C0-481a-89D0-4E0C69313C75")]
  [System.Runtime.InteropServices.ProgId("FsSipPbx.PhoneCmd")]
  [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
  public sealed class FsSipPbx : XccBasePbx
  {
    const string CLSID = "{789EC7A3-A9C0-481a-89D0-4E0C69313C75}";
    /// <summary>
    /// Passed as the first argument to every counter callback and to the session-count callback.
    /// </summary>
    const string PHONE_COMMAND = "XCC";
    /// <summary>
    /// Name under which Start registers this class's gateway handler and under which Stop removes
    /// it; both calls must use the same name.
    /// </summary>
    const string TheXccGwName = "the_xcc";

    /// <summary>
    /// Start clears this and Stop sets it. OnGatewayControl reads it, so a sofia configuration
    /// confirmation that arrives during shutdown does not upload new configuration.
    /// </summary>
    private bool m_InStopProcess;
    /// <summary>
    /// Repeating timer for recordings clean-up. StartRecordingsCleanUpTimer creates it and always
    /// disposes the previous one first, so at most one timer exists at a time.
    /// </summary>
    private System.Threading.Timer m_xccRecordingCleanUpTimer;
    /// <summary>
    /// Callbacks supplied by the host. Each receives PHONE_COMMAND and a value: the SIP session
    /// count when the connection comes up, or the current value of one of the conference counters.
    /// </summary>
    public Action<string, int> SetSipSessionsAction;
    public Action<string, int> SetConferenceRoomsAction;
    /// <summary>
    /// When a counter's callback is null, that counter's methods return before taking the lock. The
    /// count is therefore not tracked at all until the callback is set.
    /// </summary>
    private int m_ConferenceRoomsCount;
    public Action<string, int> SetConferenceMemberAction;
    private int m_ConferenceMemberCount;
    public Action<string, int> SetConferenceMemberActiveAction;
    private int m_ConferenceMemberActiveCount;
    /// <summary>
    /// Separate trace for event-socket traffic. CreateTrace creates it, and SetLogging points it at
    /// the _XCC log file.
    /// </summary>
    private XccLog EvenSocketLog { get; set; }
    private Guid ConferenceLineGuid = Guid.Empty;
    /// <summary>
    /// One lock guards all three conference counters, so each change and the callback that reports
    /// it happen as a single step.
    /// </summary>
    private object m_conferenceCounterSyncRoot = new object();
    /// <summary>
    /// windump.exe processes started by UpdateWinDumpLogging, one per capture interface. Entries
    /// are removed both there and by the Exited handler, which can run on another thread.
    /// </summary>
    private readonly List<Process> m_winDumps = new List<Process>();

    // ------------------------------------------------------------------------
    #region constructor/destructor
    // ------------------------------------------------------------------------
    public FsSipPbx()
    {
      // Uses the process-wide SessionControl singleton when no session is set yet. Start and Stop
      // also address SessionControl.Instance directly.
      if (XccSession == null)
      {
        XccSession = SessionControl.Instance;
      }

      // PBX-level properties. The base set from PropsPbx comes first, then the entries below,
      // which give the defaults used until the host assigns values. Code later in this class reads
      // these properties back by name, so renaming one here breaks those lookups.
      var l_props = new List<Property>();
      m_enableOutOfServiceEventWithValidDescriptionOnly = true;
      m_InStopProcess = false;

      l_props.AddRange(PropsPbx);
      l_props.Add(new TelProperty("Version", Property.PropertyType.Int, Property.PropertyFlag.ReadOnly, 4096));
      l_props.Add(new TelProperty("SystemCLSID", Property.PropertyType.String, Property.PropertyFlag.ReadOnly, CLSID));
      l_props.Add(new TelProperty("SystemName", Property.PropertyType.String, Property.PropertyFlag.ReadOnly, "FreeSwitch"));
      // The same flag value is used again for the per-line LineFlags property below.
      l_props.Add(new TelProperty("SystemFlags", Property.PropertyType.Int, Property.PropertyFlag.ReadOnly, (enumLineFlags)0x802A59));
      l_props.Add(new TelProperty("LineName", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      l_props.Add(new TelProperty("LineNameDescription", Property.PropertyType.String, Property.PropertyFlag.ReadOnly, "FreeSwitch Line"));
      l_props.Add(new TelProperty("LineCfgDlgDescription", Property.PropertyType.String, Property.PropertyFlag.ReadOnly, "FreeSwitch Settings"));
      l_props.Add(new TelProperty("EnableRegCfg", Property.PropertyType.Bool, Property.PropertyFlag.IgnoreForConfig, true));
      l_props.Add(new TelProperty("ReplaceNumbers", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      l_props.Add(new TelProperty("FilterNumbers", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      l_props.Add(new TelProperty("FreeSwitchHost", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      l_props.Add(new TelProperty("FreeSwitchHostSshUser", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      l_props.Add(new TelProperty("FreeSwitchHostSshPasswd", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      l_props.Add(new TelProperty("FreeSwitchHostSshPort", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 0));
      l_props.Add(new TelProperty("FreeSwitchInstallDir", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      l_props.Add(new TelProperty("FreeSwitchGateway", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      // Connection defaults for the event socket. Start uses host and port from these properties
      // only when EnableRegCfg is false; otherwise they come from the registry.
      l_props.Add(new TelProperty("FreeSwitchPort", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 8021));
      l_props.Add(new TelProperty("FreeSwitchPassword", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, "<event-socket-password>"));
      l_props.Add(new TelProperty("LogFile", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      l_props.Add(new TelProperty("LogMode2", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, (int)enumLogModes2.LOG_MODE2_NORMAL));
      l_props.Add(new TelProperty("LogLevel", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 0));
      l_props.Add(new TelProperty("LogCommand", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, (int)enumLogCommand.Unknown));
      // Pipe-separated event names. On first start, OnLegControlEvent splits them on '|' and asks
      // the switch to suppress them. XccSuppressCustomEvents uses the same format for custom
      // events.
      l_props.Add(new TelProperty("XccSuppressEvents", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, "CHANNEL_EXECUTE|CHANNEL_EXECUTE_COMPLETE|RECV_RTCP_MESSAGE"));
      l_props.Add(new TelProperty("XccSuppressCustomEvents", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      l_props.Add(new TelProperty("XccGwLogPath", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      // Passed to SessionControl.Start as its first argument.
      l_props.Add(new TelProperty("ConferenceAccessNumber", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, "111"));
      
      // When XccStartService is true, Start starts the Windows service named by XccServiceName.
      // When XccStopService is true, StopXccService stops that service.
      l_props.Add(new TelProperty("XccStartService", Property.PropertyType.Bool, Property.PropertyFlag.IgnoreForConfig, true));
      l_props.Add(new TelProperty("XccStopService", Property.PropertyType.Bool, Property.PropertyFlag.IgnoreForConfig, true));
      l_props.Add(new TelProperty("XccServiceName", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, "XPhone Connect Call Controller"));
      l_props.Add(new TelProperty("XccForceReinit", Property.PropertyType.Bool, Property.PropertyFlag.IgnoreForConfig, true));
      
      // Switch log settings. The rollover size (kept as a string) and the uuid flag go into
      // GetLogConfig. XccFsLogForceDebug decides in CALBERELToXccLogLevel whether the Debug level
      // maps to debug or is lowered to info.
      l_props.Add(new TelProperty("XccFsLogFile", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      l_props.Add(new TelProperty("XccFsLogFileSize", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, "10485760"));
      l_props.Add(new TelProperty("XccFsLogFileUuid", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, "true"));
      l_props.Add(new TelProperty("XccFsLogForceDebug", Property.PropertyType.Bool, Property.PropertyFlag.IgnoreForConfig, true));
      
      // Pipe-separated numeric interface indexes for windump.exe; entries that are not numbers are
      // skipped. When XccDumpTraceFileSize is above zero, -C is added to the capture arguments.
      l_props.Add(new TelProperty("XccWinDumpTraceInterfaces", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      l_props.Add(new TelProperty("XccDumpTraceFileSize", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 1000));
      l_props.Add(new TelProperty("XccOs", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, "win"));
      // Any non-empty value makes IsRunOnLinux true. It is also passed to SessionControl.Start and
      // to the file transfer options, and SatelliteId parses it as a Guid.
      l_props.Add(new TelProperty("XccSatelliteGuid", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      l_props.Add(new TelProperty("XccSatelliteIgnoreFirewallRules", Property.PropertyType.Bool, Property.PropertyFlag.IgnoreForConfig, false));

      l_props.Add(new TelProperty("XccCalberelCommand", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, "managedcore"));
      // In GetAcl, each pipe-separated CIDR becomes an allow node of the event_socket ACL list.
      l_props.Add(new TelProperty("XccEventSocketACLs", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, "127.0.0.1/32"));
      l_props.Add(new TelProperty("XccStunServers", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      l_props.Add(new TelProperty("XccExternalIpAddress", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      l_props.Add(new TelProperty("XccRestrictiveNat", Property.PropertyType.Bool, Property.PropertyFlag.IgnoreForConfig, false));

      // GetOpusConfig writes each Opus value into opus.conf as its decimal text.
      l_props.Add(new TelProperty("Opus-use-vbr", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 1));
      l_props.Add(new TelProperty("Opus-use-dtx", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 0));
      l_props.Add(new TelProperty("Opus-complexity", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 10));
      l_props.Add(new TelProperty("Opus-packet-loss-percent", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 100));
      l_props.Add(new TelProperty("Opus-asymmetric-sample-rates", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 1));
      l_props.Add(new TelProperty("Opus-bitrate-negotiation", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 1));
      l_props.Add(new TelProperty("Opus-use-jb-lookahead", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 1));
      l_props.Add(new TelProperty("Opus-keep-fec-enabled", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 1));
      l_props.Add(new TelProperty("Opus-advertise-useinbandfec", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 1));
      l_props.Add(new TelProperty("Opus-adjust-bitrate", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 1));
      l_props.Add(new TelProperty("Opus-maxaveragebitrate", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 64000));
      l_props.Add(new TelProperty("Opus-maxplaybackrate", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 48000));
      l_props.Add(new TelProperty("Opus-sprop-maxcapturerate", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 48000));

      // The RTP port range feeds switch.conf, the capture filter and the firewall range rule.
      // GetFirewallInfoRtpPorts requires the start to be below the end and both to lie within
      // 1..65535.
      l_props.Add(new TelProperty("Switch-rtp-start-port", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 30000));
      l_props.Add(new TelProperty("Switch-rtp-end-port", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 33000));
      // When XccLocalACLs is empty, GetAcl falls back to this default. When XccWanV4ACLs is empty,
      // GetAcl selects the wan_v4.auto list instead.
      l_props.Add(new TelProperty("XccLocalACLs", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, "0.0.0.0/0"));
      l_props.Add(new TelProperty("XccWanV4ACLs", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));

      l_props.Add(new TelProperty("XccAudioRecorNoWarningList", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, ""));
      // Clean-up schedule. The first run is at this HH:mm local time, then every
      // XccRecordingCleanUpInterval hours. Each run deletes recordings not accessed for
      // XccRecordingCleanUpOlderThen hours.
      l_props.Add(new TelProperty("XccRecordingsCleanUpStartTime", Property.PropertyType.String, Property.PropertyFlag.IgnoreForConfig, "23:59"));
      l_props.Add(new TelProperty("XccRecordingCleanUpInterval", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 24));
      l_props.Add(new TelProperty("XccRecordingCleanUpOlderThen", Property.PropertyType.Int, Property.PropertyFlag.IgnoreForConfig, 12));

      // Per-line properties: mostly CfgDlgOnly settings, plus capability values marked Invisible
      // and NoConfig. This file does not read the conference, video and screen-share entries
      // itself; they only carry defaults.
      var l_lineProps = new List<Property>();
      l_lineProps.Add(new TelProperty("LineName", Property.PropertyType.String,   Property.PropertyFlag.CfgDlgOnly, ""));
      l_lineProps.Add(new TelProperty("LineGUID", Property.PropertyType.GUID,     Property.PropertyFlag.CfgDlgOnly, Guid.Empty));
      l_lineProps.Add(new TelProperty("LineNameExternal", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, ""));
      l_lineProps.Add(new TelProperty("LineAddress", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, ""));
      l_lineProps.Add(new TelProperty("LineAddress0", Property.PropertyType.String, Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, ""));
      l_lineProps.Add(new TelProperty("LineAddresses", Property.PropertyType.Int,  Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, 1));
      l_lineProps.Add(new TelProperty("LineAddressID", Property.PropertyType.Int,  Property.PropertyFlag.CfgDlgOnly, 0));
      l_lineProps.Add(new TelProperty("CnoServiceRegKey", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, ""));
      l_lineProps.Add(new TelProperty("CnoServiceStream", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, ""));
      l_lineProps.Add(new TelProperty("TagString", Property.PropertyType.String,  Property.PropertyFlag.CfgDlgOnly, ""));
      l_lineProps.Add(new TelProperty("TagLong", Property.PropertyType.Int,       Property.PropertyFlag.CfgDlgOnly, 0));
      l_lineProps.Add(new TelProperty("LineFlags", Property.PropertyType.Int,     Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, (enumLineFlags)0x802A59));
      l_lineProps.Add(new TelProperty("TransferModes", Property.PropertyType.Int, Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, 0));
      l_lineProps.Add(new TelProperty("CompleteModes", Property.PropertyType.Int, Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, 0));
      l_lineProps.Add(new TelProperty("Features", Property.PropertyType.Int,      Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, enumFeatures.FT_CFNOANSWER));
      l_lineProps.Add(new TelProperty("FeaturesWithEvents", Property.PropertyType.Int, Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, enumFeatures.FT_CFNOANSWER));
      l_lineProps.Add(new TelProperty("FeaturesReadonly", Property.PropertyType.Int, Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, 0));
      l_lineProps.Add(new TelProperty("CallInfos", Property.PropertyType.Int,     Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, 0));
      l_lineProps.Add(new TelProperty("CallInfosWithEvents", Property.PropertyType.Int, Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, 0));
      l_lineProps.Add(new TelProperty("CallInfosReadonly", Property.PropertyType.Int, Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, 0));
      l_lineProps.Add(new TelProperty("LinePickupFlags", Property.PropertyType.Int, Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, 0));
      l_lineProps.Add(new TelProperty("FeatureForwardFlags", Property.PropertyType.Int, Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, 0));
      l_lineProps.Add(new TelProperty("MaxConferenceCalls", Property.PropertyType.Int, Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, 0));
      l_lineProps.Add(new TelProperty("AgentStates", Property.PropertyType.Int,   Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, 0));
      l_lineProps.Add(new TelProperty("AgentMaxGroups", Property.PropertyType.Int, Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, 0));
      l_lineProps.Add(new TelProperty("Secure", Property.PropertyType.Bool,  Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, true));
      l_lineProps.Add(new TelProperty("CSTADeviceCategory", Property.PropertyType.Int, Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, 100));
      l_lineProps.Add(new TelProperty("LineClass", Property.PropertyType.String, Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, "fs;conference"));
      l_lineProps.Add(new TelProperty("CallInfosExternal", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, 0));
      l_lineProps.Add(new TelProperty("MaskLineFlags", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, -1));
      l_lineProps.Add(new TelProperty("MaskTransferModes", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, -1));
      l_lineProps.Add(new TelProperty("MaskCompleteModes", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, -1));
      l_lineProps.Add(new TelProperty("MaskLinePickupFlags", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, -1));
      l_lineProps.Add(new TelProperty("MaskFeatures", Property.PropertyType.Int,  Property.PropertyFlag.CfgDlgOnly, -1));
      l_lineProps.Add(new TelProperty("MaskLineStateFlags", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, -1));
      l_lineProps.Add(new TelProperty("MaskCallStateFlags", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, -1));
      l_lineProps.Add(new TelProperty("MaskCallStateFlags2", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, -1));
      l_lineProps.Add(new TelProperty("MaskCallInfos", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, -1));
      l_lineProps.Add(new TelProperty("MaskAgentStates", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, -1));
      l_lineProps.Add(new TelProperty("EventFilter", Property.PropertyType.Int,   Property.PropertyFlag.CfgDlgOnly, (enumEventFilter)0xFFFFF));
      l_lineProps.Add(new TelProperty("LineChangeFilter", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, ~default(enumLineChange)));
      l_lineProps.Add(new TelProperty("PhoneChangeFilter", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, enumPhoneChange.None));
      l_lineProps.Add(new TelProperty("FeatureFilter", Property.PropertyType.Int,  Property.PropertyFlag.CfgDlgOnly, (enumFeatures)0x0F0F0FF0));
      l_lineProps.Add(new TelProperty("AgentChangeFilter", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, default(enumAgentChange)));
      l_lineProps.Add(new TelProperty("CallChangeFilter", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, ~default(enumCallChange)));
      l_lineProps.Add(new TelProperty("CallInfoFilter", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, ~default(enumCallInfo)));
      l_lineProps.Add(new TelProperty("CallNumberFilter", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, (enumCallNumbers)0x0000FFFF));
      l_lineProps.Add(new TelProperty("EnableAgent", Property.PropertyType.Bool, Property.PropertyFlag.CfgDlgOnly, false));
      l_lineProps.Add(new TelProperty("EnablePhone", Property.PropertyType.Bool,  Property.PropertyFlag.CfgDlgOnly, false));
      l_lineProps.Add(new TelProperty("EnableAutoLineOpen", Property.PropertyType.Bool, Property.PropertyFlag.CfgDlgOnly, false));
      l_lineProps.Add(new TelProperty("UTCTime", Property.PropertyType.Bool,      Property.PropertyFlag.CfgDlgOnly, false));
      l_lineProps.Add(new TelProperty("DisablePBXTime", Property.PropertyType.Bool, Property.PropertyFlag.CfgDlgOnly, false));
      l_lineProps.Add(new TelProperty("ConferenceOutCallTimeout", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, 20));
      l_lineProps.Add(new TelProperty("ConferenceModeratorTimeout", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, 10));
      l_lineProps.Add(new TelProperty("ConferenceExpectedEndTimeout", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, 30));
      l_lineProps.Add(new TelProperty("ConferenceComfortNoise", Property.PropertyType.Bool,  Property.PropertyFlag.CfgDlgOnly, false));
      l_lineProps.Add(new TelProperty("ConferenceDialInIdLength", Property.PropertyType.Int,  Property.PropertyFlag.CfgDlgOnly, 3));
      l_lineProps.Add(new TelProperty("VideoEnabled", Property.PropertyType.Bool, Property.PropertyFlag.CfgDlgOnly, true));
      l_lineProps.Add(new TelProperty("VideoMode", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "mux"));
      l_lineProps.Add(new TelProperty("VideoQuality", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "1"));
      l_lineProps.Add(new TelProperty("VideoCanvasSize", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "1280x720"));
      l_lineProps.Add(new TelProperty("VideoCodecBandwidth", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "2mb"));
      l_lineProps.Add(new TelProperty("VideoFps", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "15"));
      l_lineProps.Add(new TelProperty("VideoFlags", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "video-bridge-first-two|minimize-video-encoding|manage-inbound-video-bitrate"));
      l_lineProps.Add(new TelProperty("VideoLayoutName", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "group:grid"));
      l_lineProps.Add(new TelProperty("ScreenShareEnabled", Property.PropertyType.Bool, Property.PropertyFlag.CfgDlgOnly, true));
      l_lineProps.Add(new TelProperty("ScreenShareVideoMode", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "passthrough"));
      l_lineProps.Add(new TelProperty("ScreenShareQuality", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "1"));
      l_lineProps.Add(new TelProperty("ScreenShareCanvasSize", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "1280x720"));
      l_lineProps.Add(new TelProperty("ScreenShareCodecBandwidth", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "2mb"));
      l_lineProps.Add(new TelProperty("ScreenShareFps", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "10"));
      l_lineProps.Add(new TelProperty("ScreenShareFlags", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "minimize-video-encoding|manage-inbound-video-bitrate"));
      l_lineProps.Add(new TelProperty("ScreenShareLayoutName", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "1x1"));
      l_lineProps.Add(new TelProperty("Conference_announce-count", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, ""));
      l_lineProps.Add(new TelProperty("Conference_auto-gain-level", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, ""));
      l_lineProps.Add(new TelProperty("Conference_max-members", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, ""));
      l_lineProps.Add(new TelProperty("Conference_timer-name", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, ""));
      l_lineProps.Add(new TelProperty("Conference_tts-engine", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, ""));
      l_lineProps.Add(new TelProperty("Conference_tts-voice", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, ""));
      l_lineProps.Add(new TelProperty("ConferencePinLength", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, 6));
      l_lineProps.Add(new TelProperty("ConferenceRoomCaps", Property.PropertyType.Int, Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, (enumConferenceRoomCaps)0x610000));
      l_lineProps.Add(new TelProperty("ConferenceMemberCaps", Property.PropertyType.Int, Property.PropertyFlag.Invisible | Property.PropertyFlag.NoConfig, (enumConferenceMemberCaps)0x310000));
      l_lineProps.Add(new TelProperty("ConferenceDeleteAfterDays", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, 90));
      l_lineProps.Add(new TelProperty("ConferenceDeleteAfterDaysShort", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, 3));
      l_lineProps.Add(new TelProperty("ConferenceCheckTime", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "23:00"));
      l_lineProps.Add(new TelProperty("ConferenceActivationCheckInterval", Property.PropertyType.Int,  Property.PropertyFlag.CfgDlgOnly, 1));
      l_lineProps.Add(new TelProperty("ConferenceActivationDeltaPre", Property.PropertyType.Int,  Property.PropertyFlag.CfgDlgOnly, 5));
      l_lineProps.Add(new TelProperty("ConferenceActivationDeltaPost", Property.PropertyType.Int,  Property.PropertyFlag.CfgDlgOnly, 5));
      l_lineProps.Add(new TelProperty("ConferenceCloseExpectedStopTime", Property.PropertyType.Bool, Property.PropertyFlag.CfgDlgOnly, true));
      l_lineProps.Add(new TelProperty("ConferenceForceTimedClose", Property.PropertyType.Bool, Property.PropertyFlag.CfgDlgOnly, false));
      l_lineProps.Add(new TelProperty("ConferenceCloseExpectedStopTimeCheckInterval", Property.PropertyType.Int,  Property.PropertyFlag.CfgDlgOnly, 5));
      l_lineProps.Add(new TelProperty("ConferenceAutoAuthEnabled", Property.PropertyType.Bool, Property.PropertyFlag.CfgDlgOnly, true));
      l_lineProps.Add(new TelProperty("ConferenceFlags", Property.PropertyType.String, Property.PropertyFlag.CfgDlgOnly, "wait-mod"));
      l_lineProps.Add(new TelProperty("ConferenceEnableCheckCalls", Property.PropertyType.Bool, Property.PropertyFlag.CfgDlgOnly, true));
      l_lineProps.Add(new TelProperty("ConferenceIntervalCheckCalls", Property.PropertyType.Int, Property.PropertyFlag.CfgDlgOnly, 2));

      // No phone properties are declared. The change handler is attached after Init, so it only
      // sees changes made once the property sets exist.
      var l_phoneProps = new List<Property>();
      base.Init(l_props, l_lineProps, l_phoneProps);
      base.OnPropertyChange += EvtOnPropertyChange;
    }

    protected override void Dispose(bool disposing)
    {
      // Only the first explicit dispose detaches the property handler and calls base.Dispose. A
      // call with disposing false, or a repeated call, does nothing here.
      if (disposing && !m_disposed)
      {
        base.OnPropertyChange -= EvtOnPropertyChange;
        base.Dispose(disposing);
      }
    }

    /// <summary>
    /// Vetting hook for property writes. Listed names are accepted by setting a_allowed; unlisted
    /// names leave a_allowed as the caller passed it. Logging changes take effect only when an old
    /// value exists, so a first assignment does not reconfigure logging. Example: changing LogLevel
    /// from Progress to Debug calls UpdateLogging(false).
    /// </summary>
    void EvtOnPropertyChange(Property a_prop, object a_oldValue, ref bool a_allowed)
    {
      var l_nameOfProp = a_prop.Name;

      switch (l_nameOfProp)
      {
        case "LogFile":
        case "LogLevel":
        case "LogMode2":
          a_allowed = true;
          if (a_oldValue != null)
          {
            UpdateLogging(false);
          }
          break;

        // A LogCommand write acts as a one-shot trigger. The command runs, then Unknown is stored
        // again, so the property never keeps a command between writes.
        case "LogCommand":
          a_allowed = true;
          if (a_oldValue != null)
          {
            ExecuteLogCommand((int)a_prop.Value);
          }
          base.SetProperty("LogCommand", (int)enumLogCommand.Unknown, false);
          break;
        // These names are accepted with no immediate action. Their values take effect the next
        // time the configuration, capture, firewall or start code reads them.
        case "XccAudioRecorNoWarningList":
        case "Switch-rtp-start-port":
        case "Switch-rtp-end-port":
        case "XccRestrictiveNat":
        case "XccLocalACLs":
        case "XccWanV4ACLs":
        case "XccWinDumpTraceInterfaces":
        case "XccOs":
        case "XccSatelliteGuid":
        case "XccCalberelCommand":
        case "FreeSwitchHost":
          a_allowed = true;
          break;
      }
    }

    /// <summary>
    /// COM registration hook. It adds the class id to the component category so that hosts
    /// enumerating that category find this driver. The type check stops registration of other types
    /// in the assembly from adding this entry.
    /// </summary>
    [ComRegisterFunction]
    public static void RegisterFunction(Type t)
    {
      if (t == typeof(FsSipPbx))
      {
        TelPbx.RegisterComCat(new Guid(CLSID), new Guid("{44C82020-F0FB-11D3-AD69-0000E86AC553}"));
      }
    }

    /// <summary>
    /// Reverses RegisterFunction, using the same class and category ids.
    /// </summary>
    [ComUnregisterFunction]
    public static void UnregisterFunction(Type t)
    {
      if (t == typeof(FsSipPbx))
      {
        TelPbx.UnregisterComCat(new Guid(CLSID), new Guid("{44C82020-F0FB-11D3-AD69-0000E86AC553}"));
      }
    }

    #endregion
    // ------------------------------------------------------------------------
    #region interface to XCC
    // ------------------------------------------------------------------------
    internal void IncrementConferenceRoomsCount()
    {
      // Counts rooms and reports the new total. With no callback set, the method returns at once
      // and the count stays as it is.
      if (SetConferenceRoomsAction == null)
      {
        return;
      }
      using (TimedLock.Lock(m_conferenceCounterSyncRoot))
      {
        m_ConferenceRoomsCount++;
        SetConferenceRoomsAction(PHONE_COMMAND, m_ConferenceRoomsCount);
      }
    }

    /// <summary>
    /// The count stops at zero. Example: a count of 1 becomes 0 and is reported; a further call
    /// finds 0, changes nothing and calls no callback.
    /// </summary>
    internal void DecrementConferenceRoomsCount()
    {
      if (SetConferenceRoomsAction == null)
      {
        return;
      }
      using (TimedLock.Lock(m_conferenceCounterSyncRoot))
      {
        if (m_ConferenceRoomsCount == 0)
        {
          return;
        }
        m_ConferenceRoomsCount--;
        SetConferenceRoomsAction(PHONE_COMMAND, m_ConferenceRoomsCount);
      }
    }

    /// <summary>
    /// Member counters work like the room counters and are reported through
    /// SetConferenceMemberAction, under the same lock.
    /// </summary>
    internal void IncrementConferenceMemberCount()
    {
      if (SetConferenceMemberAction == null)
      {
        return;
      }
      using (TimedLock.Lock(m_conferenceCounterSyncRoot))
      {
        m_ConferenceMemberCount++;
        SetConferenceMemberAction(PHONE_COMMAND, m_ConferenceMemberCount);
      }
    }

    internal void DecrementConferenceMemberCount()
    {
      if (SetConferenceMemberAction == null)
      {
        return;
      }
      using (TimedLock.Lock(m_conferenceCounterSyncRoot))
      {
        if (m_ConferenceMemberCount == 0)
        {
          return;
        }
        m_ConferenceMemberCount--;
        SetConferenceMemberAction(PHONE_COMMAND, m_ConferenceMemberCount);
      }
    }

    /// <summary>
    /// Adds a_num in one step and reports the result. a_num may be negative, and there is no zero
    /// check here as there is in DecrementConferenceMemberCount. Example: applying -3 to a count of
    /// 2 reports -1.
    /// </summary>
    internal void ChangeConferenceMemberCount(int a_num)
    {
      if (SetConferenceMemberAction == null)
      {
        return;
      }
      using (TimedLock.Lock(m_conferenceCounterSyncRoot))
      {
        m_ConferenceMemberCount += a_num;
        SetConferenceMemberAction(PHONE_COMMAND, m_ConferenceMemberCount);
      }
    }

    /// <summary>
    /// The active-member counter follows the same pattern and is reported through
    /// SetConferenceMemberActiveAction.
    /// </summary>
    internal void IncrementConferenceMemberActiveCount()
    {
      if (SetConferenceMemberActiveAction == null)
      {
        return;
      }
      using (TimedLock.Lock(m_conferenceCounterSyncRoot))
      {
        m_ConferenceMemberActiveCount++;
        SetConferenceMemberActiveAction(PHONE_COMMAND, m_ConferenceMemberActiveCount);
      }
    }

    internal void DecrementConferenceMemberActiveCount()
    {
      if (SetConferenceMemberActiveAction == null)
      {
        return;
      }
      using (TimedLock.Lock(m_conferenceCounterSyncRoot))
      {
        if (m_ConferenceMemberActiveCount == 0)
        {
          return;
        }
        m_ConferenceMemberActiveCount--;
        SetConferenceMemberActiveAction(PHONE_COMMAND, m_ConferenceMemberActiveCount);
      }
    }

    /// <summary>
    /// Treats the first installed line as the conference line. Returns null when there are no lines
    /// or when the first line is not an FsSipPbxLine. The Lines lock keeps the count check and the
    /// index read consistent.
    /// </summary>
    public FsSipPbxLine FsFindConferenceLine()
    {
      using (TimedLock.Lock(base.Lines.SyncRoot))
      {
        if (base.Lines.Count > 0)
        {
          return base.Lines[0] as FsSipPbxLine;
        }
      }
      return null;
    }

    #endregion
    // ------------------------------------------------------------------------
    #region public properties
    // ------------------------------------------------------------------------
    bool IsRunOnLinux
    {
      // True when XccSatelliteGuid holds any text, whether or not it is a valid Guid.
      // GenerateXccLogFilePath uses this to place the switch log under /var/log/freeswitch.
      get { return !String.IsNullOrEmpty((string)Properties["XccSatelliteGuid"].GetValue<string>()); }
    }

    public Guid SatelliteId
    {
      // Parses XccSatelliteGuid. Empty, blank or unparsable text, such as "abc", gives Guid.Empty
      // instead of an exception.
      get
      {
        var l_txtGuid = Properties["XccSatelliteGuid"].GetValue<string>();
        Guid l_guid;
        if (String.IsNullOrWhiteSpace(l_txtGuid) || !Guid.TryParse(l_txtGuid, out l_guid))
        {
          return Guid.Empty;
        }
        else
        {
          return l_guid;
        }
      }
    }

    /// <summary>
    /// Set when the gateway confirms a received configuration of type 'configuration'.
    /// RestartRequiredMessage is the text that goes with it.
    /// </summary>
    public bool RestartRequired { get; private set; }
    public string RestartRequiredMessage { get; private set; } = "For the changes of the RTP port range to be applied, a restart of the XCC service is required.";

    /// <summary>
    /// Asks the switch to resolve the external address through the given STUN server. It throws
    /// before contacting anything unless the InService bit is set and a server is given. An
    /// unsuccessful resolution is logged and gives null; exceptions from the lookup are logged and
    /// rethrown.
    /// </summary>
    public async Task<IPAddress> GetExternalIpAsync(string a_stunServerAddress)
    {
      if ((this.State & (Pbx.PbxState)(int)enumPBXStates.InService) == 0)
        throw new System.ApplicationException("PBX state is not in service!");
      if (String.IsNullOrEmpty(a_stunServerAddress))
        throw new ArgumentNullException("a_stunServerAddress");

      try
      {
        var l_resultResolveStun = await XccSession.LegControl.TryGetExternalIpAsync(a_stunServerAddress).ConfigureAwait(false);
        if (l_resultResolveStun.IsSuccessful)
        {
          return l_resultResolveStun.ResolvedAddress;
        }
        else
        {
          Log.Write(Log.FileInfo(),
                          Log.Prio.Warning,
                          () => "Get no external IP for the uri " + a_stunServerAddress);
        }
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), e);
        throw;
      }
      return null;
    }

    /// <summary>
    /// Stop the local XCC service during linking with TAPI to remove the hairpinning
    /// </summary>
    public void StopXccService()
    {
      try
      {
        // Does nothing while XccStopService is false.
        if (!(bool)Properties["XccStopService"].Value)
        {
          Log.Write(Log.FileInfo(), Log.Prio.Progress, "The \"XccStopService\" functionality is disabled!");
          return;
        }
        // A stop is requested only from states other than StopPending, Stopped and StartPending,
        // which all return early. ServiceController.Stop does not wait, so the service may still
        // be stopping when this method returns.
        var l_serviceXcc = new ServiceController((string)Properties["XccServiceName"].Value);
        if (l_serviceXcc.Status == ServiceControllerStatus.StopPending || l_serviceXcc.Status == ServiceControllerStatus.Stopped)
        {
          Log.Write(Log.FileInfo(), Log.Prio.Progress, "Nothing todo the XCC service [{0}] is [{1}]", l_serviceXcc.DisplayName, l_serviceXcc.Status);
          return;
        }
        else if (l_serviceXcc.Status == ServiceControllerStatus.StartPending)
        {
          Log.Write(Log.FileInfo(), Log.Prio.Progress, "The XCC service [{0}] is StartPending!", l_serviceXcc.DisplayName);
          return;
        }
        else
        {
          Log.Write(Log.FileInfo(), Log.Prio.Progress, "The XCC service [{0}] will stopped!", l_serviceXcc.DisplayName);
        }
        if (l_serviceXcc.CanStop)
        {
          l_serviceXcc.Stop();
        }
        else
        {
          Log.Write(Log.FileInfo(), Log.Prio.Warning, "Inpossible to stop the XCC service [{0}]!", l_serviceXcc.DisplayName);
        }
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), e);
        throw;
      }
    }

    /// <summary>
    /// Async callbacks supplied by the host. StunServerListCallback yields (server, port) pairs:
    /// SetExternalIp uses the first item and the firewall code the second.
    /// PBXLogAutoDeleteAfterDaysCallback yields a day count.
    /// </summary>
    public Func<Guid, Task<CnoServiceClass>> CnoServiceCallback { get; set; }

    public Func< Task<List<ValueTuple<string,int>>>> StunServerListCallback { get; set; }
    public Func<Task<int>> PBXLogAutoDeleteAfterDaysCallback { get; set; }

    private List<ValueTuple<string, int>> GetStunServers()
    {
      // Blocks the caller for up to 20 seconds while the host callback runs. Returns null when no
      // callback is set, when the task does not finish in time, or when it faults; callers treat
      // null as no STUN servers.
      List<ValueTuple<string, int>> l_stunServerList = null;
      try
      {
        var l_task = StunServerListCallback?.Invoke();
        if (l_task != null && l_task.Wait(TimeSpan.FromSeconds(20.0)))
        {
          l_stunServerList = l_task.Result;
        }
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), e);
      }
      return l_stunServerList;
    }
    #endregion
    // ------------------------------------------------------------------------
    #region FS network capture

    private void UpdateWinDumpLogging(string a_file, int a_level)
    {
      // Restarts packet capture to match new log settings. For a switch not running on Windows,
      // the satellite is asked to capture. Otherwise local windump.exe processes are stopped, and
      // new ones are started only when interfaces are configured, a file name is given and the
      // level is Debug.
      Log.Write(Log.FileInfo(), Log.Prio.Progress, String.Format("a_file:{0} a_level:{1}", a_file, a_level));
      if (!XccSession.IsWindowsOs)
      {
        Log.Write(Log.FileInfo(), Log.Prio.Progress, "Is a linux connection!");
        // Satellite capture gets arguments only when there is a file and the level is Debug;
        // otherwise the arguments stay empty while the level is still sent. Example: a_file
        // "C:\L\Srv_FsSipPbx_1.log" gives the output
        // "/var/log/freeswitch/XCC/Srv_FsSipPbx_1.pcap".
        var l_fileTcpDumpName = GetTcpDumpFileName(a_file);
        var l_tcpdumpLogPath = "/var/log/freeswitch/XCC";
        var l_commandArguments = String.Empty;
        var l_filePathAndName = string.Empty;
        if (!string.IsNullOrEmpty(l_fileTcpDumpName) && a_level == (int)enumLogLevel.Debug)
        {
          l_filePathAndName = l_tcpdumpLogPath + "/" + l_fileTcpDumpName;
          l_commandArguments = GenerateCommandArguments(l_filePathAndName, false, null);
        }
        // The satellite call runs on a pool thread, and this method waits at most five seconds for
        // it. On timeout only a log entry is written, and the call keeps running in the
        // background.
        var task = Task.Run(async () =>
        {
          try
          {
            await XccSession.SatelliteExchange.UpdateSipGatewayLogging(XccSession.XccSatelliteGuid, a_level, l_tcpdumpLogPath, l_commandArguments);
            Log.Write(Log.FileInfo(), Log.Prio.Emergency, "Logging updated successfully!");
          }
          catch (Exception ex)
          {
            Log.Write(Log.FileInfo(), Log.Prio.Alert, "Exception occurred: {0}", ex.Message);
          }
        });
        if (!task.Wait(5000))
        {
          Log.Write(Log.FileInfo(), Log.Prio.Alert, "Operation timed out");
        }
        return;
      }

      // Loops over a copy because both this loop and the Exited handler remove entries from
      // m_winDumps.
      foreach (var l_winDumpProcess in m_winDumps.ToArray())
      {
        if (l_winDumpProcess != null)
        {
          try
          {
            Log.Write(Log.FileInfo(), Log.Prio.Progress, "WinDump.exe is stopped!");
            // For a process that has already exited, only the exit code is logged. A running
            // process first loses its Exited handler, so EvtOnExitProgram does not also close and
            // remove it, and is then killed.
            if (l_winDumpProcess.HasExited)
            {
              switch (l_winDumpProcess.ExitCode)
              {
                case -1073741515: //0xC0000135 - STATUS_DLLNOTFOUND - {Missing File} There is no file at the specified location that can be used. windump must have been closed by user closing WinPCap/Npcap installation window.
                  Log.Write(Log.FileInfo(), Log.Prio.Warning, "WinDump.exe could not be started. WinPCap or NPcap is not installed!");
                  break;
                case -1:
                  Log.Write(Log.FileInfo(), Log.Prio.Progress, "WinDump.exe is stopped by XPhone Server!");
                  break;
                case 0: // Package counter reached
                  Log.Write(Log.FileInfo(), Log.Prio.Progress, "WinDump.exe is stopped by itself via package counter!");
                  break;
              }

            }
            else
            {
              Log.Write(Log.FileInfo(), Log.Prio.Info, "Kill WinDump Process");
              l_winDumpProcess.Exited -= EvtOnExitProgram;
              l_winDumpProcess.Kill();
            }
            l_winDumpProcess.Close();
            m_winDumps.Remove(l_winDumpProcess);
          }
          catch (Exception e)
          {
            Log.Write(Log.FileInfo(), e);
          }
        }
      }
      // Cleared after the loop so that entries which failed to close are dropped as well.
      m_winDumps.Clear();
      // Nothing is restarted without interfaces, without a file name, or below Debug level.
      // Lowering the level therefore ends local capture.
      if (String.IsNullOrEmpty((string)Properties["XccWinDumpTraceInterfaces"].Value))
      {
        Log.Write(Log.FileInfo(), Log.Prio.Progress, "Missing trace interface");
        return;
      }
      if (String.IsNullOrEmpty(a_file) || a_level != (int)enumLogLevel.Debug)
      {
        Log.Write(Log.FileInfo(), Log.Prio.Progress, "Logging is disabled or log level is not 'debug'.");
        return;
      }

      // Example: interfaces "1|x|3" with a_file "C:\L\trace.log" start captures writing
      // "C:\L\trace_interface_1.pcap" and "C:\L\trace_interface_3.pcap"; "x" fails the number
      // check and is skipped.
      var l_interfaces = ((string)Properties["XccWinDumpTraceInterfaces"].Value).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
      foreach (var l_interface in l_interfaces)
      {
        //Found interfaces, separators for addressers
        if (!Int32.TryParse(l_interface, out _))
        {
          Log.Write(Log.FileInfo(), Log.Prio.Progress, "Wrong interface parameter!");
          continue;
        }
        try
        {
          var l_tcpDumpFile = a_file.Replace(".log", "_interface_" + l_interface + ".pcap", StringComparison.InvariantCultureIgnoreCase);
          var l_processInterface = new Process();
          // Started hidden, from the application base directory. Exited events are enabled so that
          // EvtOnExitProgram can drop a capture that ends on its own.
          l_processInterface.StartInfo = new ProcessStartInfo("windump.exe");
          l_processInterface.StartInfo.Arguments = GenerateCommandArguments(l_tcpDumpFile, true, l_interface);
          l_processInterface.StartInfo.CreateNoWindow = true;
          l_processInterface.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
          l_processInterface.StartInfo.UseShellExecute = true;
          l_processInterface.StartInfo.RedirectStandardError = false;
          l_processInterface.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
          l_processInterface.EnableRaisingEvents = true;
          l_processInterface.Exited += EvtOnExitProgram;
          var l_started = l_processInterface.Start();
          if (!l_started)
          {
            Log.Write(Log.FileInfo(), Log.Prio.Warning, "WinDump.exe could not be started!");
            l_processInterface = null;
            continue;
          }
          Log.Write(Log.FileInfo(), Log.Prio.Progress, l_processInterface.StartInfo.FileName + " " + l_processInterface.StartInfo.Arguments);
          m_winDumps.Add(l_processInterface);
        }
        catch (Exception e)
        {
          Log.Write(Log.FileInfo(), e);
        }
      }
    }

    /// <summary>
    /// Removes the directory, replaces a .log extension with .pcap and collapses _WPCAP_ to _.
    /// Example: "D:\Log\Srv_WPCAP_PBX.log" becomes "Srv_PBX.pcap". Empty input gives an empty
    /// string.
    /// </summary>
    private string GetTcpDumpFileName(string a_file)
    {
      if (String.IsNullOrEmpty(a_file))
      {
        return String.Empty;
      }
      return Path.GetFileName(a_file).Replace(".log", ".pcap", StringComparison.InvariantCultureIgnoreCase).Replace("_WPCAP_", "_", StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Builds the capture arguments: interface selection, an optional file-size limit, the output
    /// file, then a filter limited to the configured RTP port range and to UDP packets whose
    /// payload bytes match the listed values. Windows uses double quotes and a numeric interface;
    /// other systems capture on any interface and use single quotes.
    /// </summary>
    private string GenerateCommandArguments(string a_file, bool a_isWindowsOs, string a_interface = null)
    {
      var l_args = new StringBuilder();
      var l_Filesize = "";
      // Example with defaults on Windows, interface 2 and file t.pcap: -nq -s 0 -i 2 -C 1000 -w
      // "t.pcap" "portrange 30000-33000 and (...)". A size of 0 or less leaves out -C.
      if (Properties["XccDumpTraceFileSize"].GetValue<int>() > 0)
        l_Filesize = $" -C {Properties["XccDumpTraceFileSize"].GetValue<int>()}";
      if (a_isWindowsOs)
      {
        l_args.Append("-nq -s 0 -i " + a_interface + l_Filesize + " -w \"" + a_file + "\" \"");
      }
      else
      {
        l_args.Append("-i any -s0 -vv -U" + l_Filesize + " -w '" + a_file + "' '");
      }

      l_args.Append(string.Format("portrange {0}-{1} and ", (int)Properties["Switch-rtp-start-port"].Value, (int)Properties["Switch-rtp-end-port"].Value));
      l_args.Append("(((udp[8] == 0x00 || udp[8] == 0x01) && udp[9] == 0x01) or ");
      l_args.Append("((udp[8] == 0x16 || udp[8] == 0x14) && udp[9] == 0xfe && (udp[10] == 0xff || udp[10] == 0xfd)))");

      if (a_isWindowsOs)
      {
        l_args.Append("\"");
      }
      else
      {
        l_args.Append("'");
      }
      return l_args.ToString();
    }

    /// <summary>
    /// Runs when a capture process ends on its own. It unsubscribes first, logs the exit code,
    /// releases the process and removes it from m_winDumps; any failure is only logged.
    /// </summary>
    private void EvtOnExitProgram(object a_object, EventArgs a_args)
    {
      try
      {
        var l_process = a_object as Process;
        if (l_process != null)
        {
          l_process.Exited -= EvtOnExitProgram;
          Log.Write(Log.FileInfo(), Log.Prio.Warning, "WinDump.exe ended with error code:[{0}]", l_process.ExitCode);
          l_process.Close();
          try
          {
            m_winDumps.Remove(l_process);
          }
          catch (Exception e)
          {
            Log.Write(Log.FileInfo(), e);
          }
          l_process = null;
        }
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), e);
      }

    }

    #endregion
    // ------------------------------------------------------------------------
    #region XCC Recording Clean Up
    private void StopRecordingCleanUpTimer()
    {
      // Does nothing when there is no timer, so Start, Stop and the connection-down path can call
      // it at any time.
      m_xccRecordingCleanUpTimer?.Dispose();
      m_xccRecordingCleanUpTimer = null;
    }

    /// <summary>
    /// Schedules the recordings clean-up in two parts: one run started immediately, then a timer
    /// first due at the next occurrence of XccRecordingsCleanUpStartTime and repeating every
    /// XccRecordingCleanUpInterval hours.
    /// </summary>
    private void StartRecordingsCleanUpTimer()
    {
      StopRecordingCleanUpTimer();
      try
      {
        var l_nowDateTime = DateTime.Now;
        var l_timerStartTimeString = Properties["XccRecordingsCleanUpStartTime"].GetValue<string>();
        // Combines today's date with the configured HH:mm, parsed with the invariant culture. A
        // value not in that form throws and is caught below, so no timer is created. Example: at
        // 22:00 with "23:59" the due time is 1 h 59 min; at 23:59:30 today's 23:59 has passed, so
        // the first run moves to tomorrow.
        var l_todayStartDateTime = DateTime.ParseExact(l_nowDateTime.ToString("MM-dd-yyyy") + " " + l_timerStartTimeString, "MM-dd-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        if (l_nowDateTime > l_todayStartDateTime)
        {
          l_todayStartDateTime = l_todayStartDateTime.AddDays(1);
        }

        var l_dueTime = l_todayStartDateTime - l_nowDateTime;
        // With an interval of 0 hours the timer fires only once.
        var l_interval = TimeSpan.FromHours(Properties["XccRecordingCleanUpInterval"].GetValue<int>());
        var l_olderThenHours = Properties["XccRecordingCleanUpOlderThen"].GetValue<int>();

        // Not awaited: one clean-up starts right away, separate from the timer schedule.
        Task.Run(() => XccSession.LegControl.TryCleanUpFolderAsync(FreeSwitch.LegControl.FsFolder.Recording, FreeSwitch.LegControl.DeleteCriteria.Access, TimeSpan.FromHours(l_olderThenHours)));

        // Nothing awaits this async callback, so it catches and logs its own exceptions.
        m_xccRecordingCleanUpTimer = new System.Threading.Timer(async (a_state) =>
        {
          try
          {
            await XccSession.LegControl.TryCleanUpFolderAsync(FreeSwitch.LegControl.FsFolder.Recording, FreeSwitch.LegControl.DeleteCriteria.Access, TimeSpan.FromHours(l_olderThenHours)).ConfigureAwait(false);
          }
          catch (Exception e)
          {
            Log.Write(Log.FileInfo(), e);
          }
        }, null, l_dueTime, l_interval);
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), e);
      }
    }

    #endregion
    // ------------------------------------------------------------------------
    #region event handlers
    // ------------------------------------------------------------------------

    private void SetExternalIp()
    {
      // Picks where the external RTP address comes from, in priority order. A fixed
      // XccExternalIpAddress is set directly as the switch variable external_rtp_ip. Otherwise the
      // pipe-separated XccStunServers are used, and failing that the host callback list. Only the
      // two STUN cases start the asynchronous reset.
      try
      {
        List<string> l_stunServerList = null;

        var l_fIpExp = (string)Properties["XccExternalIpAddress"].Value;
        if (!string.IsNullOrWhiteSpace(l_fIpExp))
        {
          SessionControl.Instance.LegControl.SetGlobalVar("external_rtp_ip", l_fIpExp);
        }
        else if (string.IsNullOrWhiteSpace(l_fIpExp) && !string.IsNullOrWhiteSpace((string)Properties["XccStunServers"].Value))
        {
          // Example: "a:3478||b" gives the two entries "a:3478" and "b"; empty parts are dropped.
          var l_stunFromEnv = ((string)Properties["XccStunServers"].Value).Split(new char[] { '|' },
                                                                                 StringSplitOptions.RemoveEmptyEntries);
          if (l_stunFromEnv.Length > 0)
          {
            l_stunServerList = l_stunFromEnv.ToList();
          }
        }
        else
        {
          // From the callback list only the server text is kept; the port item is dropped here.
          // This branch can block for up to 20 seconds in GetStunServers.
          var l_cbStuns = GetStunServers();
          if (l_cbStuns != null)
          {
            foreach (var stun in l_cbStuns)
            {
              if (l_stunServerList == null)
              {
                l_stunServerList = new List<string>();
              }

              l_stunServerList.Add(stun.Item1);
            }
          }
        }

        // The reset runs on a pool thread so that the connection event handler calling this is not
        // held up. Its result is only logged.
        if (l_stunServerList != null)
        {
          //unblock the event
          Task.Run(async () =>
          {
            if (await SessionControl.Instance.LegControl.TryResetExternalIpAsync(l_stunServerList))
            {
              Log.Write(Log.FileInfo(), Log.Prio.Emergency, "Set external IP sucessfully!");
            }
            else
            {
              Log.Write(Log.FileInfo(), Log.Prio.Alert, "Error while set the external IP!");
            }
          });
        }
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), Log.Prio.Alert, e.Message);
      }
    }

    /// <summary>
    /// Reacts to switch connection changes while holding the PBX lock. On up, it reports the
    /// session count and, only when not yet in service, runs the in-service start-up. On down, it
    /// stops the clean-up timer and marks the session as needing a full start again. Any exception
    /// is logged and swallowed.
    /// </summary>
    void OnLegControlEvent(object sender, LegEventArgs a_ev)
    {
      try
      {
        using (TimedLock.Lock(base.SyncRoot))
        {
          switch (a_ev.LegControlMsg)
          {
            case LegControlMsg.ConnectionStateChanged:
              //Invoke the XCServiceMonitoringHandlePhoneCommandProxy
              var l_stateEvents = (FreeSwitchStatusConnectionEventArgs)a_ev;
              if (l_stateEvents.IsUp)
              {//XCC up
                if (SetSipSessionsAction != null)
                {
                  SetSipSessionsAction(PHONE_COMMAND, l_stateEvents.SipSessionCount);
                }
                // m_xccErrorCounter comes from the base class; every up event resets it to zero.
                m_xccErrorCounter = 0;

                // The block below runs once per move into service. Further up events while already
                // in service only refresh the session count and the error counter.
                if ((State & (Pbx.PbxState)(int)(enumPBXStates.InService)) == 0)
                {
                  Log.Write(Log.FileInfo(), Log.Prio.Progress, "Set to 'in service'");

                  // The PBX and lines are put in service first. Then the external IP, the
                  // audio_rec_no_msg_list variable and the clean-up timer are set, and unopened
                  // lines are opened last.
                  FireOnPbxState(Pbx.PbxState.InService);//else problem not installed lines in fs config
                  FireOnLineState(enumLineStates.LS_IDLE | enumLineStates.LSA_ALLOWSINCOMINGCALLS | enumLineStates.LSA_ALLOWSOUTGOINGCALLS, null);
                  SetExternalIp();
                  SessionControl.Instance.LegControl.SetGlobalVar("audio_rec_no_msg_list", Properties["XccAudioRecorNoWarningList"].GetValue<string>());
                  StartRecordingsCleanUpTimer();
                  // First-start work. It is skipped once the sofia configuration confirmation has
                  // set IsStartedComplete, and the down branch clears that flag so the next
                  // connection repeats it. With XccForceReinit set, all previously pushed XML is
                  // deleted first.
                  if (!SessionControl.Instance.IsStartedComplete)
                  {//not every time needed but not disturbing
                    if ((bool)Properties["XccForceReinit"].Value)
                    {
                      Log.Write(Log.FileInfo(), Log.Prio.Emergency, "Start 'DeleteAllXml'");
                      SessionControl.Instance.LegControl.DeleteAllXml();
                    }
                    SessionControl.Instance.LegControl.SendCalberelDbMessage(FsXmlLibCommon.GetCommandObjectCreateCommonDB());
                    string l_tmpEventList = null;
                    if (!String.IsNullOrEmpty(l_tmpEventList = (string)Properties["XccSuppressEvents"].Value))
                    {
                      var l_eventList = l_tmpEventList.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                      if (l_eventList.Length > 0)
                      {
                        SessionControl.Instance.LegControl.SuppressEvents(l_eventList.ToList());
                      }
                    }
                    if (!String.IsNullOrEmpty(l_tmpEventList = (string)Properties["XccSuppressCustomEvents"].Value))
                    {
                      var l_customEventList = l_tmpEventList.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                      if (l_customEventList.Length > 0)
                      {
                        SessionControl.Instance.LegControl.SuppressEvents(l_customEventList.ToList(), true);
                      }
                    }
                  }
                  // Opens every line that is not open yet and leaves open lines alone. Each line
                  // is cast to FsSipPbxLine, which is the type CreateLine produces.
                  using (TimedLock.Lock(base.Lines.SyncRoot))
                  {
                    for (int nLine = 0; nLine < base.Lines.Count; nLine++)
                    {
                      if ((base.Lines[nLine].SimpleState & enumSimpleLineStates.LSS_OPENED) == 0)
                      {
                        var l_lineFs = (FsSipPbxLine)base.Lines[nLine];
                        Log.Write(Log.FileInfo(), Log.Prio.Emergency, string.Format("Open {0}line:{1} ", l_lineFs.IsConferenceLine ? "ConferenceLine " : "", l_lineFs.LineGuid));
                        l_lineFs.Open(false);
                      }
                    }
                  }
                }
              }
              else
              {
                StopRecordingCleanUpTimer();
                // Cleared so that the next up event repeats the first-start work.
                SessionControl.Instance.IsStartedComplete = false;
                // The down event is forced only while the PBX is still in service.
                if ((State & Pbx.PbxState.InService) == Pbx.PbxState.InService)
                {
                  SessionControl.Instance.ForceXccDownEvent();
                }
                //XCC down force reinit to keep lines by restart
                Log.Write(Log.FileInfo(), Log.Prio.Emergency, "XCC Connection is down");
                // When the Open bit is clear, the lines go on-hook and out of service, and the PBX
                // falls back to Initial with the connection error.
                if ((State & Pbx.PbxState.Open) == 0)
                {
                  Log.Write(Log.FileInfo(), Log.Prio.Emergency, "FireOnLineState(enumLineStates.LS_ONHOOK | enumLineStates.LSA_OUTOFSERVICE, null);");
                  FireOnLineState(enumLineStates.LS_ONHOOK | enumLineStates.LSA_OUTOFSERVICE, null);
                  FireOnPbxState(Pbx.PbxState.Initial, ErrorXccConnection);
                }
              }

              break;

            default:
              Log.Write(Log.FileInfo(), Log.Prio.Emergency, "Unknown Message:{0}", a_ev.LegControlMsg);
              break;
          }
        }
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), e);
      }
    }

    /// <summary>
    /// Handles notifications for the the_xcc gateway. A successful 'configuration' upload sets
    /// RestartRequired and reasserts in-service. A successful sofia_configs upload completes the
    /// start and triggers WriteCommonConfiguration unless Stop is running. A request for network
    /// information builds the firewall rules.
    /// </summary>
    void OnGatewayControl(object sender, GatewayEventArgs a_ev)
    {
      if (a_ev.Message == GatewayControlMsg.GatewayConfigurationReceived)
      {
        // The configuration-received message is expected to carry GatewayConfigEventArgs.
        var l_gwEventArgs = a_ev as GatewayConfigEventArgs;
        if (l_gwEventArgs.Success)
        {
          Log.Write(Log.FileInfo(), Log.Prio.Progress, "enumConfigurationType.All");
          switch (l_gwEventArgs.Type)
          {
            case enumConfigurationType.configuration:
              RestartRequired = true;
              FireOnPbxState(Pbx.PbxState.InService);
              break;
            case enumConfigurationType.sofia_configs:
              Log.Write(Log.FileInfo(), Log.Prio.Progress, "SessionControl.Instance.IsStartedComplete");
              // Once this is set, later up events skip the first-start block in OnLegControlEvent.
              SessionControl.Instance.IsStartedComplete = true;
              if (!m_InStopProcess)
              {
                WriteCommonConfiguration();
              }
              break;
            default:
              break;
          }
        }
      }
      else if (a_ev.Message == GatewayControlMsg.EventNetworkInformationNeeded)
      {
        Log.Write(Log.FileInfo(), Log.Prio.Progress, "SetFirewall!");
        SetFirewall();
      }
    }
    #endregion
    // -------------------------------------------------------------------------
    #region private data
    // -------------------------------------------------------------------------
    // The registry configuration (EnableRegCfg): the switch's host and port and the one conference line, under
    // HKEY_CURRENT_USER\Software\CALBEREL\Telephony\FsSipPbx. Without that key there is no configuration.
    const string RegCfgKey = @"Software\CALBEREL\Telephony\FsSipPbx";

    /// <summary>
    /// Reads host, port, line name and line address from the registry key. A missing key returns
    /// false with null strings and port 0. An exception while reading, such as Port stored as a
    /// string so the int cast throws, is logged and also returns false. Missing values default to
    /// empty strings and to the FreeSwitchPort default.
    /// </summary>
    bool ReadRegConfig(out string a_host, out int a_port, out string a_lineName, out string a_lineAddress)
    {
      a_host = null;
      a_port = 0;
      a_lineName = null;
      a_lineAddress = null;
      try
      {
        using (var l_key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegCfgKey))
        {
          if (l_key == null)
            return false;
          a_host = (string)l_key.GetValue("Host", string.Empty);
          a_port = (int)l_key.GetValue("Port", (int)Properties["FreeSwitchPort"].DefaultValue);
          a_lineName = (string)l_key.GetValue("LineName", string.Empty);
          a_lineAddress = (string)l_key.GetValue("LineAddress", string.Empty);
          return true;
        }
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), e);
      }
      return false;
    }

    /// <summary>
    /// Creates or opens the key and writes all four values, storing nulls as empty strings. Returns
    /// false when the registry write fails.
    /// </summary>
    bool WriteRegConfig(string a_host, string a_port, string a_lineName, string a_lineAddress)
    {
      // The port must be a number; nothing is written otherwise.
      if (!int.TryParse(a_port, out int l_port))
        return false;
      try
      {
        using (var l_key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegCfgKey))
        {
          l_key.SetValue("Host", a_host ?? string.Empty);
          l_key.SetValue("Port", l_port);
          l_key.SetValue("LineName", a_lineName ?? string.Empty);
          l_key.SetValue("LineAddress", a_lineAddress ?? string.Empty);
          return true;
        }
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), e);
      }
      return false;
    }
    #endregion
    // -------------------------------------------------------------------------
    #region General logging

    string CALBERELToXccLogLevel(bool a_consoleFormat = false)
    {
      // Maps LogLevel to the switch's level names. With a_consoleFormat it gives one keyword for
      // the loglevel command; otherwise it gives a comma list for the logfile mapping. Example:
      // Warning gives "warning" or "warning,err,crit,alert"; any level not listed gives "crit" or
      // "crit,alert".
      string r = a_consoleFormat ? "crit" : "crit,alert";
      int l_currentLogLevelValue = (int)Properties["LogLevel"].Value;
      switch (l_currentLogLevelValue)
      {
        case (int)enumLogLevel.Debug:
          r = a_consoleFormat ? "debug" : "console,debug,info,notice,warning,err,crit,alert";
          // With XccFsLogForceDebug off, Debug is treated the same as Progress.
          if (!(bool)Properties["XccFsLogForceDebug"].Value)
            r = a_consoleFormat ? "info" : "info,notice,warning,err,crit,alert";
          break;
        case (int)enumLogLevel.Progress:
          r = a_consoleFormat ? "info" : "info,notice,warning,err,crit,alert";
          break;
        case (int)enumLogLevel.Warning:
          r = a_consoleFormat ? "warning" : "warning,err,crit,alert";
          break;
        default:
          break;
      }
      return r;
    }

    /// <summary>
    /// Sends send_sighup only while connected. With rotate-on-hup set in GetLogConfig, this makes
    /// the switch reopen its log file.
    /// </summary>
    void ResetXccLogging()
    {
      try
      {
        if (XccSession != null &&XccSession.IsUp)
        {
          XccSession.LegControl.SendControlMsg("send_sighup");
          return;
        }
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), e);
      }
    }

    /// <summary>
    /// Last switch log path uploaded. SetDifferentXccLogging compares against it, and GetLogConfig
    /// writes it into the logfile parameter.
    /// </summary>
    string m_xccLogFile = "";

    /// <summary>
    /// Uploads the whole logfile configuration only when the computed path differs from the last
    /// one; otherwise it just sets the level and sends a hangup signal. While disconnected nothing
    /// changes, including m_xccLogFile, so the next connected call still sees the difference.
    /// </summary>
    void SetDifferentXccLogging()
    {
      try
      {
        var l_logFileName = GenerateXccLogFilePath(IsRunOnLinux);

        if (XccSession != null && XccSession.IsUp)
        {
          if (m_xccLogFile != l_logFileName)
          {
            // Stored before serialization because GetLogConfig reads this field.
            m_xccLogFile = l_logFileName;
            string l_cfg, l_error;
            if (ConfigHelper.TryGetConfigXmlString(GetLogConfig(), out l_cfg, out l_error))
            {
              XccSession.LegControl.SetConfigXml(l_cfg, enumConfigurationType.console_conf);
            }
            else
            {
              Log.Write(Log.FileInfo(), Log.Prio.Alert, "LogConfig serialization error: " + l_error);
            }
          }
          else
          {
            XccSession.LegControl.SendControlMsg("loglevel " + CALBERELToXccLogLevel(true));
            XccSession.LegControl.SendControlMsg("send_sighup");
          }
        }
 
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), e);
      }
    }

    /// <summary>
    /// Derives the switch log path from LogFile. Example: "C:\Logs\Srv_PBX_1.log" becomes
    /// "C:\Logs\Srv_FS_1.log", and "C:\Logs\srv" becomes "C:\Logs\srv_FS.log". A non-empty
    /// XccGwLogPath moves the file into its first ';'-separated directory, on Linux the file goes
    /// under /var/log/freeswitch, and backslashes always become forward slashes.
    /// </summary>
    string GenerateXccLogFilePath(bool a_isRunOnLinux)
    {
      var l_path = (string)Properties["LogFile"].Value;
      var l_tmpLogFile = string.IsNullOrEmpty(l_path) ? l_path : l_path + "_FS.log";
      if (l_path.Contains("_PBX_", StringComparison.InvariantCultureIgnoreCase))
        l_tmpLogFile = l_path.Replace("_PBX_", "_FS_", StringComparison.InvariantCultureIgnoreCase);
      var l_xccGwLogPath = (string)Properties["XccGwLogPath"].Value;
      if (!String.IsNullOrWhiteSpace(l_xccGwLogPath))
      {
        l_tmpLogFile = Path.Combine(l_xccGwLogPath.Split(';').FirstOrDefault(), Path.GetFileName(l_tmpLogFile));
      }
      if (a_isRunOnLinux)
      {
        var l_fileName = Path.GetFileName(l_tmpLogFile);
        l_tmpLogFile = "/var/log/freeswitch/" + l_fileName;
      }
      l_tmpLogFile = l_tmpLogFile.Replace("\\", "/");
      return l_tmpLogFile;
    }

    /// <summary>
    /// Sets SipB2Bua logging. In normal mode the level is 6 whatever a_level is. Otherwise Debug
    /// gives 0, Progress 2, Warning 3, and anything else 5.
    /// </summary>
    void SetSipB2BuaLogging(string a_file, enumLogModes2 a_mode, int a_level)
    {
      var l_level = 6;
      if ((a_mode & enumLogModes2.LOG_MODE2_NORMAL) == 0)
      {
        switch (a_level)
        {
          case (int)enumLogLevel.Debug:
            l_level = 0;
            break;
          case (int)enumLogLevel.Progress:
            l_level = 2;
            break;
          case (int)enumLogLevel.Warning:
            l_level = 3;
            break;
          default:
            l_level = 5;
            break;
        }
      }
      SipB2Bua.SipB2Bua.Instance.ReInitializeLogging(a_file, l_level);
    }

    /// <summary>
    /// Sends a log retention day count to the satellite; skipped when the switch runs on Windows.
    /// The callback gets 20 seconds, otherwise 5 days are used. The satellite call is started
    /// without waiting for it.
    /// </summary>
    void SetLogAutoDeleteAfterDays()
    {
      if (XccSession.IsWindowsOs)
      {
        Log.Write(Log.FileInfo(), Log.Prio.Emergency, "SetLogAutoDeleteAfterDays no needed!");
        return;
      }
      try
      {
        int l_deleteAfterDays = 5;

        var l_task = PBXLogAutoDeleteAfterDaysCallback?.Invoke();
        if (l_task != null && l_task.Wait(TimeSpan.FromSeconds(20.0)))
        {
          l_deleteAfterDays = l_task.Result;
        }
        Log.Write(Log.FileInfo(), Log.Prio.Emergency, $"SetLogAutoDeleteAfterDays to {l_deleteAfterDays}!");

        Task.Run(async () => {
          await XccSession.SatelliteExchange.SetPBXLogAutoDeleteAfterDays(XccSession.XccSatelliteGuid, l_deleteAfterDays);
        }).ConfigureAwait(false); 
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), Log.Prio.Alert, e.Message);
      }
    }

    /// <summary>
    /// Skipped for a Windows switch or when XccSatelliteIgnoreFirewallRules is set. The four rule
    /// lists are collected on the calling thread, where the STUN lookup can wait 20 seconds. They
    /// are then merged and sent to the satellite from a pool thread that waits at most 5 seconds
    /// for the call.
    /// </summary>
    private void SetFirewall()
    {
      if (XccSession.IsWindowsOs || (bool)Properties["XccSatelliteIgnoreFirewallRules"].Value)
      {
        Log.Write(Log.FileInfo(), Log.Prio.Emergency, "Firewall rules are ignored!");
        return;
      }
      var firewallInfoXpServer = GetFirewallInfoXPhoneServer();
      var firewallInfoPortRange = GetFirewallInfoRtpPorts();
      var firewallInfoStunServer = GetFirewallInfoStunServer();
      var firewallInfoSipGw = GetFirewallInfoSipGw();
      Task.Run(() =>
      {
        var firewallInfo = new List<Interfaces.FirewallInfo>();
        if (firewallInfoXpServer != null && firewallInfoXpServer.Count > 0)
        {
          firewallInfo.AddRange(firewallInfoXpServer);
        }

        if (firewallInfoPortRange != null && firewallInfoPortRange.Count > 0)
        {
          firewallInfo.AddRange(firewallInfoPortRange);
        }

        if (firewallInfoStunServer != null && firewallInfoStunServer.Count > 0)
        {
          firewallInfo.AddRange(firewallInfoStunServer);
        }
        if (firewallInfoSipGw != null && firewallInfoSipGw.Count > 0)
        {
          firewallInfo.AddRange(firewallInfoSipGw);
        }
        // Null or empty parts are skipped; when all four are empty, nothing is sent.
        if(firewallInfo.Count == 0)
        {
          Log.Write(Log.FileInfo(), Log.Prio.Crit, "firewallInfo.Count == 0");
          return;
        }

        foreach (var l_fi in firewallInfo)
        {
          Log.Write(Log.FileInfo(), Log.Prio.Emergency, String.Format("Try add firewallInfo - {0}", l_fi));
        }
        var task = Task.Run(async () => {
          try
          {
            await XccSession.SatelliteExchange.SetFirewallRules(XccSession.XccSatelliteGuid, firewallInfo);
            Log.Write(Log.FileInfo(), Log.Prio.Emergency, "Set firewall executed successfully!");
          }
          catch (Exception ex)
          {
            Log.Write(Log.FileInfo(), Log.Prio.Crit, "Exception occurred: {0}", ex.Message);
          }
        });
        if (!task.Wait(5000))
        {
          Log.Write(Log.FileInfo(), Log.Prio.Crit, "Operation timed out");
        }
      }).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns the session's SIP gateway network data into rules. Entries with a bad or zero local or
    /// remote address or port are skipped. udp gives one UDP rule, tcp gives both a TCP and a UDP
    /// rule, and other protocols give none. Each rule is built with remote port 0. Returns null
    /// when there is no data or on error.
    /// </summary>
    private List<FirewallEndpointConnectionInfo> GetFirewallInfoSipGw()
    {
      List <FirewallEndpointConnectionInfo> l_fwInfoCols = null;
      try
      {
        var l_fwInfoCol = new List<FirewallEndpointConnectionInfo>();
        var l_firewallInfoDtoList = XccSession.GetSipGwNetworkInfo();
        if (l_firewallInfoDtoList == null || l_firewallInfoDtoList.Count == 0)
        {
          Log.Write(Log.FileInfo(), Log.Prio.Emergency, "No SIP Gw network informations available!");
          return l_fwInfoCols;
        }
        foreach (var l_firewallInfoDto in l_firewallInfoDtoList)
        {
          IPAddress l_localIp = null;
          IPAddress l_remoteIp = null;
          ushort l_localPort = 0;
          ushort l_remotePort = 0;

          if ((String.IsNullOrEmpty(l_firewallInfoDto.LocalIp) || !IPAddress.TryParse(l_firewallInfoDto.LocalIp, out l_localIp)) 
            ||  String.IsNullOrEmpty(l_firewallInfoDto.LocalPort) || !ushort.TryParse(l_firewallInfoDto.LocalPort, out l_localPort) || l_localPort == 0
            )
          {
            Log.Write(Log.FileInfo(), Log.Prio.Crit, "Invalid local network infos!");
            continue;
          }
          else if ((String.IsNullOrEmpty(l_firewallInfoDto.RemoteIp) || !IPAddress.TryParse(l_firewallInfoDto.RemoteIp, out l_remoteIp))
            ||  String.IsNullOrEmpty(l_firewallInfoDto.RemotePort) || !ushort.TryParse(l_firewallInfoDto.RemotePort, out l_remotePort) || l_remotePort == 0
            )
          {
            Log.Write(Log.FileInfo(), Log.Prio.Crit, "Invalid remote network infos!");
            continue;
          }
          
          switch (l_firewallInfoDto.NwProtocolType)
          {
            case "udp":
              l_fwInfoCol.Add(new Interfaces.FirewallEndpointConnectionInfo(
                  l_localIp, l_localPort, l_remoteIp, 0,
                  Interfaces.NetworkProtocolType.Udp));
              break;
            case "tcp":
              l_fwInfoCol.Add(new Interfaces.FirewallEndpointConnectionInfo(
                  l_localIp, l_localPort, l_remoteIp, 0,
                  Interfaces.NetworkProtocolType.Tcp));
              l_fwInfoCol.Add(new Interfaces.FirewallEndpointConnectionInfo(
                  l_localIp, l_localPort, l_remoteIp, 0,
                  Interfaces.NetworkProtocolType.Udp));
              break;
            default:
              Log.Write(Log.FileInfo(), Log.Prio.Crit, "Protocol type:"+l_firewallInfoDto.NwProtocolType+" is not supported!");
              break;
          }
        }
        l_fwInfoCols = l_fwInfoCol;
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), Log.Prio.Crit, () => e);
      }
      return l_fwInfoCols;
    }

    /// <summary>
    /// One rule per distinct valid STUN port. Example: ports 3478, 3478, 19302 and 0 give rules for
    /// 3478 and 19302; 0 fails the 1..65535 check and the second 3478 is a duplicate. Returns null
    /// when no list is available or on error.
    /// </summary>
    private List<FirewallStunServerInfo> GetFirewallInfoStunServer()
    {
      List <FirewallStunServerInfo> l_fwInfoCols = null;
      try
      {
        var l_stunSrvInfoCol = new List<FirewallStunServerInfo>();
        var l_stunServerList = GetStunServers();

        if (l_stunServerList == null || l_stunServerList.Count == 0)
        {
          Log.Write(Log.FileInfo(), Log.Prio.Crit, "No STUN server configured!");
          return l_fwInfoCols;
        }
        foreach (var l_stunSrv in l_stunServerList)
        {
          if (l_stunSrv.Item2 <= 0 || l_stunSrv.Item2 > UInt16.MaxValue)
          {
            Log.Write(Log.FileInfo(), Log.Prio.Error, String.Format("Invalid port number {0}", l_stunSrv.Item2));
            continue;
          }
          var l_port = (ushort)l_stunSrv.Item2;
          if (l_stunSrvInfoCol.FirstOrDefault(y => y.RemotePort == l_port) != null)
          {
            Log.Write(Log.FileInfo(), Log.Prio.Progress, String.Format("Existing port number {0}", l_port));
            continue;
          }
          
          l_stunSrvInfoCol.Add(new Interfaces.FirewallStunServerInfo(l_port));
        }

        l_fwInfoCols = l_stunSrvInfoCol;
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), Log.Prio.Crit, () => e);
        l_fwInfoCols = null;
      }
      return l_fwInfoCols;
    }

    /// <summary>
    /// One range rule built from the RTP settings; the defaults 30000-33000 pass. Returns null when
    /// the start is not below the end, the start is 0 or less, or the end is above 65535.
    /// </summary>
    private List<FirewallRtpPortRangeInfo> GetFirewallInfoRtpPorts()
    {
      List<FirewallRtpPortRangeInfo> l_fwInfoCols = null;
      var l_startPort = (int)Properties["Switch-rtp-start-port"].Value;
      var l_endPort = (int)Properties["Switch-rtp-end-port"].Value;
      if (l_startPort >= l_endPort || l_startPort <= 0 || l_endPort > UInt16.MaxValue)
      {
        Log.Write(Log.FileInfo(), Log.Prio.Crit, "The XCC IP is unknown!");
        return l_fwInfoCols;
      }
      (ushort, ushort) l_pRange;
      l_pRange.Item1 = (ushort)l_startPort;
      l_pRange.Item2 = (ushort)l_endPort;
      l_fwInfoCols = new List<FirewallRtpPortRangeInfo>();

      l_fwInfoCols.Add(new Interfaces.FirewallRtpPortRangeInfo(l_pRange));
      return l_fwInfoCols;
    }

    /// <summary>
    /// One rule per local IPv4 address, each paired with FreeSwitchHost. The host must be an IP
    /// literal: a host name fails TryParse and gives null, as does having no local IPv4 address.
    /// </summary>
    private List<FirewallXphoneServerInfo> GetFirewallInfoXPhoneServer()
    {
      List <FirewallXphoneServerInfo> l_fwInfoCols = null;
      try
      {
        var l_remoteIpA = (string)Properties["FreeSwitchHost"].Value;
        IPAddress l_remoteIp;
        if (String.IsNullOrWhiteSpace(l_remoteIpA) || !IPAddress.TryParse(l_remoteIpA, out l_remoteIp))
        {
          Log.Write(Log.FileInfo(), Log.Prio.Crit, "The XCC IP is unknown!");
          return l_fwInfoCols;
        }
        var l_localIps = GetXPhoneServerIpV4Addresses();
        if (l_localIps == null || l_localIps.Count == 0)
        {
          Log.Write(Log.FileInfo(), Log.Prio.Crit, "No local IP V4 addresses found!");
          return l_fwInfoCols;
        }
        l_fwInfoCols = new List<FirewallXphoneServerInfo>();

        foreach (var s in l_localIps)
        {
          l_fwInfoCols.Add(new Interfaces.FirewallXphoneServerInfo(l_remoteIp,s));
        }

      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), Log.Prio.Crit, () => e);
        l_fwInfoCols = null;
      }
      return l_fwInfoCols;
    }


    /// <summary>
    /// Resolves this machine's own host name and keeps only the IPv4 results; null when the lookup
    /// fails.
    /// </summary>
    private List<IPAddress> GetXPhoneServerIpV4Addresses()
    {
      try
      {
        return Dns.GetHostEntry(Dns.GetHostName()).AddressList?.Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToList();
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), Log.Prio.Crit, () => e);
      }
      return null;
    }

    /// <summary>
    /// Uploads switch.conf, the dialplan, the ACLs and opus.conf in that order, then the logging
    /// setup. A serialization failure only skips that one part. GetAcl also sets the session's
    /// local and WAN ACL names as a side effect, before the ACL upload.
    /// </summary>
    void WriteCommonConfiguration()
    {
      string l_cfg, l_error;

      //Switch parameters..rtp-start-port
      if (ConfigHelper.TryGetConfigXmlString(GetSwitchConfig(), out l_cfg, out  l_error))
      {
        XccSession.LegControl.SetConfigXml(l_cfg, enumConfigurationType.configuration);
      }
      else
      {
        Log.Write(Log.FileInfo(), Log.Prio.Crit, "OpusConfig serialization error: " + l_error);
      }

      //dialplans
      var l_dialplanLogic = GetDialplan();
      var l_aclRules = GetAcl();

      if (ConfigHelper.TryGetConfigXmlString(l_dialplanLogic, out l_cfg, out l_error))
      {
        XccSession.LegControl.SetConfigXml(l_cfg, enumConfigurationType.dialplans);
      }
      else
      {
        Log.Write(Log.FileInfo(), Log.Prio.Crit, "Dialplan serialization error: " + l_error);
      }
      //configs
      if (ConfigHelper.TryGetConfigXmlString(l_aclRules, out l_cfg, out l_error))
      {
        XccSession.LegControl.SetConfigXml(l_cfg, enumConfigurationType.acl);
      }
      else
      {
        Log.Write(Log.FileInfo(), Log.Prio.Crit, "ACL serialization error: " + l_error);
      }

      if (ConfigHelper.TryGetConfigXmlString(GetOpusConfig(), out l_cfg, out l_error))
      {
        XccSession.LegControl.SetConfigXml(l_cfg, enumConfigurationType.opus);
      }
      else
      {
        Log.Write(Log.FileInfo(), Log.Prio.Crit, "OpusConfig serialization error: " + l_error);
      }

      SetDifferentXccLogging();
    }

    /// <summary>
    /// Builds the default dialplan context with seven extensions, checked in this order: unloop,
    /// outside_call, global, hold_music, beep, conference and doBridge. Extensions marked
    /// continue=true let processing go on to later extensions after they match.
    /// </summary>
    private dialplan GetDialplan()
    {
      var l_dial = new dialplan();
      var l_context = new dialplanContext();
      l_context.name = "default";
      var l_extensions = new List<dialplanContextExtension>();
      //Prevent lop calls
      var l_ext1 = new dialplanContextExtension();
      // The deflect runs only for a looped SIP call when unroll_loops is also true.
      l_ext1.name = "unloop";
      var l_cond1 = new dialplanContextExtensionCondition();
      l_cond1.field = "${unroll_loops}";
      l_cond1.expression = "^true$";
      var l_cond2 = new dialplanContextExtensionCondition();
      l_cond2.field = "${sip_looped_call}";
      l_cond2.expression = "^true$";
      var l_action3 = new dialplanContextExtensionConditionAction();
      l_action3.application = "deflect";
      l_action3.data = "${destination_number}";
      l_cond2.action = new[] { l_action3 };
      l_ext1.condition = new[] { l_cond1, l_cond2 };
      l_extensions.Add(l_ext1);
      
      //Default - set outside call to true for freeswitch inbound calls
      var l_ext2 = new dialplanContextExtension();
      l_ext2.name = "outside_call";
      l_ext2.@continue = "true";
      var l_action1 = new dialplanContextExtensionConditionAction();
      l_action1.application = "set";
      l_action1.data = "outside_call=true";
      // A condition without a field always matches, so every call gets outside_call=true.
      var l_cond4 = new dialplanContextExtensionCondition();
      l_cond4.action = new[] { l_action1 };
      l_ext2.condition = new[] { l_cond4 };
      l_extensions.Add(l_ext2);
      
      //Default
      var l_ext3 = new dialplanContextExtension();
      l_ext3.name = "global";
      l_ext3.@continue = "true";
      var l_cond5 = new dialplanContextExtensionCondition();
      l_cond5.field = "${call_debug}";
      l_cond5.expression = "^true$";
      // break=never stops this condition's result from ending the extension. When call_debug is
      // true, info writes the channel data to the log.
      l_cond5.@break = "never";
      var l_action2 = new dialplanContextExtensionConditionAction();
      l_action2.application = "info";
      l_cond5.action = new[] { l_action2 };
      l_ext3.condition = new[] { l_cond5 };
      l_extensions.Add(l_ext3);
      
      //Default -- play the hold music
      var l_ext4 = new dialplanContextExtension();
      l_ext4.name = "hold_music";
      var l_cond6 = new dialplanContextExtensionCondition();
      l_cond6.field = "destination_number";
      l_cond6.expression = "^moh$";
      var l_cond7 = new dialplanContextExtensionConditionAction();
      l_cond7.application = "answer";
      var l_cond8 = new dialplanContextExtensionConditionAction();
      l_cond8.application = "playback";
      // The switch resolves $${...} when it loads the configuration, not per call.
      l_cond8.data = "$${hold_music}";
      l_cond6.action = new[] { l_cond7, l_cond8 };
      l_ext4.condition = new[] { l_cond6 };
      l_extensions.Add(l_ext4);
      
      //Default -- play a beep tons
      var l_ext5 = new dialplanContextExtension();
      l_ext5.name = "beep";
      var l_cond10 = new dialplanContextExtensionCondition();
      l_cond10.field = "destination_number";
      l_cond10.expression = "^beep$";
      var l_cond11 = new dialplanContextExtensionConditionAction();
      l_cond11.application = "answer";
      var l_cond12 = new dialplanContextExtensionConditionAction();
      l_cond12.application = "playback";
      // loops=-1 repeats the tone until the call ends.
      l_cond12.data = "tone_stream://%(100,5000,800);loops=-1";
      l_cond10.action = new[] { l_cond11, l_cond12 };
      l_ext5.condition = new[] { l_cond10 };
      l_extensions.Add(l_ext5);
      
      // Conference calls
      var l_ext6 = new dialplanContextExtension();
      l_ext6.name = "conference";
      // After the destination conference matches, this condition also requires a non-empty
      // calberel_conference_name.
      var l_cond13 = new dialplanContextExtensionCondition();
      l_cond13.field = "destination_number";
      l_cond13.expression = "^conference$";
      var l_cond14 = new dialplanContextExtensionCondition();
      l_cond14.field = "${calberel_conference_name}";
      l_cond14.expression = "^(.+)$";
      var l_action17 = new dialplanContextExtensionConditionAction();
      l_action17.application = "answer";
      var l_action18 = new dialplanContextExtensionConditionAction();
      l_action18.application = "log";
      l_action18.data = "INFO conference name[${calberel_conference_name}]";
      l_cond14.action = new[] { l_action17, l_action18 };
      var l_cond15 = new dialplanContextExtensionCondition();
      l_cond15.field = "${calberel_conference_role}";
      l_cond15.expression = "^moderator$";
      var l_action19 = new dialplanContextExtensionConditionAction();
      l_action19.application = "conference";
      // A moderator joins the room named by calberel_conference_name with the moderator flag.
      // Everyone else joins through the antiaction without flags. A call without a conference name
      // stops at the condition before this one.
      l_action19.data = "${calberel_conference_name}@default++flags{moderator}";
      var l_action20 = new dialplanContextExtensionConditionAntiaction();
      l_action20.application = "conference";
      l_action20.data = "${calberel_conference_name}@default";
      l_cond15.action = new[] { l_action19 };
      l_cond15.antiaction = new[] { l_action20 };
      l_ext6.condition = new[] { l_cond13, l_cond14, l_cond15 };
      l_extensions.Add(l_ext6);
      
      //Bridge Extension - dialing
      var l_ext7 = new dialplanContextExtension();
      l_ext7.name = "doBridge";
      var l_cond16 = new dialplanContextExtensionCondition();
      l_cond16.field = "destination_number";
      l_cond16.expression = "^do_bridge$";
      var l_cond17 = new dialplanContextExtensionCondition();
      // This condition has no field, so it always matches. Its inline sets run while the dialplan
      // is still being evaluated, which lets later conditions test internalGateway and isSpDst.
      // Both values come from API calls to the command named by XccCALBERELCommand.
      var l_cond18 = new dialplanContextExtensionConditionAction();
      l_cond18.inline = "true";
      l_cond18.application = "set";
      l_cond18.data = "consultation_or_deflect=true";
      var l_cond19 = new dialplanContextExtensionConditionAction();
      l_cond19.inline = "true";
      l_cond19.application = "set";
      l_cond19.data = @"internalGateway=${" + XccSession.XccCALBERELCommand + @"(CALBEREL_InternalGateway ${destination})}";
      var l_cond20 = new dialplanContextExtensionConditionAction();
      l_cond20.inline = "true";
      l_cond20.application = "set";
      l_cond20.data = @"isSpDst=${" + XccSession.XccCALBERELCommand + @"(CALBEREL_CallSoftphoneDestination ${destination})}";
      var l_cond21 = new dialplanContextExtensionConditionAction();
      l_cond21.application = "export";
      l_cond21.data = "sip_h_Diversion=";
      l_cond17.action = new[] { l_cond18, l_cond19, l_cond20, l_cond21 };
      // break=never: for a destination that is not a softphone, routed_internal is exported to the
      // outgoing leg only, and evaluation continues either way.
      var l_cond22 = new dialplanContextExtensionCondition();
      l_cond22.field = "${isSpDst}";
      l_cond22.expression = "^false$";
      l_cond22.@break = "never";
      var l_cond23 = new dialplanContextExtensionConditionAction();
      l_cond23.application = "export";
      l_cond23.data = "nolocal:routed_internal=true";
      l_cond22.action = new[] { l_cond23 };
      var l_cond24 = new dialplanContextExtensionCondition();
      l_cond24.field = "${internalGateway}";
      l_cond24.expression = "^(.+)$";
      // break=on-true: when an internal gateway was found, the call is transferred to
      // ${destination} in that gateway's context, and the contact-center condition below is not
      // evaluated.
      l_cond24.@break = "on-true";
      var l_cond25 = new dialplanContextExtensionConditionAction();
      l_cond25.application = "set";
      l_cond25.data = "routed_internal=true";
      var l_cond26 = new dialplanContextExtensionConditionAction();
      l_cond26.application = "export";
      l_cond26.data = "destination_number=${destination}";
      var l_cond27 = new dialplanContextExtensionConditionAction();
      l_cond27.application = "transfer";
      l_cond27.data = "${destination} XML ${internalGateway}";
      l_cond24.action = new[] { l_cond25, l_cond26, l_cond27 };

      //Contact Center
      var l_cond28 = new dialplanContextExtensionCondition();
      l_cond28.field = "${calberel_dial_to}";
      l_cond28.expression = "^(.+)$";
      var l_cond29 = new dialplanContextExtensionConditionAction();
      l_cond29.application = "set";
      l_cond29.data = "continue_on_fail=true";
      var l_cond30 = new dialplanContextExtensionConditionAction();
      l_cond30.application = "bridge";
      // "$1" is the value captured from calberel_dial_to by "^(.+)$". continue_on_fail keeps the
      // call going after a failed bridge, so it is answered, reported and parked.
      l_cond30.data = "$1";
      var l_cond31 = new dialplanContextExtensionConditionAction();
      l_cond31.application = "answer";
      var l_cond32 = new dialplanContextExtensionConditionAction();
      // The reporting step uses the same configured command name as the API calls above, so
      // changing XccCalberelCommand changes both.
      l_cond32.application = XccSession.XccCALBERELCommand;
      l_cond32.data = "CALBEREL_AfterHangup";
      var l_cond33 = new dialplanContextExtensionConditionAction();
      l_cond33.application = "park";
      l_cond28.action = new[] { l_cond29, l_cond30, l_cond31, l_cond32, l_cond33 };
      l_ext7.condition = new[] { l_cond16, l_cond17, l_cond22, l_cond24, l_cond28 };
      l_extensions.Add(l_ext7);

      l_context.Items = l_extensions.ToArray();

      l_dial.Items = new[] { l_context };
      return l_dial;
    }

    private acl GetAcl()
    {
      var l_acl = new acl();
      var l_aclConf = new aclConfiguration();
      l_aclConf.name = "acl.conf";
      l_aclConf.description = "Network Lists";
      var l_aclList = new List<aclConfigurationNetworklistsList>();

      if (!String.IsNullOrEmpty((string)Properties["XccEventSocketACLs"].Value))
      {
        var l_nlist = new List<aclConfigurationNetworklistsListNode>();
        foreach (var item in ((String)Properties["XccEventSocketACLs"].Value).Split(new char[] { '|' }))
        {
          var l_node = new aclConfigurationNetworklistsListNode();
          l_node.type = "allow";
          l_node.cidr = item;
          l_nlist.Add(l_node);
        }
        var l_list = new aclConfigurationNetworklistsList();
        l_list.name = "event_socket";
        l_list.@default = "deny";
        l_list.node = l_nlist.ToArray();
        l_aclList.Add(l_list);
      }

      Log.Write(Log.FileInfo(), Log.Prio.Progress, "Local net ACLs: " + (String)Properties["XccLocalACLs"].Value);
      //Local Local
      string l_localList;
      if ((!String.IsNullOrEmpty(l_localList = (string)Properties["XccLocalACLs"].Value) || !String.IsNullOrEmpty(l_localList = (string)Properties["XccLocalACLs"].DefaultValue))
        && TryGetAclNetworkList("xcc_localnet", "deny", l_localList, out aclConfigurationNetworklistsList l_aclLocalNetList)
        )
      {
        l_aclList.Add(l_aclLocalNetList);
        XccSession.LocalIPv4ACL = "xcc_localnet";
      }
      else
      {
        Log.Write(Log.FileInfo(), Log.Prio.Progress, "Local net ACLs - Set fallback: localnet.auto");
        XccSession.LocalIPv4ACL = "localnet.auto";
      }

      Log.Write(Log.FileInfo(), Log.Prio.Progress, "Local net ACLs: " + (String)Properties["XccWanV4ACLs"].Value);
      //Wan WanLocal
      if (!String.IsNullOrEmpty((string)Properties["XccWanV4ACLs"].Value)
        && TryGetAclNetworkList("xcc_wan", "allow", (string)Properties["XccWanV4ACLs"].Value, out aclConfigurationNetworklistsList l_aclWanNetList)
        )
      {
        l_aclList.Add(l_aclWanNetList);
        XccSession.WanIPv4ACL = "xcc_wan";
      }
      else
      {
        Log.Write(Log.FileInfo(), Log.Prio.Progress, "Local net ACLs - Set fallback: wan_v4.auto");
        XccSession.WanIPv4ACL = "wan_v4.auto";
      }

      var l_xprepocess = new aclConfigurationNetworklistsXPREPROCESS();
      l_xprepocess.cmd = "include";
      l_xprepocess.data = "../acls/*.xml";
      l_aclConf.networklists = new aclConfigurationNetworklists();
      l_aclConf.networklists.list = l_aclList.ToArray();
      l_aclConf.networklists.XPREPROCESS = new[] { l_xprepocess };
      l_acl.configuration = l_aclConf;
      return l_acl;
    }

    /// <summary>
    /// Builds logfile.conf with rotate-on-hup set. Its default profile holds the rollover size, the
    /// logfile path only when m_xccLogFile is set, and the uuid flag, and maps all output to the
    /// current level list.
    /// </summary>
    private log GetLogConfig()
    {
      var l_logConfig = new log();
      var l_logConfiguration = new logConfiguration();
      l_logConfiguration.name = "logfile.conf";
      l_logConfiguration.description = "File Logging";

      var l_LogLevelPara = new logConfigurationParam();
      l_LogLevelPara.name = "rotate-on-hup";
      l_LogLevelPara.value = "true";

      l_logConfiguration.settings = new[] { l_LogLevelPara };
      var l_logConfigurationProfile = new logConfigurationProfile();


      l_logConfigurationProfile.name = "default";
      var l_profileParam1 = new logConfigurationProfileParam();
      l_profileParam1.name = "rollover";
      l_profileParam1.value = (string)Properties["XccFsLogFileSize"].Value;
      logConfigurationProfileParam l_profileParam2 = null;
      if (!string.IsNullOrEmpty(m_xccLogFile))
      {
        l_profileParam2 = new logConfigurationProfileParam();
        l_profileParam2.name = "logfile";
        l_profileParam2.value = m_xccLogFile;
      } 

      var l_profileParam3 = new logConfigurationProfileParam();
      l_profileParam3.name = "uuid";
      l_profileParam3.value = (string)Properties["XccFsLogFileUuid"].Value;
      if (l_profileParam2 != null)
      {
        l_logConfigurationProfile.settings = new[] { l_profileParam1, l_profileParam2, l_profileParam3 };
      }
      else
      {
        l_logConfigurationProfile.settings = new[] { l_profileParam1, l_profileParam3 };
      }
      var l_mappings = new logConfigurationProfileMap();
      l_mappings.name = "all";
      l_mappings.value = CALBERELToXccLogLevel();
      l_logConfigurationProfile.mappings = new[] { l_mappings };
      l_logConfiguration.profiles = new[] { l_logConfigurationProfile };
      l_logConfig.configuration = l_logConfiguration;
      return l_logConfig;
    }

    /// <summary>
    /// Each property value is cast to int and written as text, in the order the constructor
    /// declares them.
    /// </summary>
    private opus GetOpusConfig()
    {
      var l_opus = new opus();
      l_opus.configuration = new opusConfiguration() { name = "opus.conf" };
      l_opus.configuration.settings = new[] {
      new opusConfigurationParam(){name="use-vbr",value=((int)Properties["Opus-use-vbr"].Value).ToString()},
      new opusConfigurationParam(){name="use-dtx",value=((int)Properties["Opus-use-dtx"].Value).ToString()},
      new opusConfigurationParam(){name="complexity",value=((int)Properties["Opus-complexity"].Value).ToString()},
      new opusConfigurationParam(){name="packet-loss-percent",value=((int)Properties["Opus-packet-loss-percent"].Value).ToString()},
      new opusConfigurationParam(){name="asymmetric-sample-rates",value=((int)Properties["Opus-asymmetric-sample-rates"].Value).ToString()},
      new opusConfigurationParam(){name="bitrate-negotiation",value=((int)Properties["Opus-bitrate-negotiation"].Value).ToString()},
      new opusConfigurationParam(){name="use-jb-lookahead",value=((int)Properties["Opus-use-jb-lookahead"].Value).ToString()},
      new opusConfigurationParam(){name="keep-fec-enabled",value=((int)Properties["Opus-keep-fec-enabled"].Value).ToString()},
      new opusConfigurationParam(){name="advertise-useinbandfec",value=((int)Properties["Opus-advertise-useinbandfec"].Value).ToString()},
      new opusConfigurationParam(){name="adjust-bitrate",value=((int)Properties["Opus-adjust-bitrate"].Value).ToString()},
      new opusConfigurationParam(){name="maxaveragebitrate",value=((int)Properties["Opus-maxaveragebitrate"].Value).ToString()},
      new opusConfigurationParam(){name="maxplaybackrate",value=((int)Properties["Opus-maxplaybackrate"].Value).ToString()},
      new opusConfigurationParam(){name="sprop-maxcapturerate",value=((int)Properties["Opus-sprop-maxcapturerate"].Value).ToString()}
      };
      return l_opus;
    }

    /// <summary>
    /// max-sessions and sessions-per-second are $${...} variables that the switch resolves itself.
    /// loglevel is fixed at debug here, and the file log level is set separately in logfile.conf.
    /// </summary>
    private @switch GetSwitchConfig()
    {
      var l_switchConfiguration = new switchConfiguration();
      @switch l_switch = new @switch();
      l_switchConfiguration.name = "switch.conf";
      l_switchConfiguration.settings = new[] {
        new switchConfigurationParam(){name="colorize-console", value="true"}, //Valid values true, false
        new switchConfigurationParam(){name="max-sessions",value="$${calberel_max_sessions}"},
        new switchConfigurationParam(){name="sessions-per-second",value="$${calberel_session_per_second}"}, 
        new switchConfigurationParam(){name="loglevel", value="debug"}, //Valid values debug, info, notice, warning, err, crit, alert.
        new switchConfigurationParam(){name="rtp-start-port",value=((int)Properties["Switch-rtp-start-port"].Value).ToString()},
        new switchConfigurationParam(){name="rtp-end-port",value=((int)Properties["Switch-rtp-end-port"].Value).ToString()},
      };

      l_switch.configuration = l_switchConfiguration;
      return l_switch;
    }

    /// <summary>
    /// Derives three log file names and applies them. Example: "C:\L\Srv_PBX_1.log" gives
    /// Srv_FsSipPbx_1.log for the driver, Srv_XCC_1.log for the event socket and
    /// Srv_SipB2Bua_1.log. "C:\L\t" keeps t and adds t_XCC.log and t_SipB2Bua.log. A null file is
    /// treated as empty.
    /// </summary>
    protected override SourceLevels SetLogging(string a_file, enumLogModes2 a_mode, int a_level)
    {
      if (a_file == null)
        a_file = String.Empty;
      var l_fsFileName = a_file;
      var l_xccFileName = String.IsNullOrEmpty(a_file) ? a_file : a_file + "_XCC.log";
      var l_sipB2BuaFileName = String.IsNullOrEmpty(a_file) ? a_file : a_file + "_SipB2Bua.log";
      if (a_file.Contains("_PBX_", StringComparison.InvariantCultureIgnoreCase))
      {
        l_fsFileName = a_file.Replace("_PBX_", "_FsSipPbx_", StringComparison.InvariantCultureIgnoreCase);
        l_xccFileName = a_file.Replace("_PBX_", "_XCC_", StringComparison.InvariantCultureIgnoreCase);
        l_sipB2BuaFileName = a_file.Replace("_PBX_", "_SipB2Bua_", StringComparison.InvariantCultureIgnoreCase);
      }

      // The base call works out the source level that the event-socket trace reuses, so it must
      // run first.
      var l_sourceLevel = base.SetLogging(l_fsFileName, a_mode, a_level);

      EvenSocketLog.Trace.EnableFileTrace(l_xccFileName, l_sourceLevel,
        ((a_mode & enumLogModes2.LOG_MODE2_ADD_UNIQUE_HASH) == 0),
        (a_mode & enumLogModes2.LOG_MODE2_ADD_ALWAYS_UNIQUE_HASH) != 0);

      SetSipB2BuaLogging(l_sipB2BuaFileName, a_mode, a_level);
      // Capture follows the driver log name. The switch log is reconfigured only while in service.
      UpdateWinDumpLogging(l_fsFileName, a_level);
      if ((State & Pbx.PbxState.InService) == Pbx.PbxState.InService)
      {
        SetDifferentXccLogging();
      }

      return l_sourceLevel;
    }

    /// <summary>
    /// Applies the command to both traces; Reopen also signals the switch to reopen its log.
    /// </summary>
    protected override void ExecuteLogCommand(int a_command)
    {
      base.ExecuteLogCommand(a_command);
      EvenSocketLog.Trace.ExecuteLogCommand(a_command);
      if ((int)enumLogCommand.Reopen == a_command)
      {
        ResetXccLogging();
      }
    }

    /// <summary>
    /// Every line is an FsSipPbxLine, and OnLegControlEvent and Stop cast lines to that type.
    /// </summary>
    protected override Line CreateLine()
    {
      return new FsSipPbxLine();
    }

    /// <summary>
    /// EvenSocketLog must exist before SetLogging or ExecuteLogCommand use it. Its trace is created
    /// with queuing enabled.
    /// </summary>
    protected override TelTrace CreateTrace()
    {
      EvenSocketLog = new XccLog(new TelTrace("EventSocket") { EnableQueue = true });
      return base.CreateTrace();
    }

    #endregion
    // -------------------------------------------------------------------------
    #region public methods
    // -------------------------------------------------------------------------

    public override void Start()
    {
      // Start-up order: logging, then an optional Windows service start, then the choice of host
      // and credentials, then session wiring under the PBX lock, and finally the Opened state. Any
      // failure is logged, Stop runs to undo partial work, and the exception is rethrown.
      VerifyInitialized();
      m_InStopProcess = false;
      try
      {
        SetLogging((string)Properties["LogFile"].Value, (enumLogModes2)Properties["LogMode2"].Value, (int)Properties["LogLevel"].Value);

        // The service start is requested but not waited for. StartPending and Running both count
        // as already started.
        if ((bool)Properties["XccStartService"].Value)
        {
          var l_windumpService = new ServiceController((string)Properties["XccServiceName"].Value);
          if (l_windumpService.Status == ServiceControllerStatus.StartPending || l_windumpService.Status == ServiceControllerStatus.Running)
          {
            Log.Write(Log.FileInfo(), Log.Prio.Progress, "Nothing todo the XCC service [{0}] is [{1}]", l_windumpService.DisplayName, l_windumpService.Status);
          }
          else
          {
            var l_msg = String.Format("The XCC service [{0}] will be started! {1}", l_windumpService.DisplayName, PhoneCmdProxyStartMsg);
            Log.Write(Log.FileInfo(), Log.Prio.Progress, l_msg);
            l_windumpService.Start();
          }
        }
        else
        {
          Log.Write(Log.FileInfo(), Log.Prio.Progress, "The \"XccStartService\" functionality is disabled!");
        }

        // Registry mode takes host and port from the registry, and uses the password property only
        // when the key was read; otherwise the initial value below stays. With the key missing,
        // host is null and port is 0.
        string l_host;
        int l_port;
        var l_psw = "ClueCon";
        //check reg-cfg
        if ((bool)(bool)Properties["EnableRegCfg"].Value)
        {
          if (ReadRegConfig(out l_host, out l_port, out string l_tmpOne, out string l_tmpTwo))
          {
            l_psw = (string)Properties["FreeSwitchPassword"].Value;
          }
        }
        else
        {
          l_host = (string)Properties["FreeSwitchHost"].Value;
          l_port = (int)Properties["FreeSwitchPort"].Value;
          l_psw = (string)Properties["FreeSwitchPassword"].Value;
        }

        using (TimedLock.Lock(base.SyncRoot))
        {
          // Cleared before the session starts so that the next up event runs the first-start work.
          // The handlers are attached before Start, so connection events raised by the start reach
          // OnLegControlEvent.
          SessionControl.Instance.IsStartedComplete = false;

          SessionControl.Instance.LegControlEvent += OnLegControlEvent;
          SessionControl.Instance.SetLogging(Log);
          SessionControl.Instance.AddGateway(TheXccGwName, new GatewayData(OnGatewayControl));
          SessionControl.Instance.Start((string)Properties["ConferenceAccessNumber"].Value,
                                        EvenSocketLog,
                                        l_host,
                                        l_port,
                                        l_psw,
                                        (string)Properties["XccSatelliteGuid"].Value,
                                        (string)Properties["XccCalberelCommand"].Value);
          SessionControl.Instance.XccRestrictiveNat = (bool)Properties["XccRestrictiveNat"].Value;

          
          var l_sshUser = Properties["FreeSwitchHostSshUser"].Value as string ?? string.Empty;
          var l_sshPasswd = Properties["FreeSwitchHostSshPasswd"].Value as string ?? string.Empty;
          var l_sshHost = l_host;
          var l_sshPort = (int)Properties["FreeSwitchHostSshPort"].Value;
          var l_xccOsType = Properties["XccOs"].Value as string;
          var l_xccInstallDir = Properties["FreeSwitchInstallDir"].Value as string ?? string.Empty;
          var l_xccSatelliteId = Properties["XccSatelliteGuid"].GetValue<string>();

          var satelliteOptions = new Dictionary<string, string> { { "XccOs", l_xccOsType }, { "FreeSwitchInstallDir", l_xccInstallDir }, { "SatelliteId", l_xccSatelliteId } };

          // File transfer to the switch host uses the SSH settings over SFTP. A failure here is
          // logged and Start carries on.
          try
          {
            global::FreeSwitch.Filetransfer.FiletransferSessionFactory.Initialize(global::FreeSwitch.Filetransfer.FiletransferSessionFactory.TARGET_ID_XCC, l_sshHost, l_sshUser, l_sshPasswd, l_sshPort,
                                                                          null, WinSCP.Protocol.Sftp, null, satelliteOptions);
          }
          catch (Exception e)
          {
            Log.Write(Log.FileInfo(), Log.Prio.Crit, "Error Initializing FiletransferSessionFactory: " + e.Message);
          }
        }
        // The state set here is Opened, not InService; in-service follows from the connection-up
        // event.
        FireOnPbxState(Pbx.PbxState.Opened);
        Log.Write(Log.FileInfo(), Log.Prio.Emergency, "Initialized on host:{0} port:{1}", l_host, l_port);
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), Log.Prio.Crit, "Exception occurred: {0}", e.Message);
        Stop();
        throw;
      }
    }

    public override void Stop()
    {
      try
      {
        // Teardown order: stop the timer, mark stopping, clear the B2BUA port cache, optionally
        // delete pushed XML, pre-close lines, detach and stop the session under the PBX lock,
        // close lines, then report the closed states. Errors are logged, not thrown, and the
        // driver log is stopped in every case.
        StopRecordingCleanUpTimer();
        VerifyInitialized();
        m_InStopProcess = true;
        Log.Write(Log.FileInfo(), Log.Prio.Emergency, "{0}.Stop", ToString());

        using (var l_timedLock = TimedLock.Lock(m_b2buaPortCacheLock))
        {
          if (m_globalB2buaPorts != null)
          {
            m_globalB2buaPorts.Clear();
          }
        }

        // Deleting the XML while the session still runs removes lines and settings from the switch
        // before the session stops.
        if ((bool)Properties["XccForceReinit"].Value)
        {
          SessionControl.Instance?.LegControl?.DeleteAllXml();//deletes the lines and settings in the CC XCC.
        }
        foreach (var l_line in Lines.Snapshot)
        {
          ((FsSipPbxLine)l_line).PreClose();
        }

        using (var l_timedLock = TimedLock.Lock(base.SyncRoot))
        {
          if (SessionControl.Instance != null)
          {
            SessionControl.Instance.IsStartedComplete = false;
            SessionControl.Instance.LegControlEvent -= OnLegControlEvent;
            SessionControl.Instance.DeleteGateway(TheXccGwName);
            SessionControl.Instance.Stop();
            EvenSocketLog.Trace.Flush();
          }
          else
          {
            // Caught and logged by the outer catch; in that case the lines are not closed and no
            // closed state is fired.
            throw new System.InvalidOperationException();
          }
        }

        foreach (var l_line in Lines.Snapshot)
        {
          ((FsSipPbxLine)l_line).Close();
        }

        Log.Write(Log.FileInfo(), Log.Prio.Emergency, "{0}.Stop - Lines closed", ToString());
        try
        {
          FireOnLineState(enumLineStates.None, null);
          FireOnPbxState(Pbx.PbxState.Closed);
        }
        catch (Exception e)
        {
          Log.Write(Log.FileInfo(), Log.Prio.Crit, "{0}.Stop exception:{1}", ToString(), e.Message);
        }
      }
      catch (Exception e)
      {
        Log.Write(Log.FileInfo(), e);
      }
      finally
      {
        try
        {
          // Runs even after a failed Stop; its own errors are ignored so that nothing escapes the
          // finally block.
          Log.Stop();
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Edits the registry configuration. When the key cannot be read, the host and line fields are
    /// empty and the port field shows 0. OK writes the values back, and a non-numeric port or a
    /// registry error throws.
    /// </summary>
    public override void ShowConfigDialog(int a_hWndParent)
    {
      ReadRegConfig(out string host, out int port, out string lineName, out string lineAddress);
      var l_ConfigDlg = new ConfigDlg();
      l_ConfigDlg.txtHost.Text = host;
      l_ConfigDlg.txtPort.Text = port.ToString();
      l_ConfigDlg.txtLineName.Text = lineName;
      l_ConfigDlg.txtLineAddress.Text = lineAddress;
      if (DialogResult.OK == l_ConfigDlg.ShowDialog(new HWnd(a_hWndParent)))
      {
        if (!WriteRegConfig(l_ConfigDlg.txtHost.Text, l_ConfigDlg.txtPort.Text, l_ConfigDlg.txtLineName.Text, l_ConfigDlg.txtLineAddress.Text))
        {
          throw new Exception("write to registry failed");
        }
      }
    }

    /// <summary>
    /// Keeps the installed line list in step with the registry. Without a key, name or address, the
    /// list is cleared and the hash reset to 0. Otherwise the list is rebuilt only when the hash of
    /// "name|address" changes, for example from "Conf|111" to "Conf|112", so unchanged settings
    /// keep the installed line.
    /// </summary>
    protected override void RegCfgInstalledLines(InstalledLines a_installedLines, ref int a_lastRegCfgHashValue)
    {
      if (!ReadRegConfig(out string host, out int port, out string lineName, out string lineAddress)
        || String.IsNullOrEmpty(lineName)
        || String.IsNullOrEmpty(lineAddress)
        )
      {
        a_installedLines.Clear();
        a_lastRegCfgHashValue = 0;
        return;
      }

      var l_newRegCfgHashValue = String.Format("{0}|{1}", lineName, lineAddress).GetHashCode();
      if (a_lastRegCfgHashValue != l_newRegCfgHashValue)
      {
        a_installedLines.Clear();
        a_installedLines.Add(lineName, Guid.Empty, lineAddress);
      }

      a_lastRegCfgHashValue = l_newRegCfgHashValue;
    }

    public override string[] StateDescription
    {
      get
      {
        // Returns a name line, the file version, the state and line counts taken from a snapshot.
        // Any exception falls back to the base description. Example line: "    Lines
        // (Count/Open/Inservice): 1 / 1 / 0".
        try
        {
          var l_stateDesc = new List<string> { "FsSipPbx/FsSipPbx.dll", "    Version: " + GetAssemblyFileVersion() };
          l_stateDesc.Add("    State: " + this.State.ToString());
          {
            var l_lines = base.Lines.Snapshot;
            l_stateDesc.Add(String.Format("    Lines (Count/Open/Inservice): {0} / {1} / {2}",
                                          l_lines.Count,
                                          l_lines.Count(x => (x.SimpleState & enumSimpleLineStates.LSS_OPENED) != 0),
                                          l_lines.Count(x => (x.SimpleState & enumSimpleLineStates.LSS_INSERVICE) != 0)
                                          ));
          }
          return l_stateDesc.ToArray();
        }
        catch { }
        return base.StateDescription;
      }
    }

    #endregion
  }
}
