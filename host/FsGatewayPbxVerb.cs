using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;

namespace AtlasHost
{
    /// <summary>
    /// `AtlasHost fsgateway --host H --port P [--password W] [--module managedcore] [--profile NAME] [--pbx IP[:PORT]]
    /// [--country CC --area AC] [--b2bua PORT --b2bua-remote PORT [--b2bua-udp] [--b2bua-log FILE] [--sp-password PW]] --line ADDRESS[=FMCNUMBER]... [--set NAME=VALUE]... [--log FILE] [--loglevel 0-4]`: does the
    /// server's part for the SIP gateway plug-in (creates FsGatewayPbx, sets its properties, starts it, connects the
    /// FreeSWITCH session as the conference pbx would, opens the FMC lines), then reads one command a line (see Help) and
    /// prints every event the plug-in raises.
    /// </summary>
    public static class FsGatewayPbxVerb
    {
        private const string Help = @"commands (L = line number, C = call handle):
  state | lines | calls | open L | close L | stop | start | log FILE LEVEL | quit
  call L DEST | assisted L CALLING CALLED | fmc L on NUMBER | fmc L off | fwd L on NUMBER | fwd L off
  feature L NAME [STATE [DATA]] (get, or set: STATE Enabled|Disabled, DATA options text)
  drop C | hold C | retrieve C | swap C C2 | consult C DEST | transfer C C2 | blind C DEST | redirect C DEST
  conference C C2 | dtmf C DIGITS | handover C DEST
  softphone lines (with --b2bua every line is one): softphone L on [FMCDEVICEFLAGS]|off | spopen L CLIENT | spclose L CLIENT | spalive L CLIENT
  spcall L CLIENT DEST | answer C [CLIENT] | sppickup C CLIENT | mute L on|off | speaker L on|off (then hold, retrieve, dtmf, drop C ...)";

        /// <summary>A softphone client's configuration: enabled, a desktop softphone (FMC device type 4), with keep-alive, mute and speaker.</summary>
        public const string SoftphoneConfig = "<configuration interfaceVersion=\"2\"><entry type=\"Enabled\" status=\"ON\"/>"
            + "<entry type=\"FMCDeviceTypes\">4</entry><entry type=\"KeepAliveEnabled\" status=\"ON\"/>"
            + "<entry type=\"CanMute\" supported=\"true\"/><entry type=\"CanSpeaker\" supported=\"true\"/></configuration>";

        private static readonly Dictionary<string, Guid> s_clients = new Dictionary<string, Guid>();

        /// <summary>The SDP a softphone client offers (and answers with).</summary>
        public const string ClientSdp = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 7000 RTP/AVP 0\r\n";

