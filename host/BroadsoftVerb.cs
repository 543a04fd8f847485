/*
 * Runs a console session against BroadsoftPbx. Run reads the arguments with Options, sets the pbx
 * properties through Configure and starts the pbx. It then adds and opens each requested line with
 * OpenLine and hands every console line to Execute until input ends or quit is typed. Execute
 * finds lines by their position in the pbx's line list and finds calls, through Call, by the text
 * of their handle. Line and call commands only send a request tagged with a short async id and
 * return at once; the outcome shows up later as an EVENT line, printed by the handler Run attaches
 * before Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX;

namespace AtlasHost
{
    /// <summary>
    /// `AtlasHost broadsoft --host H --port P --user U --password W --line USERID[=ADDRESS]... [--type http|https]
    /// [--prefix com.broadsoft] [--enterprise USERID] [--log FILE] [--loglevel 0-4] [--regcfg]`: does the server's
    /// part for the BroadWorks plug-in (creates BroadsoftPbx, sets its properties, starts it, opens the lines),
    /// then reads one command a line (see Help) and prints every event the plug-in raises.
    /// </summary>
    public static class BroadsoftVerb
    {
        /// <summary>
        /// Printed once after startup, and added to the reply for an unknown command or a missing
        /// argument.
        /// </summary>
        private const string Help = @"commands (L = line number, C = call handle):
  state | lines | calls | test PASSWORD | valid ADDRESS | config | log FILE LEVEL | quit
  call L DEST | vmcall L | pickup L USER_OR_NUMBER | dnd L on|off | fwd L on NUMBER | fwd L vm | fwd L off
  answer C | drop C | clear C | dtmf C DIGITS | hold C | retrieve C | swap C C2 | reconnect C
  blind C DEST | redirect C DEST | vmtransfer C | consult C DEST | transfer C C2
  conference C C2 | confadd CONF C | handover C";

        public static int Run(string[] args)
        {
            // Skip(1) drops the verb itself, so Options sees only the --name value pairs.
            var opt = Options(args.Skip(1).ToArray(), out var lines);
            var pbx = new BroadsoftPbx();
            // Attached before Start, so events raised while the pbx starts and the lines open are
            // printed as well.
            pbx.OnTelEvent += (s, e) => Console.WriteLine("EVENT " + e);
            try
            {
                Configure(pbx, opt);
                pbx.Start();
                Console.WriteLine("pbx: " + pbx.State);
                foreach (var l in lines)
                    OpenLine(pbx, l.Key, l.Value);
                Console.WriteLine(Help);
                string command;
                // The loop ends at end of input or at a line that reads quit apart from
                // surrounding spaces.
                while ((command = Console.ReadLine()) != null && command.Trim() != "quit")
                {
                    // A failing command only prints its innermost exception message, so one bad
                    // command doesn't end the session; GetBaseException unwraps failures that
                    // arrive wrapped through the blocking .Result calls.
                    try { Console.WriteLine(Execute(pbx, command)); }
                    catch (Exception ex) { Console.WriteLine("ERROR " + ex.GetBaseException().Message); }
                }
            }
            catch (Exception ex)
            {
                // Startup failures, such as a port that isn't a number or a failing Start, end the
                // run with exit code 1.
                Console.WriteLine("ERROR " + ex.Message);
                return 1;
            }
            finally
            {
                // Stop and Dispose are called even when Configure or Start threw.
                pbx.Stop();
                pbx.Dispose();
            }
            return 0;
        }

        /// <summary>Settings from "--name value" pairs; each --line gives a line (user id, optional =address).</summary>
        public static Dictionary<string, string> Options(string[] a_args, out List<KeyValuePair<string, string>> a_lines)
        {
            // Option names compare case-insensitively, and a repeated option keeps its last value.
            var opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            a_lines = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < a_args.Length; i++)
            {
                // All leading dashes are removed, so -host and --host give the same name.
                var name = a_args[i].TrimStart('-');
                var value = i + 1 < a_args.Length && !a_args[i + 1].StartsWith("--") ? a_args[++i] : "true";
                if (name == "line")
                {
                    // Splits at the first '=' only: 100=200 gives user id 100 and address 200,
                    // while 100 alone gives an empty address.
                    var p = value.Split(new[] { '=' }, 2);
                    a_lines.Add(new KeyValuePair<string, string>(p[0], p.Length > 1 ? p[1] : string.Empty));
                }
                else
                    opt[name] = value;
            }
            return opt;
        }

        /// <summary>Sets the pbx properties from the settings, as the server's pbx manager does.</summary>
        public static void Configure(BroadsoftPbx a_pbx, IDictionary<string, string> a_opt)
        {
            string Get(string n, string d = null) => a_opt.TryGetValue(n, out var v) ? v : d;
            if (Get("log") != null)
            {
                a_pbx.Properties["LogFile"].Value = Get("log");
                // The log level defaults to 4 when --log is given without --loglevel.
                a_pbx.Properties["LogLevel"].Value = int.Parse(Get("loglevel", "4"));
                a_pbx.Properties["LogMode2"].Value = (int)enumLogModes2.Normal;
            }
            if (Get("regcfg") == "true")
            {
                // With --regcfg only EnableRegCfg is set; the connection properties below are left
                // unchanged.
                a_pbx.Properties["EnableRegCfg"].Value = true;
                return;
            }
            a_pbx.Properties["BSConnectionType"].Value = Get("type", "http");
            a_pbx.Properties["BSConnectionHost"].Value = Get("host", "127.0.0.1");
            a_pbx.Properties["BSConnectionPort"].Value = int.Parse(Get("port", "80"));
            a_pbx.Properties["BSAuthenticationName"].Value = Get("user", string.Empty);
            a_pbx.Properties["BSAuthenticationPwd"].Value = Get("password", string.Empty);
            a_pbx.Properties["BSUriPrefix"].Value = Get("prefix", "com.broadsoft");
            // The enterprise user falls back to the --user value, and to an empty string when
            // neither is given.
            a_pbx.Properties["BSEnterpriseUserName"].Value = Get("enterprise", Get("user", string.Empty));
            // ConnectionTimeout is left unchanged unless --timeout is given.
            if (Get("timeout") != null)
                a_pbx.Properties["ConnectionTimeout"].Value = int.Parse(Get("timeout"));
        }

        /// <summary>Adds a line for a user and opens it (the address is optional).</summary>
        public static Line OpenLine(BroadsoftPbx a_pbx, string a_userId, string a_address)
        {
            // The user id serves both as the name given to AddLine and as the line's BSUserId
            // property.
            var line = a_pbx.AddLine(a_userId);
            line.Properties[Prop.BSUserId].Value = a_userId;
            if (!string.IsNullOrEmpty(a_address))
                line.Properties[Prop.LineAddress].Value = a_address;
            line.Open(false);
            // Lines.Count - 1 is printed as the line's number, the index the L argument of the
            // line commands uses.
            Console.WriteLine($"line {a_pbx.Lines.Count - 1}: {a_userId} {line.SimpleState}");
            return line;
        }

        /// <summary>
        /// Looks through the call snapshots of every line and compares each handle's text with the
        /// typed one, so a call on any line can be named; no match throws, and Run prints that as
        /// ERROR.
        /// </summary>
        private static ICall Call(BroadsoftPbx a_pbx, string a_handle)
            => a_pbx.Lines.Snapshot.SelectMany(l => l.SnapshotCalls).FirstOrDefault(c => c.Handle.ToString() == a_handle)
               ?? throw new ArgumentException("no call " + a_handle);

        /// <summary>Runs one typed command; returns what to print.</summary>
        public static string Execute(BroadsoftPbx a_pbx, string a_command)
        {
            // Runs of spaces count as one separator, and a blank line prints an empty reply.
            var a = a_command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0)
                return string.Empty;
            // Arg(0) is the command word; asking for an argument that wasn't typed throws with the
            // help text.
            string Arg(int i) => i < a.Length ? a[i] : throw new ArgumentException("missing argument " + i + ": " + Help);
            Line L() => a_pbx.Lines[int.Parse(Arg(1))];
            ICall C() => Call(a_pbx, Arg(1));
            // id goes to the requests that start a call, and async tags every request; the tag is
            // cmd- plus the first six hex digits of id, e.g. cmd-3f9a0c, and it is printed with
            // the reply.
            var id = Guid.NewGuid();
            var async = "cmd-" + id.ToString("N").Substring(0, 6);
            switch (a[0])
            {
                case "state": return string.Join(Environment.NewLine, a_pbx.StateDescription);
                case "lines": return string.Join(Environment.NewLine, a_pbx.Lines.Snapshot.Select((l, i) => $"{i}: {l.LineName} {l.SimpleState} {l.StateObject.State}"));
                case "calls": return string.Join(Environment.NewLine, a_pbx.Lines.Snapshot.SelectMany(l => l.SnapshotCalls.Select(c => $"{c.Handle}: {l.LineName} {c.State} {c.Flags} partner={c.GetNumber(enumCallNumbers.Partner)}")));
                case "test":
                    var host = a_pbx.Properties["BSConnectionHost"].GetValue<string>();
                    // Tests the stored host, port, user and connection type with the password
                    // typed here, and blocks until the test finishes.
                    var r = a_pbx.ConnectionTestAsync((host, a_pbx.Properties["BSConnectionPort"].GetValue<int>(), a_pbx.Properties["BSAuthenticationName"].GetValue<string>(), Arg(1)), null, a_pbx.Properties["BSConnectionType"].GetValue<string>()).Result;
                    return $"test: success={r.success} authFailed={r.isAuthenticationFailed} error={r.lastError?.Message}";
                case "valid": return "valid: " + a_pbx.IsValidAddressAsync(Arg(1)).Result;
                case "config": a_pbx.ShowConfigDialog(0); return "config closed";
                case "log":
                    a_pbx.Properties["LogFile"].Value = Arg(1);
                    // The level defaults to 4 when only the file is typed.
                    a_pbx.Properties["LogLevel"].Value = int.Parse(a.Length > 2 ? a[2] : "4");
                    a_pbx.Properties["LogMode2"].Value = (int)enumLogModes2.Normal;
                    return "log: " + Arg(1);
                // All words after the line number form the destination, so it may contain spaces.
                case "call": L().MakeCall(string.Join(" ", a.Skip(2)), id, async); break;
                case "vmcall": L().MakeVoiceMailCall(id, async); break;
                case "pickup": L().LinePickupCall(Arg(2), true, id, async); break;
                // Any word other than on turns do-not-disturb off.
                case "dnd": L().SetFeature(enumFeatures.DND, Arg(2) == "on" ? enumFeatureStates.Enabled : enumFeatureStates.Disabled, null, async); break;
                case "fwd":
                    var data = new TelOptions();
                    if (Arg(2) == "on") data.SetString("Number0", Arg(3));
                    if (Arg(2) == "vm") data.SetString("Number0", L().Properties[Prop.BSVoiceMailNumber].GetValue<string>());
                    if (Arg(2) != "off") data.SetInt("Count", 1);
                    L().SetFeature(enumFeatures.AlwaysForward, Arg(2) == "off" ? enumFeatureStates.Disabled : enumFeatureStates.Enabled, data.Options, async);
                    break;
                case "answer": C().Answer(async); break;
                case "drop": C().Drop(async); break;
                case "clear": C().ClearCall(async); break;
                case "dtmf": C().DialDigits(Arg(2), async); break;
                case "hold": C().Hold(async); break;
                case "retrieve": C().UnHold(async); break;
                // The second handle is looked up in the same way as the first and passed as the
                // other call.
                case "swap": C().SwapHold(Call(a_pbx, Arg(2)), async); break;
                case "reconnect": C().Pickup(async); break;
                case "blind": C().BlindTransfer(Arg(2), async); break;
                case "redirect": C().Redirect(Arg(2), async); break;
                case "vmtransfer": C().VoiceMailTransfer(async); break;
                case "consult": C().Consultation(Arg(2), id, async); break;
                case "transfer": C().ConsultationTransfer(Call(a_pbx, Arg(2)), async); break;
                case "conference": C().Conference(Call(a_pbx, Arg(2)), id, async); break;
                case "confadd": C().ConferenceConnect(Call(a_pbx, Arg(2)), async); break;
                case "handover": C().PhoneHandover(null, async); break;
                default: return "unknown command; " + Help;
            }
            // Line and call commands only report that the request went out; the result arrives
            // later as events.
            return $"sent {a[0]} (async={async})";
        }
    }
}
