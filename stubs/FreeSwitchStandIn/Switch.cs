// Stand-in for FreeSWITCH and the call controller's module, not the real switch: it keeps channels (call legs), bridges,
// holds, conferences, sofia profiles/gateways, configuration sections, registered lines and global variables, changes
// them on each command and emits the events FreeSWITCH (and the module, as CUSTOM xcc::* events) would emit.
// Remote parties are simulated: a dialled leg rings and answers after AnswerDelayMs unless its number is in
// NoAnswerNumbers (rings on) or BusyNumbers (USER_BUSY).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace FreeSwitchStandIn
{
    public class Channel
    {
        public string Uuid, Name, Direction, Profile, CallerIdNumber, CallerIdName, CalleeIdNumber, CalleeIdName, Destination;
        public string State = "RINGING";           // RINGING, ACTIVE, HANGUP
        public bool Held, Bypass;
        public string Partner, Conference;
        public Channel Dialling;                   // the leg its bridge rings (until answered, failed or transferred)
        public readonly Dictionary<string, string> Vars = new Dictionary<string, string>();
        public readonly List<string> DtmfSent = new List<string>();
        public readonly TaskCompletionSource<bool> Answered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public class Member
    {
        public int Id;
        public string Uuid;
        public bool Muted, Deaf, Moderator;
        public int VolumeIn, VolumeOut, Energy = 100;
    }

    public class Room
    {
        public string Name;
        public bool Locked;
        public string Recording;                  // null, "recording", "paused"
        public readonly List<Member> Members = new List<Member>();
        public int NextId = 1;
    }

    public partial class Switch
    {
        private readonly object m_lock = new object();
        private readonly Action<Dictionary<string, string>, string> m_emit;
        private readonly string m_module;
        private long m_sequence;
        private readonly string m_coreUuid = Guid.NewGuid().ToString();

        public Switch(string a_module, Action<Dictionary<string, string>, string> a_emit)
        {
            m_module = a_module;
            m_emit = a_emit;
            GlobalVars["base_dir"] = "C:\\Program Files\\FreeSWITCH";
            GlobalVars["recordings_dir"] = "C:\\Program Files\\FreeSWITCH\\recordings";
        }

        public int AnswerDelayMs = 100;
        public int RouteDelayMs = 150;
        public int RegisterDelayMs = 1000;
        public readonly HashSet<string> NoAnswerNumbers = new HashSet<string>();
        public readonly HashSet<string> BusyNumbers = new HashSet<string>();

        public readonly ConcurrentDictionary<string, string> GlobalVars = new ConcurrentDictionary<string, string>();
        public readonly Dictionary<string, Channel> Channels = new Dictionary<string, Channel>();
        public readonly Dictionary<string, Room> Rooms = new Dictionary<string, Room>();
        /// <summary>Configuration sections pushed through the module ("section" or "profile:name") with their XML.</summary>
        public readonly Dictionary<string, string> Configs = new Dictionary<string, string>();
        public readonly HashSet<string> RunningProfiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Lines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> DbMessages = new List<string>();
        /// <summary>Settings pushed to the Linux satellite ("guid verb" to its argument).</summary>
        public readonly Dictionary<string, string> SatelliteSettings = new Dictionary<string, string>();
        public readonly List<string> Commands = new List<string>();

        public Channel FindChannel(string a_uuid) { lock (m_lock) return a_uuid != null && Channels.TryGetValue(a_uuid, out var c) ? c : null; }

        // ----- events ------------------------------------------------------------------------------

        private Dictionary<string, string> NewEvent(string a_name, string a_subclass = null)
        {
            var ev = new Dictionary<string, string>
            {
                ["Event-Name"] = a_name,
                ["Core-UUID"] = m_coreUuid,
                ["Event-Date-Timestamp"] = ((DateTime.UtcNow.Ticks - 621355968000000000L) / 10).ToString(CultureInfo.InvariantCulture),
                ["Event-Sequence"] = Interlocked.Increment(ref m_sequence).ToString(CultureInfo.InvariantCulture),
            };
            if (a_subclass != null)
                ev["Event-Subclass"] = a_subclass;
            return ev;
        }

        private void Emit(Dictionary<string, string> a_event, string a_body = null) => m_emit(a_event, a_body);

        private void ChannelEvent(string a_name, Channel a_ch, params (string, string)[] a_extra)
        {
            var ev = NewEvent(a_name);
            AddChannelHeaders(ev, a_ch, "Caller-");
            Channel other = FindChannel(a_ch.Partner);
            if (other != null)
                AddChannelHeaders(ev, other, "Other-Leg-");
            foreach (var (k, v) in a_extra)
                ev[k] = v;
            Emit(ev);
        }

        private void AddChannelHeaders(Dictionary<string, string> a_ev, Channel a_ch, string a_prefix)
        {
            if (a_prefix == "Caller-")
            {
                a_ev["Unique-ID"] = a_ch.Uuid;
                a_ev["Channel-Name"] = a_ch.Name;
                a_ev["Call-Direction"] = a_ch.Direction;
                a_ev["Channel-Call-State"] = a_ch.Held ? "HELD" : a_ch.State;
                a_ev["Answer-State"] = a_ch.State == "ACTIVE" ? "answered" : a_ch.State == "HANGUP" ? "hangup" : "ringing";
                a_ev["Caller-Destination-Number"] = a_ch.Destination ?? "";
                lock (m_lock)
                    foreach (var v in a_ch.Vars)
                        a_ev["variable_" + v.Key] = v.Value;
            }
            else
            {
                a_ev["Other-Leg-Unique-ID"] = a_ch.Uuid;
                a_ev["Other-Leg-Direction"] = a_ch.Direction;
                a_ev["Other-Leg-Channel-Name"] = a_ch.Name;
            }
            a_ev[a_prefix + "Caller-ID-Number"] = a_ch.CallerIdNumber ?? "";
            a_ev[a_prefix + "Caller-ID-Name"] = a_ch.CallerIdName ?? "";
            a_ev[a_prefix + "Callee-ID-Number"] = a_ch.CalleeIdNumber ?? "";
            a_ev[a_prefix + "Callee-ID-Name"] = a_ch.CalleeIdName ?? "";
        }

        private void ModuleEvent(string a_subclass, params (string, string)[] a_headers)
        {
            var ev = NewEvent("CUSTOM", a_subclass);
            foreach (var (k, v) in a_headers)
                ev[k] = v;
            Emit(ev);
        }

        /// <summary>A client subscribed: the switch reports that it has loaded its sofia configuration from the module.</summary>
        public void Subscribed()
            => ModuleEvent("xcc::config", ("Config-Event", "received"), ("Config-Type", "sofia_configs"), ("Config-Action", "add"), ("Success", "true"));

        public void Heartbeat()
        {
            var ev = NewEvent("HEARTBEAT");
            lock (m_lock) ev["Session-Count"] = Channels.Count.ToString(CultureInfo.InvariantCulture);
            ev["FreeSWITCH-Version"] = "stand-in";
            Emit(ev);
        }

        // ----- commands ----------------------------------------------------------------------------

        public void BackgroundJob(string a_jobId, string a_command)
        {
            string result = Execute(a_command);
            var ev = NewEvent("BACKGROUND_JOB");
            ev["Job-UUID"] = a_jobId;
            ev["Job-Command"] = a_command.Split(' ')[0];
            Emit(ev, result.EndsWith("\n") ? result : result + "\n");
        }

        /// <summary>Runs an api command and returns its reply ("+OK ..." / "-ERR ..." or the command's output).</summary>
        public string Execute(string a_command)
        {
            lock (m_lock) Commands.Add(a_command);
            string verb = a_command.Split(' ')[0];
            string rest = a_command.Length > verb.Length ? a_command.Substring(verb.Length + 1).Trim() : "";
            try
            {
                if (verb == m_module)
                    return Module(rest);
                switch (verb)
                {
                    case "global_getvar": return GlobalVars.TryGetValue(rest, out var gv) ? gv : "";
                    case "global_setvar":
                        int eq = rest.IndexOf('=');
                        if (eq <= 0) return "-ERR no variable";
                        GlobalVars[rest.Substring(0, eq).Trim()] = rest.Substring(eq + 1).Trim();
                        return "+OK";
                    case "show":
                        lock (m_lock)
                        {
                            if (rest.EndsWith("count")) return $"{Channels.Count} total.";
                            return string.Join("\n", Channels.Values.Select(c => $"{c.Uuid},{c.Direction},{c.State},{c.Name},{c.Partner}")) + $"\n\n{Channels.Count} total.";
                        }
                    case "status": return "UP 0 years, 0 days\nFreeSWITCH stand-in is ready";
                    case "fsctl": return rest == "send_sighup" || rest.StartsWith("loglevel") ? "+OK" : "-ERR unknown fsctl command";
                    case "stun": return string.IsNullOrEmpty(rest) ? "-ERR no stun server" : "127.0.0.1";
                    case "originate": return Originate(rest);
                    case "uuid_kill":
                        {
                            var p = rest.Split(' ');
                            var ch = FindChannel(p[0]);
                            if (ch == null) return "-ERR No such channel!";
                            Hangup(ch, p.Length > 1 ? p[1] : "NORMAL_CLEARING");
                            return "+OK";
                        }
                    case "uuid_hold": return Hold(rest);
                    case "uuid_bridge":
                        {
                            var p = rest.Split(' ');
                            var a = FindChannel(p[0]);
                            var b = p.Length > 1 ? FindChannel(p[1]) : null;
                            if (a == null || b == null) return "-ERR Invalid uuid";
                            Bridge(a, b);
                            return "+OK " + b.Uuid;
                        }
                    case "uuid_transfer": return Transfer(rest);
                    case "uuid_send_dtmf":
                        {
                            var p = rest.Split(' ');
                            var ch = FindChannel(p[0]);
                            if (ch == null || p.Length < 2) return "-ERR No such channel!";
                            lock (m_lock) ch.DtmfSent.Add(p[1]);
                            return "+OK Success";
                        }
                    case "uuid_setvar":
                        {
                            var p = rest.Split(new[] { ' ' }, 3);
                            var ch = FindChannel(p[0]);
                            if (ch == null || p.Length < 2) return "-ERR No such channel!";
                            lock (m_lock) ch.Vars[p[1]] = p.Length > 2 ? p[2] : "";
                            return "+OK";
                        }
                    case "uuid_media":
                        {
                            bool off = rest.StartsWith("off ");
                            var ch = FindChannel(off ? rest.Substring(4) : rest);
                            if (ch == null) return "-ERR No such channel!";
                            ch.Bypass = off;
                            return "+OK Success";
                        }
                    case "uuid_displace":
                        {
                            var p = rest.Split(' ');
                            var ch = FindChannel(p[0]);
                            if (ch == null || p.Length < 2) return "-ERR No such channel!";
                            string target;
                            lock (m_lock)
                            {
                                target = p.Length > 2 ? p[2] : ch.Vars.TryGetValue("displace_target", out var t) ? t : "";
                                if (p[1] == "start") ch.Vars["displace_target"] = target;
                                else ch.Vars.Remove("displace_target");
                            }
                            ChannelEvent(p[1] == "start" ? "MEDIA_BUG_START" : "MEDIA_BUG_STOP", ch, ("Media-Bug-Function", "displace"), ("Media-Bug-Target", target));
                            return "+OK";
                        }
                    case "conference": return Conference(rest);
                    case "sofia": return Sofia(rest);
                    default: return "-ERR " + verb + " Command not found!";
                }
            }
            catch (Exception e)
            {
                return "-ERR " + e.Message;
            }
        }

        // ----- channels ----------------------------------------------------------------------------

        /// <summary>Splits "{a=1,b='x y'}dial" into its variables and the dial string.</summary>
        private static (Dictionary<string, string>, string) ParseDial(string a_dial)
        {
            var vars = new Dictionary<string, string>();
            a_dial = a_dial.Trim();
            if (!a_dial.StartsWith("{"))
                return (vars, a_dial);
            int i = 1;
            var sb = new StringBuilder();
            bool quoted = false;
            string name = null;
            for (; i < a_dial.Length; i++)
            {
                char c = a_dial[i];
                if (c == '\\' && i + 1 < a_dial.Length) { sb.Append(a_dial[++i]); continue; }
                if (c == '\'') { quoted = !quoted; continue; }
                if (!quoted && c == '=' && name == null) { name = sb.ToString(); sb.Clear(); continue; }
                if (!quoted && (c == ',' || c == '}'))
                {
                    if (name != null) vars[name] = sb.ToString();
                    name = null; sb.Clear();
                    if (c == '}') break;
                    continue;
                }
                sb.Append(c);
            }
            return (vars, a_dial.Substring(i + 1));
        }

        /// <summary>Creates a dialled (outbound) leg, which rings and is answered by the simulated remote party.</summary>
        private Channel Dial(string a_dialWithVars, Dictionary<string, string> a_moreVars = null)
        {
            var (vars, dial) = ParseDial(a_dialWithVars);
            foreach (var v in a_moreVars ?? new Dictionary<string, string>())
                if (!vars.ContainsKey(v.Key)) vars[v.Key] = v.Value;
            var parts = dial.Split('/');
            if (parts.Length < 3 || parts[0] != "sofia")
                throw new InvalidOperationException("INVALID_URL " + dial);
            string profile, number;
            if (parts[1] == "gateway")
            {
                profile = parts[2].StartsWith("GW_") ? parts[2].Substring(3) : parts[2];
                number = parts.Length > 3 ? parts[3] : "";
                lock (m_lock)
                    if (!RunningProfiles.Contains(profile))
                        throw new InvalidOperationException("INVALID_GATEWAY");
            }
            else
            {
                profile = parts[1];
                number = parts[2].Split('@')[0];
            }
            var ch = new Channel
            {
                Uuid = vars.TryGetValue("origination_uuid", out var u) && !string.IsNullOrEmpty(u) ? u : Guid.NewGuid().ToString(),
                Name = dial,
                Direction = "outbound",
                Profile = profile,
                CallerIdNumber = vars.TryGetValue("origination_caller_id_number", out var n) ? n : "",
                CallerIdName = vars.TryGetValue("origination_caller_id_name", out var nm) ? nm : "",
                CalleeIdNumber = number,
                Destination = number,
            };
            foreach (var v in vars.Where(v => !v.Key.StartsWith("origination_")))
                ch.Vars[v.Key] = v.Value;
            ch.Vars["sip_call_id"] = Guid.NewGuid().ToString("N") + "@127.0.0.1";
            lock (m_lock)
            {
                // The module marks a leg to a line's FMC number (one-number settings: fmcNumber or the OutboundFmcNumber it dials) with it.
                if (DbFmc.Values.Select(g => g.Element("FmcUser")).Any(u => u != null && ((string)u.Attribute("fmcNumber") == number
                    || u.Elements("param").Any(x => (string)x.Attribute("name") == "OutboundFmcNumber" && (string)x.Attribute("value") == number))))
                    ch.Vars["xcc_fmc_number"] = number;
                if (Channels.ContainsKey(ch.Uuid))
                    throw new InvalidOperationException("uuid already in use");
                Channels[ch.Uuid] = ch;
            }
            ChannelEvent("CHANNEL_CREATE", ch);
            ChannelEvent("CHANNEL_OUTGOING", ch);
            if (BusyNumbers.Contains(number))
            {
                Task.Run(() => Hangup(ch, "USER_BUSY"));
                return ch;
            }
            ChannelEvent("CHANNEL_PROGRESS", ch);
            if (!NoAnswerNumbers.Contains(number))
                Task.Delay(AnswerDelayMs).ContinueWith(_ => Answer(ch));
            return ch;
        }

        public void Answer(Channel a_ch)
        {
            lock (m_lock)
            {
                if (a_ch.State != "RINGING")
                    return;
                a_ch.State = "ACTIVE";
            }
            ChannelEvent("CHANNEL_ANSWER", a_ch);
            a_ch.Answered.TrySetResult(true);
        }

        public void Hangup(Channel a_ch, string a_cause = "NORMAL_CLEARING")
        {
            Channel partner;
            Room room = null;
            lock (m_lock)
            {
                if (a_ch.State == "HANGUP")
                    return;
                a_ch.State = "HANGUP";
                partner = FindChannel(a_ch.Partner);
                if (a_ch.Conference != null)
                    Rooms.TryGetValue(a_ch.Conference, out room);
            }
            ChannelEvent("CHANNEL_HANGUP", a_ch, ("Hangup-Cause", a_cause));
            if (room != null)
                LeaveConference(a_ch, room, "del-member");
            lock (m_lock)
            {
                Channels.Remove(a_ch.Uuid);
                a_ch.Partner = null;
                if (partner != null)
                    partner.Partner = null;
            }
            ChannelEvent("CHANNEL_DESTROY", a_ch, ("Hangup-Cause", a_cause));
            a_ch.Answered.TrySetResult(false);
            if (partner != null)
            {
                ChannelEvent("CHANNEL_UNBRIDGE", partner);
                if (!(partner.Vars.TryGetValue("park_after_bridge", out var park) && park == "true"))
                    Hangup(partner, a_cause);
            }
        }

        /// <summary>Takes a leg out of its bridge (its partner stays, parked) or out of its conference.</summary>
        private void Unbridge(Channel a_ch)
        {
            Channel partner;
            Room room = null;
            lock (m_lock)
            {
                partner = FindChannel(a_ch.Partner);
                a_ch.Partner = null;
                if (partner != null)
                    partner.Partner = null;
                if (a_ch.Conference != null)
                    Rooms.TryGetValue(a_ch.Conference, out room);
            }
            if (partner != null)
            {
                ChannelEvent("CHANNEL_UNBRIDGE", a_ch, ("Other-Leg-Unique-ID", partner.Uuid));
                ChannelEvent("CHANNEL_UNBRIDGE", partner, ("Other-Leg-Unique-ID", a_ch.Uuid));
            }
            if (room != null)
                LeaveConference(a_ch, room, "del-member");
        }

        private void Bridge(Channel a_a, Channel a_b)
        {
            Unbridge(a_a);
            Unbridge(a_b);
            lock (m_lock)
            {
                a_a.Partner = a_b.Uuid;
                a_b.Partner = a_a.Uuid;
                // Each leg of the bridge learns the FMC number of its other leg (none: the variable goes).
                foreach (var (leg, other) in new[] { (a_a, a_b), (a_b, a_a) })
                    if (other.Vars.TryGetValue("xcc_fmc_number", out var fmc)) leg.Vars["xcc_fmc_number_other_leg"] = fmc;
                    else leg.Vars.Remove("xcc_fmc_number_other_leg");
            }
            ChannelEvent("CHANNEL_BRIDGE", a_a);
            ChannelEvent("CALL_UPDATE", a_a, ("Direction", "SEND"), ("Bridged-To", a_b.Uuid));
            ChannelEvent("CALL_UPDATE", a_b, ("Direction", "RECV"), ("Bridged-To", a_a.Uuid));
        }

        /// <summary>originate {vars}dial (&amp;park() | &amp;bridge(dial) | exten [XML context]); answers once the leg answers.</summary>
        private string Originate(string a_args)
        {
            int close = a_args.StartsWith("{") ? a_args.IndexOf('}') : -1;
            int space = a_args.IndexOf(' ', close + 1);
            string dial = space < 0 ? a_args : a_args.Substring(0, space);
            string target = space < 0 ? "&park()" : a_args.Substring(space + 1).Trim();
            Channel ch;
            try { ch = Dial(dial); }
            catch (InvalidOperationException e) { return "-ERR " + e.Message; }
            bool ringReady;
            lock (m_lock) ringReady = ch.Vars.TryGetValue("return_ring_ready", out var r) && r == "true";
            // return_ring_ready: the job returns once the leg rings; the leg goes on to its target when it answers.
            if (ringReady && !BusyNumbers.Contains(ch.Destination))
            {
                Task.Run(() => Proceed(ch, target));
                return "+OK " + ch.Uuid;
            }
            return Proceed(ch, target);
        }

        /// <summary>Waits for the originated leg's answer, then sends it to its target.</summary>
        private string Proceed(Channel a_ch, string a_target)
        {
            if (!a_ch.Answered.Task.Wait(TimeSpan.FromSeconds(30)) || !a_ch.Answered.Task.Result)
            {
                Hangup(a_ch, "NO_ANSWER");
                return "-ERR " + (BusyNumbers.Contains(a_ch.Destination) ? "USER_BUSY" : "NO_ANSWER");
            }
            if (a_target.StartsWith("&bridge("))
            {
                string other = a_target.Substring(8).TrimEnd(')');
                RingAndBridge(a_ch, other, null);
            }
            else if (!a_target.StartsWith("&park"))
            {
                var p = a_target.Split(' ');
                RouteToExtension(a_ch, p[0], p.Length > 2 ? p[2] : a_ch.Profile);
            }
            return "+OK " + a_ch.Uuid;
        }

        /// <summary>The dialplan of a profile: dials the extension through the profile's gateway and bridges it with the leg.</summary>
        private void RouteToExtension(Channel a_ch, string a_exten, string a_context)
        {
            var vars = new Dictionary<string, string>();
            if (a_ch.Vars.TryGetValue("xcc_other_leg_uuid", out var uuid)) vars["origination_uuid"] = uuid;
            vars["origination_caller_id_number"] = a_ch.Vars.TryGetValue("xcc_other_leg_caller_id_number", out var n) && n != "" ? n : a_ch.CallerIdNumber;
            vars["origination_caller_id_name"] = a_ch.Vars.TryGetValue("xcc_other_leg_caller_id_name", out var nm) && nm != "" ? nm : a_ch.CallerIdName;
            RingAndBridge(a_ch, $"sofia/gateway/GW_{a_context}/{a_exten}", vars);
        }

        private void RingAndBridge(Channel a_ch, string a_dial, Dictionary<string, string> a_vars)
        {
            Channel other;
            try { other = Dial(a_dial, a_vars); }
            catch (InvalidOperationException e)
            {
                Hangup(a_ch, e.Message.Split(' ')[0]);
                return;
            }
            a_ch.Dialling = other;
            other.Answered.Task.ContinueWith(t =>
            {
                if (Interlocked.CompareExchange(ref a_ch.Dialling, null, other) != other)
                    return;
                if (t.Result && a_ch.State != "HANGUP")
                {
                    Answer(a_ch);
                    Bridge(a_ch, other);
                }
                else if (!t.Result && a_ch.State == "RINGING")
                    Hangup(a_ch, "NO_ANSWER");
            });
        }

        private string Hold(string a_args)
        {
            var p = a_args.Split(' ');
            string mode = p[0] == "off" || p[0] == "toggle" ? p[0] : "on";
            var ch = FindChannel(mode == "on" ? p[0] : p.ElementAtOrDefault(1));
            if (ch == null) return "-ERR No such channel!";
            bool hold = mode == "on" || mode == "toggle" && !ch.Held;
            if (hold == ch.Held) return hold ? "-ERR already held" : "+OK Success";
            ch.Held = hold;
            ChannelEvent(hold ? "CHANNEL_HOLD" : "CHANNEL_UNHOLD", ch);
            return "+OK Success";
        }

        /// <summary>uuid_transfer uuid exten [XML context] | uuid_transfer uuid 'app:args' inline</summary>
        private string Transfer(string a_args)
        {
            int space = a_args.IndexOf(' ');
            if (space < 0) return "-ERR Usage: uuid_transfer <uuid> <dest-exten> [<dialplan>] [<context>]";
            var ch = FindChannel(a_args.Substring(0, space));
            if (ch == null) return "-ERR No such channel!";
            // A transfer ends the channel's bridge application: the leg it still rings no longer answers or fails for it.
            ch.Dialling = null;
            string dest = a_args.Substring(space + 1).Trim();
            if (dest.EndsWith(" inline"))
            {
                string app = dest.Substring(0, dest.Length - 7).Trim().Trim('\'');
                int colon = app.IndexOf(':');
                string name = colon < 0 ? app : app.Substring(0, colon), arg = colon < 0 ? "" : app.Substring(colon + 1);
                Unbridge(ch);
                switch (name)
                {
                    case "bridge": RingAndBridge(ch, arg, null); break;
                    case "conference": JoinConference(ch, arg.Split('@')[0]); break;
                    case "park": break;
                    default: return "-ERR unknown application " + name;
                }
                return "+OK";
            }
            var p = dest.Split(' ');
            Unbridge(ch);
            RouteToExtension(ch, p[0], p.Length > 2 ? p[2] : ch.Profile);
            return "+OK";
        }

        /// <summary>An inbound call on a profile (a caller on the trunk): reported to the registered line, then its FMC leg rings.</summary>
        public string IncomingCall(string a_profile, string a_from, string a_to)
        {
            lock (m_lock)
                if (!RunningProfiles.Contains(a_profile))
                    return "-ERR profile " + a_profile + " is not running";
            var ch = new Channel
            {
                Uuid = Guid.NewGuid().ToString(), Name = $"sofia/{a_profile}/{a_from}@127.0.0.1", Direction = "inbound", Profile = a_profile,
                CallerIdNumber = a_from, CallerIdName = a_from, CalleeIdNumber = a_to, Destination = a_to,
            };
            ch.Vars["sip_call_id"] = Guid.NewGuid().ToString("N") + "@127.0.0.1";
            ch.Vars["sip_from_user"] = a_from;
            ch.Vars["sofia_profile_name"] = a_profile;
            lock (m_lock) Channels[ch.Uuid] = ch;
            ChannelEvent("CHANNEL_CREATE", ch);
            string key = a_profile + ";" + a_to;
            bool registered;
            lock (m_lock) registered = Lines.Contains(key);
            if (!registered)
            {
                Task.Run(() => Hangup(ch, "NO_ROUTE_DESTINATION"));
                return ch.Uuid;
            }
            string legB = Guid.NewGuid().ToString();
            var ev = NewEvent("CUSTOM", "xcc::line");
            AddChannelHeaders(ev, ch, "Caller-");
            ev["Line-Key"] = key;
            ev["Line-Event"] = "Connected";
            ev["Other-Leg-Unique-ID"] = legB;
            Emit(ev);
            ChannelEvent("CHANNEL_PROGRESS", ch);
            Task.Delay(RouteDelayMs).ContinueWith(_ =>
            {
                if (ch.State != "HANGUP")
                    RingAndBridge(ch, $"sofia/gateway/GW_{a_profile}/{a_to}",
                        new Dictionary<string, string> { ["origination_uuid"] = legB, ["origination_caller_id_number"] = a_from });
            });
            return ch.Uuid;
        }

        // ----- conferences -------------------------------------------------------------------------

        private void ConferenceEvent(Room a_room, string a_action, Member a_member = null, params (string, string)[] a_more)
        {
            var ev = NewEvent("CUSTOM", "conference::maintenance");
            ev["Conference-Name"] = a_room.Name;
            lock (m_lock) ev["Conference-Size"] = a_room.Members.Count.ToString(CultureInfo.InvariantCulture);
            ev["Action"] = a_action;
            if (a_member != null)
            {
                ev["Member-ID"] = a_member.Id.ToString(CultureInfo.InvariantCulture);
                ev["Unique-ID"] = a_member.Uuid;
                ev["Speak"] = (!a_member.Muted).ToString().ToLowerInvariant();
                ev["Hear"] = (!a_member.Deaf).ToString().ToLowerInvariant();
            }
            foreach (var (k, v) in a_more)
                ev[k] = v;
            Emit(ev);
            ModuleConferenceEvent(a_room, a_action, a_member);
        }

        private void JoinConference(Channel a_ch, string a_name)
        {
            Room room;
            bool created = false;
            Member member;
            lock (m_lock)
            {
                if (!Rooms.TryGetValue(a_name, out room))
                {
                    Rooms[a_name] = room = new Room { Name = a_name };
                    created = true;
                }
                member = new Member { Id = room.NextId++, Uuid = a_ch.Uuid, Moderator = a_ch.Vars.TryGetValue("conference_member_flags", out var f) && f.Contains("moderator") };
                room.Members.Add(member);
                a_ch.Conference = a_name;
            }
            if (a_ch.State == "RINGING")
                Answer(a_ch);
            if (created)
                ConferenceEvent(room, "conference-create");
            ConferenceEvent(room, "add-member", member);
        }

        private void LeaveConference(Channel a_ch, Room a_room, string a_action)
        {
            Member member;
            bool empty;
            lock (m_lock)
            {
                member = a_room.Members.FirstOrDefault(m => m.Uuid == a_ch.Uuid);
                if (member == null) return;
                a_room.Members.Remove(member);
                a_ch.Conference = null;
                empty = a_room.Members.Count == 0;
                if (empty) Rooms.Remove(a_room.Name);
            }
            ConferenceEvent(a_room, a_action, member);
            if (empty)
                ConferenceEvent(a_room, "conference-destroy");
        }

        /// <summary>conference name action [member|all|non_moderator] [value]</summary>
        private string Conference(string a_args)
        {
            var p = a_args.Split(' ');
            if (p.Length < 2) return "-ERR Usage: conference <name> <action>";
            Room room;
            lock (m_lock)
                if (!Rooms.TryGetValue(p[0], out room))
                    return $"-ERR Conference {p[0]} not found";
            string action = p[1];
            List<Member> Targets()
            {
                string who = p.ElementAtOrDefault(2) ?? "";
                lock (m_lock)
                    return who == "all" ? room.Members.ToList() : who == "non_moderator" ? room.Members.Where(m => !m.Moderator).ToList()
                        : room.Members.Where(m => m.Id.ToString(CultureInfo.InvariantCulture) == who).ToList();
            }
            int Value() => int.Parse(p.ElementAtOrDefault(3) ?? "0", CultureInfo.InvariantCulture);
            switch (action)
            {
                case "list":
                    lock (m_lock)
                        return string.Join("\n", room.Members.Select(m => $"{m.Id};{m.Uuid};{(m.Muted ? "" : "speak")}|{(m.Deaf ? "" : "hear")};{m.VolumeIn};{m.VolumeOut};{m.Energy}"));
                case "lock":
                case "unlock":
                    room.Locked = action == "lock";
                    ConferenceEvent(room, action);
                    return "+OK " + room.Name + " " + action + "ed";
                case "recording":
                    string sub = p.ElementAtOrDefault(2);
                    string next = sub == "start" ? "recording" : sub == "stop" ? null : sub == "pause" ? "paused" : sub == "resume" ? "recording" : "?";
                    if (next == "?" || (sub != "start" && room.Recording == null)) return "-ERR no recording";
                    room.Recording = next;
                    ConferenceEvent(room, sub + "-recording", null, ("Path", p.ElementAtOrDefault(3) ?? ""));
                    return "+OK";
            }
            var targets = Targets();
            if (targets.Count == 0) return "-ERR Non-Existant ID " + p.ElementAtOrDefault(2);
            foreach (var m in targets)
            {
                var ch = FindChannel(m.Uuid);
                switch (action)
                {
                    case "mute": m.Muted = true; ConferenceEvent(room, "mute-member", m); break;
                    case "unmute": m.Muted = false; ConferenceEvent(room, "unmute-member", m); break;
                    case "deaf": m.Deaf = true; ConferenceEvent(room, "deaf-member", m); break;
                    case "undeaf": m.Deaf = false; ConferenceEvent(room, "undeaf-member", m); break;
                    case "volume_in": m.VolumeIn = Value(); ConferenceEvent(room, "volume-in-member", m, ("Volume-Level", m.VolumeIn.ToString())); break;
                    case "volume_out": m.VolumeOut = Value(); ConferenceEvent(room, "volume-out-member", m, ("Volume-Level", m.VolumeOut.ToString())); break;
                    case "energy": m.Energy = Value(); ConferenceEvent(room, "energy-level-member", m, ("New-Level", m.Energy.ToString())); break;
                    case "kick":
                        if (ch != null) { LeaveConference(ch, room, "kick-member"); Hangup(ch, "NORMAL_CLEARING"); }
                        break;
                    case "hup":
                        if (ch != null) Hangup(ch, "NORMAL_CLEARING");
                        break;
                    default: return "-ERR unknown conference action " + action;
                }
            }
            return "+OK " + action + " " + string.Join(",", targets.Select(t => t.Id));
        }

        // ----- sofia profiles and gateways ---------------------------------------------------------

        private string Sofia(string a_args)
        {
            var p = a_args.Split(' ');
            if (p[0] == "status")
                lock (m_lock) return string.Join("\n", RunningProfiles.Select(r => $"{r}\tprofile\tRUNNING"));
            if (p[0] != "profile" || p.Length < 3) return "-ERR Usage: sofia profile <name> start|stop|restart";
            string name = p[1];
            switch (p[2])
            {
                case "start":
                case "restart":
                    lock (m_lock)
                    {
                        if (!Configs.ContainsKey("profile:" + name)) return $"-ERR profile {name} has no configuration";
                        if (RunningProfiles.Contains(name) && p[2] == "start") return $"-ERR profile {name} is already running";
                        RunningProfiles.Add(name);
                    }
                    // The gateway registers a moment after the profile started (as the switch does); the module reports the
                    // gateway's configuration written once the gateway is up.
                    Task.Delay(RegisterDelayMs).ContinueWith(_ =>
                    {
                        ModuleEvent("sofia::gateway_add", ("Gateway", "GW_" + name), ("Profile-Name", name));
                        ModuleEvent("sofia::gateway_state", ("Gateway", "GW_" + name), ("Profile-Name", name), ("State", "REGED"), ("Ping-Status", "UP"));
                        ConfigWritten("Gateway", "add", name, null);
                    });
                    return "+OK";
                case "stop":
                    lock (m_lock)
                        if (!RunningProfiles.Remove(name)) return $"-ERR profile {name} is not running";
                    ModuleEvent("sofia::gateway_state", ("Gateway", "GW_" + name), ("Profile-Name", name), ("State", "DOWN"), ("Ping-Status", "DOWN"));
                    ModuleEvent("sofia::gateway_delete", ("Gateway", "GW_" + name), ("Profile-Name", name));
                    return "+OK";
                default:
                    return "-ERR unknown profile command " + p[2];
            }
        }

        // ----- the call controller's module --------------------------------------------------------

        private static readonly HashSet<string> s_sections = new HashSet<string>
        {
            "configuration", "sofia_configs", "console_conf", "opus", "VC4bConferenceConfService", "C4BFMCLine_USER_DIRECTORY",
            "Gateway", "Profile", "Directory", "dialplan", "acl",
        };

        private string Module(string a_args)
        {
            var p = a_args.Split(new[] { ' ' }, 2);
            string rest = p.Length > 1 ? p[1] : "";
            switch (p[0])
            {
                case "db":
                    var cmd = XElement.Parse(rest);
                    lock (m_lock) DbMessages.Add(rest);
                    return Database(cmd);
                case "conference": return ModuleConference(rest);
                case "line":
                    {
                        var line = XElement.Parse(rest);
                        string key = (string)line.Attribute("key"), action = (string)line.Attribute("action");
                        if (string.IsNullOrEmpty(key)) return "-ERR line without key";
                        lock (m_lock)
                            if (action == "add") Lines.Add(key);
                            else if (!Lines.Remove(key)) return "-ERR line " + key + " not registered";
                        return "+OK";
                    }
                case "config": return Config(rest);
                case "satellite":
                    {
                        var q = rest.Split(new[] { ' ' }, 3);
                        if (q.Length < 3 || !new[] { "firewall", "log-retention", "sip-trace" }.Contains(q[1])) return "-ERR Usage: satellite <guid> firewall|log-retention|sip-trace <data>";
                        if (q[1] != "log-retention") XElement.Parse(q[2]);
                        else if (!int.TryParse(q[2], out _)) return "-ERR days expected";
                        lock (m_lock) SatelliteSettings[q[0] + " " + q[1]] = q[2];
                        return "+OK";
                    }
                case "cleanup":
                    var c = rest.Split(' ');
                    return c.Length == 3 && long.TryParse(c[2], out _) ? "+OK 0 files deleted" : "-ERR Usage: cleanup <folder> <access|creation> <seconds>";
                default:
                    return "-ERR unknown " + m_module + " command " + p[0];
            }
        }

        private string Config(string a_args)
        {
            var p = a_args.Split(new[] { ' ' }, 3);
            switch (p[0])
            {
                case "deleteall":
                    lock (m_lock) Configs.Clear();
                    return "+OK";
                case "set" when p.Length == 3:
                    {
                        string section = p[1], xml = p[2], name = null;
                        if (section == "profile")
                        {
                            var q = p[2].Split(new[] { ' ' }, 2);
                            name = q[0];
                            xml = q.Length > 1 ? q[1] : "";
                        }
                        string type = section == "profile" ? "Profile" : section;
                        if (!s_sections.Contains(type)) return "-ERR unknown configuration section " + section;
                        string error = null;
                        XElement root = null;
                        try { root = XElement.Parse(xml); }
                        catch (Exception e) { error = e.Message; }
                        // A user of the directory (a softphone line's SIP user) is kept by its id and reported to its line
                        // ("<pbx>;<line>" of its calberel_private part); a gateway also by its name.
                        if (error == null && type == "Directory" && root.Name.LocalName == "user")
                        {
                            var own = root.Element("calberel_private");
                            lock (m_lock) Configs["user:" + (string)root.Attribute("id")] = xml;
                            ModuleEvent("xcc::config", ("Config-Event", "written"), ("Config-Type", "C4BFMCLine_USER_DIRECTORY"), ("Config-Action", "add"),
                                ("Success", "true"), ("Line-Key", $"{own?.Element("pbx")?.Attribute("name")?.Value};{own?.Element("line")?.Attribute("name")?.Value}"));
                            return "+OK";
                        }
                        if (error == null)
                            lock (m_lock)
                            {
                                Configs[name == null ? section : "profile:" + name] = xml;
                                if (type == "Gateway")
                                    Configs["Gateway:" + (string)root.Attribute("name")] = xml;
                            }
                        if (type != "Gateway" || error != null)
                            ConfigWritten(type, "add", name, error);
                        return error == null ? "+OK" : "-ERR " + error;
                    }
                case "delete" when p.Length >= 2:
                    if (p[1] == "profile")
                    {
                        string name = (p.ElementAtOrDefault(2) ?? "").Split(' ')[0];
                        lock (m_lock)
                            if (!Configs.Remove("profile:" + name)) return "-ERR no profile " + name;
                        ConfigWritten("Profile", "delete", name, null);
                        return "+OK";
                    }
                    return "+OK";
                default:
                    return "-ERR Usage: config set <section> <xml> | config delete ... | config deleteall";
            }
        }

        private void ConfigWritten(string a_type, string a_action, string a_name, string a_error)
        {
            var headers = new List<(string, string)> { ("Config-Event", "written"), ("Config-Type", a_type), ("Config-Action", a_action),
                ("Success", a_error == null ? "true" : "false") };
            if (a_name != null)
            {
                headers.Add(("Config-Name", a_name));
                headers.Add(("Config-Gateway", a_name));
            }
            if (a_error != null)
                headers.Add(("Error-Message", a_error));
            ModuleEvent("xcc::config", headers.ToArray());
        }
    }
}
