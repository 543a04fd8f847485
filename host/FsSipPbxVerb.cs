/*
 * Runs an interactive console host around an FsSipPbx. Run turns the command-line settings into
 * pbx properties through Configure, adds the requested lines through AddLine (or one line named
 * Conference), starts the pbx, and waits up to about ten seconds for every line to open. Each
 * console line then goes to Execute, which splits it into words and resolves a line by index, or a
 * room or member by handle through Call. Execute either returns state text at once or sends a
 * request tagged with a fresh id. BookRoom builds the conference data for the room command, and
 * Run always stops and disposes the pbx when it leaves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX;
using CALBEREL.Atlas.Telephony.Extensions;

namespace AtlasHost
{
    /// <summary>
    /// `AtlasHost fssippbx --host H --port P --password W [--line NAME[=ADDRESS]]... [--access NUMBER] [--log FILE]
    /// [--loglevel 0-4] [--regcfg]`: does the server's part for the FreeSWITCH conference plug-in (creates FsSipPbx, sets its
    /// properties, starts it; once in service it opens its conference lines), then reads one command a line (see Help) and
    /// prints every event the plug-in raises.
    /// </summary>
    public static class FsSipPbxVerb
    {
        private const string Help = @"commands (L = line number, R = room handle, M = member handle):
  state | lines | rooms | open L | close L | log FILE LEVEL | logcmd 1|2 | config | quit
  room L SUBJECT [MODERATOR_NUMBER [MEMBER_NUMBER]...]   (books a conference; callers join with those numbers)
  lock R | unlock R | muteall R | unmuteall R | deafall R | undeafall R | volin R V | volout R V | energy R V
  record R start|stop|pause|resume | closeroom R
  mute M | unmute M | deaf M | undeaf M | hide M | unhide M | kick M | hangup M | drop M | accept M | notice M
  mvolin M V | mvolout M V | menergy M V | role M ROLE | tag M TEXT";

        public static int Run(string[] args)
        {
            // Skip(1) drops the verb word, so only the settings reach Options, which returns them
            // as a dictionary and hands the line name/address pairs back through lines.
            var opt = BroadsoftVerb.Options(args.Skip(1).ToArray(), out var lines);
            var pbx = new FsSipPbx();
            pbx.OnTelEvent += (s, e) => Console.WriteLine("EVENT " + e);
            try
            {
                Configure(pbx, opt);
                // With no line settings, DefaultIfEmpty yields one pair, so exactly one line named
                // Conference is added; its empty address makes AddLine leave the address property
                // unset.
                foreach (var l in lines.DefaultIfEmpty(new KeyValuePair<string, string>("Conference", "")))
                    AddLine(pbx, l.Key, l.Value);
                // Start comes only after the properties and lines are in place, so the plug-in
                // starts with them.
                pbx.Start();
                Console.WriteLine("pbx: " + pbx.State);
                // The plug-in opens its lines itself when the switch is up (and reports the pbx in service).
                for (int i = 0; i < 100 && !pbx.Lines.Snapshot.All(x => x.SimpleState.IsOpen()); i++)
                    Thread.Sleep(100);
                // This is printed whether or not the wait ended early, so a line still not open
                // after the hundred 100 ms waits shows its actual state here.
                Console.WriteLine(Execute(pbx, "lines"));
                Console.WriteLine(Help);
                string command;
                // The loop ends on end of input (ReadLine returns null) or on quit, with
                // surrounding blanks ignored by Trim.
                while ((command = Console.ReadLine()) != null && command.Trim() != "quit")
                {
                    // A failing command only prints its message, and the loop goes on; failures
                    // during setup fall to the outer catch and give exit code 1.
                    try { Console.WriteLine(Execute(pbx, command)); }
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
                // The finally block runs on both the normal and the failing path, so the pbx is
                // stopped before it is disposed in either case.
                pbx.Stop();
                pbx.Dispose();
            }
            return 0;
        }

        /// <summary>Sets the pbx properties from the settings, as the server's pbx manager does.</summary>
        public static void Configure(FsSipPbx a_pbx, IDictionary<string, string> a_opt)
        {
            // Get returns the default d when the setting is absent; without a default it returns
            // null, which the checks below test for.
            string Get(string n, string d = null) => a_opt.TryGetValue(n, out var v) ? v : d;
            a_pbx.Properties["XccStartService"].Value = false;
            // Only the exact text true enables it; any other value, including True, leaves it
            // false.
            a_pbx.Properties["EnableRegCfg"].Value = Get("regcfg") == "true";
            a_pbx.Properties["FreeSwitchHost"].Value = Get("host", "127.0.0.1");
            // int.Parse throws on a non-numeric port; Run's outer catch then prints the error and
            // returns 1.
            a_pbx.Properties["FreeSwitchPort"].Value = int.Parse(Get("port", "8021"));
            a_pbx.Properties["FreeSwitchPassword"].Value = Get("password", "ClueCon");
            // The access number is written only when given; otherwise the property keeps whatever
            // value the pbx already has.
            if (Get("access") != null)
                a_pbx.Properties["ConferenceAccessNumber"].Value = Get("access");
            // LogLevel is set only together with --log, so --loglevel alone has no effect; with
            // --log and no level it is 4.
            if (Get("log") != null)
            {
                a_pbx.Properties["LogFile"].Value = Get("log");
                a_pbx.Properties["LogLevel"].Value = int.Parse(Get("loglevel", "4"));
            }
        }

        /// <summary>Adds a conference line (the address is optional); the plug-in opens it once in service.</summary>
        public static Line AddLine(FsSipPbx a_pbx, string a_name, string a_address)
        {
            var line = a_pbx.AddLine(a_name);
            // A null or empty address leaves the line's address property untouched.
            if (!string.IsNullOrEmpty(a_address))
                line.Properties[Prop.LineAddress].Value = a_address;
            return line;
        }

        /// <summary>
        /// Books a conference room on a conference line: a moderator and members known by their numbers. An ad-hoc conference of
        /// calls is named (call and database guid) by the conference call's guid a_guid.
        /// </summary>
        public static FsConferenceData BookRoom(FsSipPbxLine a_line, string a_subject, IEnumerable<string> a_numbers, Guid? a_guid = null, string a_dialIn = null)
        {
            // With a_guid, CallGuid and DBGuid are the same value; without it they are two
            // separate new guids. The booking runs from now for one hour.
            var data = new FsConferenceData
            {
                CallGuid = a_guid ?? Guid.NewGuid(), DBGuid = a_guid ?? Guid.NewGuid(), Subject = a_subject, Culture = CultureInfo.GetCultureInfo("en"),
                StartTime = DateTime.Now, ExpectedEndTime = DateTime.Now.AddHours(1), ModeratorPassword = "4711", MemberPassword = "1234",
            };
            // The first number becomes the moderator and every later one a member, so an empty
            // sequence books a room with no members.
            bool first = true;
            foreach (var number in a_numbers)
            {
                // Each member gets fresh guids, is shown by its number, and may only call from
                // that one number.
                data.Members.Add(new FsConferenceData.FsConferenceMemberData
                {
                    DBGuid = Guid.NewGuid(), CallGuid = Guid.NewGuid(), UserId = Guid.NewGuid(), DisplayName = number,
                    MemberType = first ? FsConferenceData.FsConferenceMemberData.enumMemberType.Moderator : FsConferenceData.FsConferenceMemberData.enumMemberType.Member,
                    PossibleFromNumbers = new List<string> { number },
                    // The room's dial-in number (the conference pbx's access number), when the server has one.
                    DialInData = a_dialIn == null ? null : new List<FsConferenceData.FsConferenceDialInEntry> { new FsConferenceData.FsConferenceDialInEntry { Extern = a_dialIn, Language = "en" } },
                });
                first = false;
            }
            // The tag is book- plus the first 6 of the 32 hex digits of CallGuid in N format; a
            // CallGuid starting 0a1b2c3d gives book-0a1b2c.
            a_line.FsInitConference(data, "book-" + data.CallGuid.ToString("N").Substring(0, 6));
            return data;
        }

        /// <summary>
        /// Looks through every line's call snapshot for the first call of type T whose handle text
        /// equals a_handle; with no match it throws an ArgumentException naming the type, which Run
        /// prints as an error.
        /// </summary>
        private static T Call<T>(FsSipPbx a_pbx, string a_handle) where T : class, ICall
            => a_pbx.Lines.Snapshot.SelectMany(l => l.SnapshotCalls).OfType<T>().FirstOrDefault(c => c.Handle.ToString() == a_handle)
               ?? throw new ArgumentException($"no {typeof(T).Name} {a_handle}");

        /// <summary>Runs one typed command; returns what to print.</summary>
        public static string Execute(FsSipPbx a_pbx, string a_command)
        {
            // Only spaces separate words, and runs of them count as one, so a tab stays inside a
            // word; a blank command returns an empty string.
            var a = a_command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0)
                return string.Empty;
            // A missing argument throws with the help text attached; Int also throws on text that
            // is not a number.
            string Arg(int i) => i < a.Length ? a[i] : throw new ArgumentException("missing argument " + i + ": " + Help);
            int Int(int i) => int.Parse(Arg(i));
            // The line is picked by the number in the first argument, the same index the lines
            // command prints.
            Line L() => a_pbx.Lines[Int(1)];
            FsSipPbxConferenceRoom R() => Call<FsSipPbxConferenceRoom>(a_pbx, Arg(1));
            FsSipPbxConferenceMember M() => Call<FsSipPbxConferenceMember>(a_pbx, Arg(1));
            // One id per command: it is passed to each room or member request below and printed in
            // the reply sent followed by the id.
            var async = "cmd-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            switch (a[0])
            {
                case "state": return string.Join(Environment.NewLine, a_pbx.StateDescription);
                // Each entry shows its index, name, simple state and detailed state; the index is
                // what open, close and room take.
                case "lines": return string.Join(Environment.NewLine, a_pbx.Lines.Snapshot.Select((l, i) => $"{i}: {l.LineName} {l.SimpleState} {l.StateObject.State}"));
                case "rooms":
                    return string.Join(Environment.NewLine, a_pbx.Lines.Snapshot.SelectMany(l => l.SnapshotCalls.OfType<FsSipPbxConferenceRoom>()).Select(r =>
                        $"room {r.Handle}: {r.Name} '{r.ConferenceRoomData.Subject}' {r.ConferenceRoomState} {r.ConferenceRoomStateFlags}" +
                        string.Concat(r.ConferenceMembers.Select(m => $"{Environment.NewLine}  member {m.Handle}: {m.ConferenceMemberData.DisplayName} {m.ConferenceMemberState} {m.ConferenceMemberStateFlags}"))));
                case "open": L().Open(false); return "opened";
                case "close": L().Close(); return "closed";
                case "log":
                    a_pbx.Properties["LogFile"].Value = Arg(1);
                    a_pbx.Properties["LogLevel"].Value = Int(2);
                    return "log set";
                case "logcmd": a_pbx.Properties["LogCommand"].Value = Int(1); return "log command sent";
                case "config": a_pbx.ShowConfigDialog(0); return "config done";
                // Because words split on spaces, SUBJECT is one word and every later word is a
                // number. The cast throws if the line is not an FsSipPbxLine. No dial-in number is
                // passed, so members get no dial-in data.
                case "room": return "booked " + BookRoom((FsSipPbxLine)L(), Arg(2), a.Skip(3)).DBGuid;
                // Cases that break instead of returning only send a request; the result arrives
                // later as a printed EVENT, and the reply is sent followed by the id.
                case "lock": R().Lock(async); break;
                case "unlock": R().Unlock(async); break;
                case "muteall": R().MuteAll(async); break;
                case "unmuteall": R().UnmuteAll(async); break;
                case "deafall": R().DeafAll(async); break;
                case "undeafall": R().UndeafAll(async); break;
                case "volin": R().ChangeAllVolumeIn(Int(2), async); break;
                case "volout": R().ChangeAllVolumeOut(Int(2), async); break;
                case "energy": R().ChangeAllEnergy(Int(2), async); break;
                case "record":
                    // The subcommand is read before the room is looked up, so an unknown or
                    // missing subcommand fails without touching any room.
                    switch (Arg(2))
                    {
                        case "start": R().StartRecord(async); break;
                        case "stop": R().StopRecord(async); break;
                        case "pause": R().PauseRecord(async); break;
                        case "resume": R().ResumeRecord(async); break;
                        default: throw new ArgumentException("record start|stop|pause|resume");
                    }
                    break;
                case "closeroom": R().Close(async); break;
                case "mute": M().Mute(async); break;
                case "unmute": M().Unmute(async); break;
                case "deaf": M().Deaf(async); break;
                case "undeaf": M().Undeaf(async); break;
                case "hide": M().Hide(async); break;
                case "unhide": M().Unhide(async); break;
                case "kick": M().Kick(async); break;
                case "hangup": M().Hangup(async); break;
                case "drop": M().DropChannel(async); break;
                case "accept": M().Accept(async); break;
                case "notice": M().Notice(async); break;
                case "mvolin": M().ChangeVolumeIn(Int(2), async); break;
                case "mvolout": M().ChangeVolumeOut(Int(2), async); break;
                case "menergy": M().ChangeEnergy(Int(2), async); break;
                case "role": M().ChangeRole(Arg(2), async); break;
                case "tag": M().SetClientTag(Arg(2), async); break;
                // An unknown command is not an error: it returns the text with the help, and the
                // loop in Run continues.
                default: return "unknown command" + Environment.NewLine + Help;
            }
            return "sent " + async;
        }
    }
}
