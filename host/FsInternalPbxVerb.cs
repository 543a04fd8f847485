using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.Telephony.PBX;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.Internal;

namespace AtlasHost
{
    /// <summary>
    /// `AtlasHost fsinternalpbx --host H --port P --password W [--sip-port 4898] [--remote-port 4899]
    /// [--udp] [--log FILE --loglevel 0-4]`: does the server's part for the FreeSWITCH internal-session plug-in (creates
    /// FsInternalPbx, sets its properties, starts it once the conference plug-in has the FreeSWITCH session up; the plug-in writes its sofia profile, dialplan
    /// and ACL and starts its SIP server on 127.0.0.1:sip-port towards the switch's profile at remote-port), then reads one
    /// command a line (see Help) and prints the pbx, service and session events.
    /// </summary>
    public static class FsInternalPbxVerb
    {
        private const string Help = @"commands (C = connection id, a GUID or a short name given at create):
  state | create XMPP CALLER C av|screen TARGET [SDP] | update C TRANSACTION [SDP] | delete C | quit";

        public const string DefaultSdp = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 7000 RTP/AVP 0\r\n";

        public static int Run(string[] args)
        {
            var opt = BroadsoftVerb.Options(args.Skip(1).ToArray(), out _);
            var pbx = new FsInternalPbx();
            var conference = new FsSipPbx();
            pbx.OnTelEvent += (s, e) => Console.WriteLine("EVENT " + e);
            try
            {
                Configure(pbx, opt);
                Start(conference, pbx, opt);
                Console.WriteLine("pbx: " + pbx.State);
                for (int i = 0; i < 50 && pbx.SessionManager == null; i++)
                    Thread.Sleep(100);
                Subscribe(pbx.SessionManager);
                Console.WriteLine(Help);
                string command;
                while ((command = Console.ReadLine()) != null && command.Trim() != "quit")
                {
                    try { Console.WriteLine(Execute(pbx, command)); }
                    catch (Exception ex) { Console.WriteLine("ERROR " + (ex.InnerException ?? ex).Message); }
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
                pbx.Dispose();
                conference.Stop();
                conference.Dispose();
            }
            return 0;
        }

        /// <summary>Sets the pbx properties from the settings, as the server's pbx manager does.</summary>
        public static void Configure(FsInternalPbx a_pbx, IDictionary<string, string> a_opt)
        {
            string Get(string n, string d = null) => a_opt.TryGetValue(n, out var v) ? v : d;
            a_pbx.Properties["XccB2BuaEnabled"].Value = true;
            a_pbx.Properties["XccGwLocalIP"].Value = "127.0.0.1";
            a_pbx.Properties["XccGwB2BuaLocalIP"].Value = "127.0.0.1";
            a_pbx.Properties["XccGwB2BuaLocalPort"].Value = int.Parse(Get("sip-port", "4898"));
            a_pbx.Properties["XccGwB2BuaRemotePort"].Value = int.Parse(Get("remote-port", "4899"));
            if (Get("udp") == "true")
                a_pbx.Properties["XccB2BuaSipProtocol"].Value = (int)CALBEREL.Atlas.SipB2Bua.EnumSipProtocol.UDPv4;
            if (Get("log") != null)
            {
                a_pbx.Properties["LogFile"].Value = Get("log");
                a_pbx.Properties["LogLevel"].Value = int.Parse(Get("loglevel", "4"));
                a_pbx.Properties["LogMode2"].Value = (int)CALBEREL.Atlas.Telephony.enumLogModes2.LOG_MODE2_NORMAL;
            }
        }

        /// <summary>
        /// As in the server: the conference pbx (no lines) connects the FreeSWITCH session and completes its start when the
        /// switch has loaded its sofia configuration; then the internal pbx starts on it.
        /// </summary>
        public static void Start(FsSipPbx a_conference, FsInternalPbx a_pbx, IDictionary<string, string> a_opt)
        {
            FsSipPbxVerb.Configure(a_conference, a_opt.Where(x => x.Key != "log").ToDictionary(x => x.Key, x => x.Value));
            a_conference.Start();
            for (int i = 0; i < 100 && !SessionControl.Instance.IsStartedComplete; i++)
                Thread.Sleep(100);
            a_pbx.Start();
        }

        public static void Subscribe(FsInternalSessionManager a_manager)
        {
            if (a_manager == null)
                return;
            a_manager.OnServiceStateChanged += (s, e) => Console.WriteLine("SERVICE " + e.State + (e is OutOfServiceEventArgs o ? " " + o.Message : ""));
            a_manager.OnSessionStateChanged += (s, e) => Console.WriteLine($"SESSION {e.EventType} {e.ConnectionID} {e.XMPP} {e.Type}"
                + (e is UpdateEventArgs u ? " transaction " + u.TransactionID : "")
                + (e is DisconnectedEventArgs d ? " " + d.Cause : "") + (e is FailedEventArgs f ? " " + f.Message : "")
                + (e is ConnectingEventArgs c && !string.IsNullOrEmpty(c.SDP) ? " sdp " + c.SDP.Length + " bytes" : ""));
        }

        private static readonly Dictionary<string, Guid> s_names = new Dictionary<string, Guid>();

        private static Guid Id(string a_name)
        {
            if (Guid.TryParse(a_name, out var id))
                return id;
            lock (s_names)
                return s_names.TryGetValue(a_name, out id) ? id : s_names[a_name] = Guid.NewGuid();
        }

        /// <summary>Runs one typed command; returns what to print.</summary>
        public static string Execute(FsInternalPbx a_pbx, string a_command)
        {
            var a = a_command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0)
                return string.Empty;
            string Arg(int i) => i < a.Length ? a[i] : throw new ArgumentException("missing argument " + i + ": " + Help);
            string Sdp(int i) => i < a.Length ? string.Join(" ", a.Skip(i)).Replace("\\n", "\r\n") : DefaultSdp;
            var manager = a_pbx.SessionManager ?? throw new InvalidOperationException("no session manager (pbx not started)");
            switch (a[0])
            {
                case "state": return $"pbx: {a_pbx.State}; sessions: {manager.State}";
                case "create":
                    manager.CreateAsync(Arg(1), Arg(2), Id(Arg(3)), Guid.Empty, null, Arg(4) == "screen" ? SessionType.Screenharing : SessionType.AudioVideo,
                        Arg(5), Sdp(6)).Wait(15000);
                    return "create sent " + Id(Arg(3));
                case "update": manager.MediaUpdateAsync(Id(Arg(1)), Sdp(3), long.Parse(Arg(2))).Wait(15000); return "update sent";
                case "delete": manager.DeleteAsync(Id(Arg(1))).Wait(15000); return "delete sent";
                default: return "unknown command" + Environment.NewLine + Help;
            }
        }
    }
}
