using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using FreeSwitchStandIn;

namespace Tests.FreeSwitch
{
    /// <summary>
    /// The SIP gateway pbx as the server runs it, against the in-process FreeSWITCH stand-in: created, set, started, the
    /// session connected (as the conference pbx does); its events collected. The session is one per process, hence the collection.
    /// </summary>
    public sealed class GatewayRig : IDisposable
    {
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        public readonly EventSocketServer Server;
        public readonly FsGatewayPbx Pbx = new FsGatewayPbx();

        public readonly BlockingCollection<TelEventArgs> Events = new BlockingCollection<TelEventArgs>();
        public readonly ConcurrentQueue<string> All = new ConcurrentQueue<string>();
        public readonly CnoServiceClass Cno = new CnoServiceClass { CountryCode = "49", AreaCode = "30", HomeNumber = "1234", InternalCnoLength = 3 };

        /// <param name="a_b2buaRemotePort">above 0: the B2BUA on, its SIP server on a free port towards the switch's B2BUA profile on this port</param>
        public GatewayRig(string a_profile = "gw1", int a_b2buaRemotePort = 0)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Server = new EventSocketServer(port, "ClueCon");
            Server.Start();
            Pbx.OnTelEvent += (s, e) => { Events.Add(e); All.Enqueue(e.ToString()); };

            Pbx.Properties["XccProfileName"].Value = a_profile;
            Pbx.Properties["XccGwPbxIP"].Value = "127.0.0.1";
            Pbx.Properties["XccGwPbxPort"].Value = 5080;
            Pbx.Properties["XccGwLocalIP"].Value = "127.0.0.1";
            Pbx.Properties["XccGwCnoGuid"].Value = Guid.NewGuid().ToString();
            Pbx.CnoServiceCallback = g => System.Threading.Tasks.Task.FromResult(Cno);
            if (a_b2buaRemotePort > 0)
            {
                if (Tests.SipB2Bua.SipB2BuaLogging.Once) { }
                Pbx.Properties["XccB2BuaEnabled"].Value = true;
                Pbx.Properties["XccGwB2BuaLocalIP"].Value = "127.0.0.1";
                Pbx.Properties["GwB2BuaSetting_sip-ip"].Value = "127.0.0.1";
                Pbx.Properties["XccGwB2BuaLocalPort"].Value = Tests.SipB2Bua.SippPeer.FreePort();
                Pbx.Properties["XccGwB2BuaRemotePort"].Value = a_b2buaRemotePort;
            }
        }

        /// <summary>Starts the pbx and connects the session; returns the in-service event (null if none came).</summary>
        public TelEventArgs Start()
        {
            // The conference pbx's part: it connects the session and completes its start when the switch loaded its sofia configuration.
            SessionControl.Instance.AddGateway("the_xcc", new GatewayData((s, e) =>
            {
                if (e is GatewayConfigEventArgs c && c.Success && c.Type == enumConfigurationType.sofia_configs)
                    SessionControl.Instance.IsStartedComplete = true;
            }));
            SessionControl.Instance.Start("", null, "127.0.0.1", Server.Port, "ClueCon", "", "managedcore");
            var until = DateTime.UtcNow + Wait;
            while (!SessionControl.Instance.IsStartedComplete && DateTime.UtcNow < until)
                Thread.Sleep(50);
            Pbx.Start();
            Events.TryTake(out _);
            // The gateway configures itself on the next report that the session is up (a heartbeat).
            Server.Switch.Heartbeat();
            // Start reports UP at once; in service again (same state) once the switch wrote its configuration.
            return Next(e => e.Kind == TelEventKind.PbxState && e.PbxState == CALBEREL.Atlas.Telephony.PBX.Pbx.PbxState.InService);
        }

        /// <summary>Adds an FMC line for the address, opens it and sets its mobile number (the FMC feature).</summary>
        public Line OpenLine(string a_address, string a_mobile)
        {
            var line = Pbx.AddLine(a_address);
            line.Properties[Prop.LineAddress].Value = a_address;
            line.CnoService = Cno;
            line.Open(false);
            var data = new TelOptions();
            data.SetString("FmcNumber", a_mobile);
            data.SetInt("FollowMeState", (int)enumNumberFollowMe.ManualOn);
            line.SetFeature(enumFeatures.FMC_CONTROLL, enumFeatureStates.Enabled, data.Options, "fmc");
            Next(e => e.Kind == TelEventKind.LineFeature && e.Feature == enumFeatures.FMC && e.FeatureState == enumFeatureStates.On);
            return line;
        }

        public Channel[] Channels()
        {
            for (int i = 0; ; i++)
                try { return Server.Switch.Channels.Values.ToArray(); }
                catch (Exception e) when (i < 10 && (e is InvalidOperationException || e is ArgumentException)) { Thread.Sleep(10); }
        }

        public TelEventArgs Next(Func<TelEventArgs, bool> a_match, TimeSpan? a_wait = null)
        {
            var until = DateTime.UtcNow + (a_wait ?? Wait);
            while (DateTime.UtcNow < until && Events.TryTake(out var e, until - DateTime.UtcNow))
                if (a_match(e))
                    return e;
            return null;
        }

        public string Config(string a_key)
        {
            return Server.Switch.Configs.TryGetValue(a_key, out var xml) ? xml : null;
        }

        public void Dispose()
        {
            try { Pbx.Stop(); } catch { }
            SessionControl.Instance.Stop();
            Pbx.Dispose();
            SessionControl.Instance.DeleteGateway("the_xcc");
            Server.Stop();
        }
    }
}
