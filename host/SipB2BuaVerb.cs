/*
 * Runs an interactive console host around one SipServer from the SipB2Bua singleton. Run reads the
 * settings, creates and starts the server, then passes each typed line to Execute until quit, and
 * finally deletes the server by name. The static fields hold the server, the clients made by the
 * client command keyed by user name, and each user's last call id. Execute, the event handlers and
 * CallId all share these fields, so commands like answer can omit the call id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using CALBEREL.Atlas.SipB2Bua;
using CALBEREL.Atlas.SipB2Bua.Client;
using CALBEREL.Atlas.SipB2Bua.Events;
using CALBEREL.Atlas.SipB2Bua.Server;

namespace AtlasHost
{
    /// <summary>
    /// `AtlasHost sipb2bua --local 127.0.0.1:5070 --remote 127.0.0.1:5080 [--protocol udp|tcp]
    /// [--keepalive ms] [--domain d] [--name n] [--log file] [--loglevel 0..6]`: makes a SipServer,
    /// starts it, prints its events and takes one command a line (`help` lists them).
    /// </summary>
    public static class SipB2BuaVerb
    {
        private const string Help =
            "commands: client <user> <password> [name] | delete <user> | clients | start <user> | stop <user>\n" +
            "  call <user> <destination> | init <user> [id] | preanswer <user> [id] | answer <user> [id]\n" +
            "  drop <user> [id] [busy|timeout|terminated] | redirect <user> <destination> [id] | transfer <user> <destination> [id]\n" +
            "  update <user> [id] | candidate <user> <id|.> <candidate ...> | startserver | stopserver | quit   ([id] or . is the user's last call)";

        /// <summary>
        /// Set by TryGenerateSipServer in Run; every later command uses it.
        /// </summary>
        private static SipServer s_server;
        private static readonly ConcurrentDictionary<string, SipClient> s_clients = new ConcurrentDictionary<string, SipClient>();
        /// <summary>
        /// Updated both by the call command and by every call event of the user's client, so it
        /// holds the most recent of either.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Guid> s_lastCall = new ConcurrentDictionary<string, Guid>();

        public static int Run(string[] args)
        {
            // Keys include the leading dashes; only these keys are accepted, and null means unset.
            var settings = new Dictionary<string, string>
            {
                ["--local"] = "127.0.0.1:5070", ["--remote"] = "127.0.0.1:5080", ["--protocol"] = "udp", ["--keepalive"] = "20000",
                ["--domain"] = null, ["--name"] = "host", ["--log"] = null, ["--loglevel"] = "6", ["--concurrency"] = "20",
            };
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                if (!settings.ContainsKey(args[i])) { Console.Error.WriteLine($"unknown setting {args[i]}"); return 2; }
                settings[args[i]] = args[i + 1];
            }

            var b2bua = SipB2Bua.Instance;
            // Logging is set before the server is made, so server creation can be logged; a null
            // file is passed through as given.
            b2bua.ReInitializeLogging(settings["--log"], int.Parse(settings["--loglevel"]));
            // Parsing ignores case, so UDP and udp both work; an unknown name throws.
            var protocol = (EnumSipProtocol)Enum.Parse(typeof(EnumSipProtocol), settings["--protocol"], true);
            if (!b2bua.TryGenerateSipServer(settings["--name"], ParseEndPoint(settings["--local"]), ParseEndPoint(settings["--remote"]),
                                            settings["--domain"], int.Parse(settings["--concurrency"]), int.Parse(settings["--keepalive"]),
                                            protocol, out s_server, out var msg))
            {
                Console.WriteLine($"server not generated: {msg}");
                return 1;
            }
            // Server events print with the label server; connection-state events are subscribed in
            // StartServer instead.
            s_server.OnCommon += a => Print("server", a);
            StartServer();
            Console.WriteLine(Help);

            string line;
            // Words split on spaces and tabs; blank lines are skipped, and quit or end of input
            // ends the loop.
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) { continue; }
                if (words[0] == "quit") { break; }
                try { Execute(words); }
                catch (Exception x) { Console.WriteLine($"error: {x.Message}"); }
            }

            // Waits at most 70 seconds for the deletion, then returns 0 whatever the outcome.
            b2bua.DeleteSipServer(a => Print("b2bua", a), settings["--name"]).Wait(TimeSpan.FromSeconds(70));
            return 0;
        }

        private static IPEndPoint ParseEndPoint(string a_text)
        {
            int colon = a_text.LastIndexOf(':');
            return new IPEndPoint(IPAddress.Parse(a_text.Substring(0, colon)), int.Parse(a_text.Substring(colon + 1)));
        }

        private static void StartServer()
        {
            // Stop clears the connection-state subscribers, so each start subscribes again.
            s_server.OnConnectionState += a => Console.WriteLine($"[server] connection up={a.IsUp} started={a.IsStarted} {a.Message}");
            Console.WriteLine(s_server.TryStart(out var msg) ? $"[server] started {s_server.SipUriStr} {msg}" : $"[server] not started: {msg}");
        }

        private static void Print(string a_who, B2BuaEventArgs a_args)
        {
            // One line per event; the extra fields below depend on the runtime type of the event
            // arguments.
            var text = $"[{a_who}] {a_args.Type} {a_args.Message}";
            if (a_args is B2BuaCallEventArgs call)
            {
                text += $" id={call.ID} direction={call.Direction}";
                if (call is B2BuaInitialCallEventArgs initial) { text += $" from={initial.From} to={initial.To}"; }
                if (call is CallRingingEventArgs ringing && ringing.RemotePartyId.Length > 0) { text += $" remoteParty={ringing.RemotePartyId}"; }
                if (call.Uuids != null) { text += $" uuids={string.Join("|", call.Uuids)}"; }
                // Only the SDP's length in characters is printed, not its body.
                if (!string.IsNullOrEmpty(call.SDP)) { text += $" sdp={call.SDP.Length}B"; }
            }
            if (a_args is GenerateSipClientEventArgs g) { text += $" generated={g.Generated} uri={g.Client?.SipUriStr}"; }
            if (a_args is DeleteSipClientEventArgs d) { text += $" deleted={d.Deleted}"; }
            if (a_args is StartEventArgs s) { text += $" started={s.Started}"; }
            if (a_args is StopEventArgs t) { text += $" stopped={t.Stopped}"; }
            Console.WriteLine(text);
        }

        /// <summary>
        /// Builds a fresh minimal audio offer on each read, using the server's local IP, port 40000
        /// and payload type 0.
        /// </summary>
        private static string Sdp => $"v=0\r\no=- 1 1 IN IP4 {s_server.LocalIP}\r\ns=-\r\nc=IN IP4 {s_server.LocalIP}\r\nt=0 0\r\nm=audio 40000 RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\n";

        private static SipClient Client(string a_user) =>
            s_clients.TryGetValue(a_user, out var c) ? c : throw new ArgumentException($"no client {a_user}");

        /// <summary>
        /// Uses the word at a_index as a guid unless it is missing or a dot; otherwise it takes the
        /// user's last call, and throws if there is none. So answer alice acts on alice's last
        /// call, and a malformed guid makes Guid.Parse throw.
        /// </summary>
        private static Guid CallId(string a_user, string[] a_words, int a_index) =>
            a_words.Length > a_index && a_words[a_index] != "." ? Guid.Parse(a_words[a_index]) : s_lastCall.TryGetValue(a_user, out var id) ? id : throw new ArgumentException($"no call of {a_user}");

        private static void Execute(string[] w)
        {
            // The user is the second word; with none, events are labelled server.
            string user = w.Length > 1 ? w[1] : null;
            Action<B2BuaEventArgs> print = a => Print(user ?? "server", a);
            switch (w[0])
            {
                case "help": Console.WriteLine(Help); break;
                case "clients": foreach (var c in s_server.Clients) { Console.WriteLine($"{c.SipUriStr} started={c.Started} connected={c.Connected}"); } break;
                case "client":
                    // The callback keeps a client only if the event carries one and the user is
                    // not yet registered; only then are its handlers attached. Wait blocks until
                    // generation finishes. The password is w[2], and the name defaults to the
                    // user.
                    s_server.GenerateSipClient(a =>
                    {
                        print(a);
                        var client = (a as GenerateSipClientEventArgs)?.Client;
                        if (client == null || !s_clients.TryAdd(user, client)) { return; }
                        client.OnConnectionState += e => Console.WriteLine($"[{user}] connection up={e.IsUp} started={e.IsStarted} {e.Message}");
                        client.OnCommon += a2 => print(a2);
                        client.OnCall += e => { s_lastCall[user] = e.ID; print(e); };
                    }, user, w[2], null, w.Length > 3 ? w[3] : user).Wait();
                    break;
                case "delete":
                    // Client(user) throws first for an unknown user; the callback removes the user
                    // from the dictionary whenever it fires.
                    s_server.DeleteSipClient(a => { print(a); s_clients.TryRemove(user, out _); }, Client(user).SipUriStr);
                    break;
                case "start": Client(user).Start(print); break;
                case "stop": Client(user).Stop(print); break;
                case "call":
                    // The id is made here and stored as the last call before dialling, so a
                    // follow-up command can use a dot at once.
                    var callId = Guid.NewGuid();
                    s_lastCall[user] = callId;
                    Console.WriteLine($"[{user}] call id={callId}");
                    Client(user).MakeCall(print, w[2], Sdp, callId, null, user);
                    break;
                case "init": Client(user).InitInboundCall(print, CallId(user, w, 2)); break;
                case "preanswer": Client(user).PreAnswerCall(print, CallId(user, w, 2), Sdp, new List<string> { "X-Host: preanswer" }); break;
                case "answer": Client(user).AnswerCall(print, CallId(user, w, 2), Sdp); break;
                case "drop":
                    var cause = w.Length > 3 ? w[3] : null;
                    // busy, timeout and terminated map to a reject cause; any other word, or none,
                    // passes null.
                    Client(user).DropCall(print, CallId(user, w, 2), cause == "busy" ? EnumRejectCause.Busy : cause == "timeout" ? EnumRejectCause.REQUEST_TIMEOUT
                                                                     : cause == "terminated" ? EnumRejectCause.REQUEST_TERMINATED : (EnumRejectCause?)null);
                    break;
                // For redirect and transfer the destination is the third word, so the optional
                // call id moves to the fourth.
                case "redirect": Client(user).RedirectCall(print, CallId(user, w, 3), w[2]); break;
                case "transfer": Client(user).TransferCall(print, CallId(user, w, 3), w[2]); break;
                // Sends the same offer with the media port changed from 40000 to 40002.
                case "update": Client(user).UpdateMedia(print, CallId(user, w, 2), Sdp.Replace("40000", "40002")); break;
                // Every word after the id is joined back with single spaces into the candidate;
                // with no such words it is an empty string.
                case "candidate": Client(user).AddCandidate(print, CallId(user, w, 2), string.Join(" ", w, 3, w.Length - 3)); break;
                case "startserver": StartServer(); break;
                // Stop clears the connection-state handlers, so startserver attaches them again.
                case "stopserver": s_server.Stop(a => Print("server", a)).Wait(); break;
                default: Console.WriteLine($"unknown command {w[0]}; {Help}"); break;
            }
        }
    }
}