        /// <summary>
        /// Plays the softphone clients opened on the lines (the client program's part): each request the line sends them
        /// with an operation id is answered OK, with the client's SDP where the line asks for one (a call's offer, an
        /// incoming call's answer); with the partner's answer SDP, or its own answer, the client reports its media connected
        /// (SetAsConnected).
        /// </summary>
        public static void SoftphoneClients(FsGatewayPbx a_pbx, Action<string> a_print)
        {
            a_pbx.OnSoftphoneDataEvent = (lineGuid, eventId, data) =>
            {
                var request = CALBEREL.Atlas.Telephony.SoftphoneXmlLib.OperationData.Deserialize(data.Item5);
                a_print($"SOFTPHONE {data.Item2} {request?.Action} call={request?.ID} op={data.Item3} event={eventId}");
                if (data.Item2 != "request" || data.Item3 == 0 || request == null)
                    return;
                var line = a_pbx.Lines.Snapshot.OfType<FsFmcLine>().FirstOrDefault(l => l.LineGuid == lineGuid);
                var client = data.Item1 ?? request.ClientGuid;
                if (client == Guid.Empty)   // a request to any client: the host's first one answers
                    lock (s_clients) client = s_clients.Values.FirstOrDefault();
                var act = request.Action;
                bool sdp = act == CALBEREL.Atlas.Telephony.SoftphoneXmlLib.Action.MakeCall || act == CALBEREL.Atlas.Telephony.SoftphoneXmlLib.Action.A_SET_INITIAL_SDP
                    || act == CALBEREL.Atlas.Telephony.SoftphoneXmlLib.Action.A_SET_EARLY_INITIAL_SDP;
                var response = new CALBEREL.Atlas.Telephony.SoftphoneXmlLib.OperationData(request.ID,
                    sdp ? CALBEREL.Atlas.Telephony.SoftphoneXmlLib.DataType.SDP : CALBEREL.Atlas.Telephony.SoftphoneXmlLib.DataType.None,
                    sdp ? ClientSdp : "", request.Action, client);
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        line?.SetSoftphoneData(client, "response", data.Item3, "xml", response.Serialize(), "sp-" + data.Item3);
                        // With the partner's answer (or its own answer of an offered call) the client has its media connected.
                        if (act == CALBEREL.Atlas.Telephony.SoftphoneXmlLib.Action.A_GET_ANSWERED_SDP || act == CALBEREL.Atlas.Telephony.SoftphoneXmlLib.Action.A_SET_INITIAL_SDP)
                            line?.SetSoftphoneData(client, "request", 0, "xml", new CALBEREL.Atlas.Telephony.SoftphoneXmlLib.OperationData(request.ID,
                                CALBEREL.Atlas.Telephony.SoftphoneXmlLib.DataType.None, "", CALBEREL.Atlas.Telephony.SoftphoneXmlLib.Action.SetAsConnected, client).Serialize(), "sp-connected");
                    }
                    catch (Exception ex) { a_print("ERROR softphone client: " + ex.Message); }
                });
            };
        }

        /// <summary>A softphone client's id by a short name (or a GUID).</summary>
        private static Guid Client(string a_name)
        {
            if (Guid.TryParse(a_name, out var id))
                return id;
            lock (s_clients)
                return s_clients.TryGetValue(a_name, out id) ? id : s_clients[a_name] = Guid.NewGuid();
        }

        public static int Run(string[] args)
        {
            var opt = BroadsoftVerb.Options(args.Skip(1).ToArray(), out var lines);
            var pbx = new FsGatewayPbx();
            pbx.OnTelEvent += (s, e) => Console.WriteLine("EVENT " + e);
            SoftphoneClients(pbx, Console.WriteLine);
            try
            {
                Configure(pbx, opt);
                // --set NAME=VALUE (repeatable): a pbx property as the server's configuration sets it.
                for (int i = 1; i + 1 < args.Length; i++)
                    if (args[i] == "--set")
                    {
                        var p = args[++i].Split(new[] { '=' }, 2);
                        pbx.Properties[p[0]].Value = Convert.ChangeType(p[1], pbx.Properties[p[0]].Value.GetType(), System.Globalization.CultureInfo.InvariantCulture);
                    }
                Start(pbx, opt);
                Console.WriteLine("pbx: " + pbx.State);
                foreach (var l in lines)
                    OpenLine(pbx, l.Key, l.Value, Cno(opt), opt.TryGetValue("sp-password", out var pw) ? pw : null);
                Console.WriteLine(Help);
                string command;
                while ((command = Console.ReadLine()) != null && command.Trim() != "quit")
                {
                    try { Console.WriteLine(Execute(pbx, opt, command)); }
                    catch (Exception ex) { Console.WriteLine("ERROR " + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR " + ex.Message);
                return 1;
            }
            finally
            {
                pbx.Stop();
                SessionControl.Instance.Stop();
                pbx.Dispose();
            }
            return 0;
        }

        /// <summary>Sets the pbx properties from the settings, as the server's pbx manager does.</summary>
        public static void Configure(FsGatewayPbx a_pbx, IDictionary<string, string> a_opt)
        {
            string Get(string n, string d = null) => a_opt.TryGetValue(n, out var v) ? v : d;
            a_pbx.Properties["XccProfileName"].Value = Get("profile", "gw1");
            var pbxAddress = Get("pbx", "127.0.0.1:5080").Split(':');
            a_pbx.Properties["XccGwPbxIP"].Value = pbxAddress[0];
            if (pbxAddress.Length > 1)
                a_pbx.Properties["XccGwPbxPort"].Value = int.Parse(pbxAddress[1]);
            a_pbx.Properties["XccGwLocalIP"].Value = "127.0.0.1";
            // The server's number service of the gateway's location (country, area, own number).
            a_pbx.Properties["XccGwCnoGuid"].Value = Guid.NewGuid().ToString();
            var cno = Cno(a_opt);
            a_pbx.CnoServiceCallback = g => System.Threading.Tasks.Task.FromResult(cno);
            // The B2BUA (softphone lines): its SIP server on 127.0.0.1:b2bua towards the switch's B2BUA profile on 127.0.0.1:b2bua-remote.
            if (Get("b2bua") != null)
            {
                a_pbx.Properties["XccB2BuaEnabled"].Value = true;
                a_pbx.Properties["XccGwB2BuaLocalIP"].Value = "127.0.0.1";
                a_pbx.Properties["GwB2BuaSetting_sip-ip"].Value = "127.0.0.1";
                a_pbx.Properties["XccGwB2BuaLocalPort"].Value = int.Parse(Get("b2bua"));
                a_pbx.Properties["XccGwB2BuaRemotePort"].Value = int.Parse(Get("b2bua-remote", "4899"));
                // The B2BUA library's log, set before its first server is made (the conference pbx does it in the server).
                CALBEREL.Atlas.SipB2Bua.SipB2Bua.Instance.ReInitializeLogging(Get("b2bua-log"), Get("b2bua-log") != null ? 0 : 6);
                if (Get("b2bua-udp") == "true")
                    a_pbx.Properties["XccB2BuaSipProtocol"].Value = (int)CALBEREL.Atlas.SipB2Bua.EnumSipProtocol.UDPv4;
            }
            if (Get("log") != null)
            {
                a_pbx.Properties["LogFile"].Value = Get("log");
                a_pbx.Properties["LogLevel"].Value = int.Parse(Get("loglevel", "4"));
                a_pbx.Properties["LogMode2"].Value = (int)enumLogModes2.Normal;
            }
        }

        public static CnoServiceClass Cno(IDictionary<string, string> a_opt)
        {
            string Get(string n, string d = null) => a_opt.TryGetValue(n, out var v) ? v : d;
            return new CnoServiceClass { CountryCode = Get("country", "49"), AreaCode = Get("area", "30"), HomeNumber = Get("home", "1234"), InternalCnoLength = 3 };
        }

        /// <summary>
        /// Connects the FreeSWITCH session as the conference pbx does (its start is complete once the switch loaded its sofia
        /// configuration), then starts the gateway pbx: it writes its configuration on the next report that the session is up
        /// (the switch's heartbeat) and goes in service when the switch wrote it.
        /// </summary>
        public static void Start(FsGatewayPbx a_pbx, IDictionary<string, string> a_opt)
        {
            string Get(string n, string d = null) => a_opt.TryGetValue(n, out var v) ? v : d;
            var session = SessionControl.Instance;
            session.AddGateway("the_xcc", new GatewayData((s, e) =>
            {
                if (e is GatewayConfigEventArgs c && c.Success && c.Type == enumConfigurationType.sofia_configs)
                    session.IsStartedComplete = true;
            }));
            session.Start("", XccLog.Null, Get("host", "127.0.0.1"), int.Parse(Get("port", "8021")), Get("password", "ClueCon"), "", Get("module", "managedcore"));
            for (int i = 0; i < 100 && !session.IsStartedComplete; i++)
                System.Threading.Thread.Sleep(100);
            a_pbx.Start();
        }

        /// <summary>Adds an FMC line for an address (optional FMC number: the mobile phone) and opens it.</summary>
        public static Line OpenLine(FsGatewayPbx a_pbx, string a_address, string a_fmcNumber, CnoServiceClass a_cno, string a_softphonePassword = null)
        {
            var line = a_pbx.AddLine(a_address);
            line.Properties[Prop.LineAddress].Value = a_address;
            // The SIP password of the line's softphone client (else the line makes one).
            if (a_softphonePassword != null)
                line.Properties["XccSoftphonePw"].Value = a_softphonePassword;
            line.CnoService = a_cno;
            line.Open(false);
            Console.WriteLine($"line {a_pbx.Lines.Count - 1}: {a_address} {line.SimpleState}");
            // The mobile phone the line's calls go to (one-number / FMC control feature).
            if (!string.IsNullOrEmpty(a_fmcNumber))
                Console.WriteLine(Execute(a_pbx, null, $"fmc {a_pbx.Lines.Count - 1} on {a_fmcNumber}"));
            return line;
        }

        /// <summary>The conference pbx's dial-in number the server gives the booked rooms (a softphone conference call shows it).</summary>
        private const string ConferenceDialIn = "+4930111";

        /// <summary>The conference pbx's line the server books conferences on (the host runs no conference pbx: not started).</summary>
        private static FsSipPbxLine s_conferenceLine;

        private static ICall Call(FsGatewayPbx a_pbx, string a_handle)
            => a_pbx.Lines.Snapshot.SelectMany(l => l.SnapshotCalls).FirstOrDefault(c => c.Handle.ToString() == a_handle)
               ?? throw new ArgumentException("no call " + a_handle);

        /// <summary>Runs one typed command; returns what to print.</summary>
        public static string Execute(FsGatewayPbx a_pbx, IDictionary<string, string> a_opt, string a_command)
        {
            var a = a_command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0)
                return string.Empty;
            string Arg(int i) => i < a.Length ? a[i] : throw new ArgumentException("missing argument " + i + ": " + Help);
            Line L() => a_pbx.Lines[int.Parse(Arg(1))];
            ICall C() => Call(a_pbx, Arg(1));
            var id = Guid.NewGuid();
            var async = "cmd-" + id.ToString("N").Substring(0, 6);
            switch (a[0])
            {
                case "state": return string.Join(Environment.NewLine, a_pbx.StateDescription)
                    + (a_pbx.B2BuaEnabled ? $"{Environment.NewLine}    B2BUA: started={a_pbx.B2BuaStarted} online={a_pbx.B2BuaOnline} status={a_pbx.B2BuaStatusMessage}" : "");
                case "lines": return string.Join(Environment.NewLine, a_pbx.Lines.Snapshot.Select((l, i) => $"{i}: {l.LineName} {l.SimpleState} {l.StateObject.State} phone={l.StateObject.PhoneState}"));
                case "calls": return string.Join(Environment.NewLine, a_pbx.Lines.Snapshot.SelectMany(l => l.SnapshotCalls.Select(c => $"{c.Handle}: {l.LineName} {c.State} {c.Flags} partner={c.GetNumber(enumCallNumbers.Partner)}")));
                case "open": L().Open(false); return "open: " + L().SimpleState;
                case "close": L().Close(); return "closed";
                case "stop": a_pbx.Stop(); return "pbx: " + a_pbx.State;
                case "start": a_pbx.Start(); return "pbx: " + a_pbx.State;
                case "log":
                    a_pbx.Properties["LogFile"].Value = Arg(1);
                    a_pbx.Properties["LogLevel"].Value = int.Parse(a.Length > 2 ? a[2] : "4");
                    a_pbx.Properties["LogMode2"].Value = (int)enumLogModes2.Normal;
                    return "log: " + Arg(1);
                case "call": L().MakeCall(string.Join(" ", a.Skip(2)), id, async); break;
                case "assisted": L().MakeAssistedCall(Arg(2), Arg(3), id, TimeSpan.FromSeconds(30), async); break;
                case "fmc":
                case "fwd":
                {
                    var data = new TelOptions();
                    if (Arg(2) == "on")
                        data.SetString(a[0] == "fmc" ? "FmcNumber" : "Number0", Arg(3));
                    if (a[0] == "fmc" && Arg(2) == "on")
                        data.SetInt("FollowMeState", (int)enumNumberFollowMe.ManualOn);
                    if (a[0] == "fwd" && Arg(2) == "on")
                    {
                        // One external always-forwarding, switched on (the items' format the line reads).
                        data.SetInt("Count", 1);
                        data.SetInt("Flags0", (int)(enumFeatureForwardFlags.ForwardAlways | enumFeatureForwardFlags.ForwardExternal));
                        data.SetString("State0", enumFeatureStates.On.ToString());
                    }
                    L().SetFeature(a[0] == "fmc" ? enumFeatures.FMC_CONTROLL : enumFeatures.FORWARDING,
                        Arg(2) == "on" ? enumFeatureStates.Enabled : enumFeatureStates.Disabled, data.Options, async);
                    break;
                }
                case "feature":
                {
                    var feature = (enumFeatures)Enum.Parse(typeof(enumFeatures), Arg(2), true);
                    if (a.Length == 3)
                    {
                        L().GetFeature(feature, out var state, out var value);
                        return $"feature {Arg(2)}: {state} {value}";
                    }
                    L().SetFeature(feature, (enumFeatureStates)Enum.Parse(typeof(enumFeatureStates), Arg(3), true), string.Join(" ", a.Skip(4)), async);
                    break;
                }
                case "drop": C().Drop(async); break;
                case "answer":
                    // Answered on a softphone client (named in the thread's context), else as the line's own device.
                    TelThreadContext.SofthoneGuid = a.Length > 2 ? Client(a[2]) : (Guid?)null;
                    try { C().Answer(async); }
                    finally { TelThreadContext.SofthoneGuid = null; }
                    break;
                case "hold": C().Hold(async); break;
                case "retrieve": C().UnHold(async); break;
                case "swap": C().SwapHold(Call(a_pbx, Arg(2)), async); break;
                case "consult": C().Consultation(Arg(2), id, async); break;
                case "transfer": C().ConsultationTransfer(Call(a_pbx, Arg(2)), async); break;
                case "blind": C().BlindTransfer(Arg(2), async); break;
                case "redirect": C().Redirect(Arg(2), async); break;
                case "conference":
                {
                    var call = C();
                    var other = Call(a_pbx, Arg(2));
                    call.Conference(other, id, async);
                    // The server's part: it books the ad-hoc conference of the line's calls, named by the conference call's guid, on
                    // the conference pbx's line; the module reports the booked room to the waiting call, which then moves its legs in.
                    s_conferenceLine = s_conferenceLine ?? (FsSipPbxLine)new FsSipPbx().AddLine("Conference");
                    FsSipPbxVerb.BookRoom(s_conferenceLine, "ad-hoc", new[] { a_pbx.Lines.Snapshot.First(l => l.SnapshotCalls.Contains(call)).LineName, call.GetNumber(enumCallNumbers.Partner),
                        other.GetNumber(enumCallNumbers.Partner) }, id, ConferenceDialIn);
                    break;
                }
                case "dtmf": C().DialDigits(Arg(2), async); break;
                case "handover": ((FsFmcCall)C()).SeamlessHandover(Arg(2), id, async); break;
                case "softphone":
                {
                    // The softphone selected (or not) as the line's FMC device: the line starts (or stops) its SIP client.
                    var data = new TelOptions();
                    data.SetBool("Softphone", Arg(2) == "on");
                    data.SetInt("FmcDeviceFlags", Arg(2) == "on" ? int.Parse(a.Length > 3 ? a[3] : "1028") : 0);
                    L().SetFeature(enumFeatures.FMC_CONTROLL, Arg(2) == "on" ? enumFeatureStates.Enabled : enumFeatureStates.Disabled, data.Options, async);
                    break;
                }
                case "spcall":
                    // The call made from a softphone client (the server names it in the thread's context).
                    TelThreadContext.SofthoneGuid = Client(Arg(2));
                    try { L().MakeCall(string.Join(" ", a.Skip(3)), id, async); }
                    finally { TelThreadContext.SofthoneGuid = null; }
                    break;
                case "sppickup":
                    // The offered call picked up (answered) by a softphone client (the server names it in the thread's context).
                    TelThreadContext.SofthoneGuid = Client(Arg(2));
                    try { C().Pickup(async); }
                    finally { TelThreadContext.SofthoneGuid = null; }
                    break;
                case "mute": L().SetFeature(enumFeatures.LSM, Arg(2) == "on" ? enumFeatureStates.On : enumFeatureStates.Off, null, async); break;
                case "speaker": L().SetFeature(enumFeatures.AS, Arg(2) == "on" ? enumFeatureStates.On : enumFeatureStates.Off, null, async); break;
                case "spopen": ((FsFmcLine)L()).OpenSoftphone(Client(Arg(2)), Environment.MachineName, Guid.Empty, SoftphoneConfig, null, async); break;
                case "spclose": ((FsFmcLine)L()).CloseSoftphone(Client(Arg(2)), null); return "closed " + Client(Arg(2));
                case "spalive":
                    ((FsFmcLine)L()).SoftphoneKeepAlive(Client(Arg(2)), null);
                    return $"alive {Client(Arg(2))}: {((FsFmcLine)L()).IsSoftphoneAlive(Client(Arg(2)))}";
                default: return "unknown command; " + Help;
            }
            return $"sent {a[0]} (async={async})";
        }
    }
}
