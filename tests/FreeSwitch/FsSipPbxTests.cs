/*
 * Runs the conference PBX end to end against an in-process event-socket server on a free loopback
 * port, with a fresh server, PBX and conference line for every test. Every event the PBX raises is
 * queued in arrival order. Next consumes that queue and skips whatever does not match, while
 * WaitFor polls state that changes without a dedicated event. Tests check both sides: the PBX's
 * events and objects, and what the server recorded (rooms, members, pushed configurations,
 * commands, database messages). Dispose stops the PBX before the server. The shared collection
 * name keeps xUnit from running these tests in parallel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX;
using FreeSwitchStandIn;
using Microsoft.Win32;
using Xunit;

namespace Tests.FreeSwitch
{
    /// <summary>The conference PBX (FsSipPbx) as the server runs it, against the event-socket stand-in.</summary>
    [Collection("FreeSWITCH session")]
    public class FsSipPbxTests : IDisposable
    {
        /// <summary>
        /// Upper bound for one Next wait or one WaitFor poll; past it Next returns null and WaitFor
        /// fails the assert.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private EventSocketServer m_server;
        private readonly FsSipPbx m_pbx = new FsSipPbx();
        /// <summary>
        /// Filled from the PBX's OnTelEvent handler and drained in FIFO order, so an event that one
        /// Next call skipped is gone for later calls.
        /// </summary>
        private readonly BlockingCollection<TelEventArgs> m_events = new BlockingCollection<TelEventArgs>();
        private readonly FsSipPbxLine m_line;

        public FsSipPbxTests()
        {
            // Port 0 makes the OS pick a free port; the listener is closed again so the
            // event-socket server can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            m_server = new EventSocketServer(port, "secret");
            m_server.Start();
            m_pbx.OnTelEvent += (s, e) => m_events.Add(e);
            // With EnableRegCfg off, the host, port and password set below are what Start uses;
            // they match the server created above, including its password.
            m_pbx.Properties["XccStartService"].Value = false;
            m_pbx.Properties["EnableRegCfg"].Value = false;
            m_pbx.Properties["FreeSwitchHost"].Value = "127.0.0.1";
            m_pbx.Properties["FreeSwitchPort"].Value = port;
            m_pbx.Properties["FreeSwitchPassword"].Value = "secret";
            // The line is added before Start; StartInService then waits until it reports in
            // service.
            m_line = (FsSipPbxLine)m_pbx.AddLine("Conf1");
        }

        public void Dispose()
        {
            // The PBX is stopped and disposed first, so its session ends before the server goes
            // away.
            m_pbx.Stop();
            m_pbx.Dispose();
            m_server.Stop();
        }

        /// <summary>
        /// Returns the first queued event that matches and drops the non-matching ones before it.
        /// The timeout restarts with each event taken, so a steady flow of unrelated events can
        /// stretch the total wait beyond Wait. Null means nothing matched in time.
        /// </summary>
        private TelEventArgs Next(Func<TelEventArgs, bool> a_match)
        {
            while (m_events.TryTake(out var e, Wait))
                if (a_match(e))
                    return e;
            return null;
        }

        /// <summary>
        /// The call filter compares against the exact ICall object. The extra predicates used in
        /// the tests often read the member or room's current state rather than the event, so they
        /// match the first event seen once that state holds.
        /// </summary>
        private TelEventArgs Next(TelEventKind a_kind, ICall a_call = null, Func<TelEventArgs, bool> a_match = null)
            => Next(e => e.Kind == a_kind && (a_call == null || e.Call == a_call) && (a_match == null || a_match(e)));

        /// <summary>
        /// Polls every 20 ms. An InvalidOperationException from reading a collection while the
        /// server changes it counts as not yet. The deadline is checked only after a failed try, so
        /// a condition that holds on the last poll still passes.
        /// </summary>
        private static void WaitFor(Func<bool> a_condition, string a_what)
        {
            for (var end = DateTime.Now + Wait; ; Thread.Sleep(20))
            {
                try { if (a_condition()) return; }
                catch (InvalidOperationException) { } // the stand-in changed a collection while it was read
                Assert.True(DateTime.Now < end, "timed out waiting for " + a_what);
            }
        }

        private void StartInService()
        {
            // The InService event can come before the line opens, so the line state is polled
            // afterwards.
            m_pbx.Start();
            Assert.NotNull(Next(TelEventKind.PbxState, null, e => e.PbxState == Pbx.PbxState.InService));
            WaitFor(() => m_line.SimpleState == Line.LineState.Inservice, "the conference line open");
        }

        /// <summary>Books a room with a moderator and a member, known by their numbers.</summary>
        private FsSipPbxConferenceRoom BookRoom(out FsConferenceData a_data)
        {
            // The moderator books +4930111 and the member +4930222; each accepts only its own
            // number, and DisplayName repeats it so tests can check member order.
            var data = a_data = new FsConferenceData { CallGuid = Guid.NewGuid(), DBGuid = Guid.NewGuid(), Subject = "Weekly" };
            foreach (var (number, type) in new[] { ("+4930111", FsConferenceData.FsConferenceMemberData.enumMemberType.Moderator), ("+4930222", FsConferenceData.FsConferenceMemberData.enumMemberType.Member) })
                data.Members.Add(new FsConferenceData.FsConferenceMemberData
                {
                    DBGuid = Guid.NewGuid(), CallGuid = Guid.NewGuid(), UserId = Guid.NewGuid(), DisplayName = number, MemberType = type,
                    PossibleFromNumbers = new List<string> { number },
                });
            // The tag "book" comes back in the Success event's Async. The ConferenceRoomData event
            // follows, and only then is the room looked up, by CallGuid; the result is null if no
            // room was made.
            m_line.FsInitConference(data, "book");
            Assert.NotNull(Next(TelEventKind.Success, null, e => e.Async == "book"));
            Assert.NotNull(Next(TelEventKind.ConferenceRoomData));
            return m_line.FsFindConferenceRoom(data.CallGuid);
        }

        /// <summary>A caller with a_number dials in: the switch puts the leg into the room's conference.</summary>
        private void DialIn(FsConferenceData a_room, string a_number)
        {
            // originate answers "+OK <uuid>", so Substring(4) keeps only the uuid. The parked leg
            // is then moved into the conference named after the room's DBGuid, while the PBX finds
            // rooms by CallGuid.
            string uuid = m_server.Switch.Execute($"originate {{origination_caller_id_number={a_number}}}sofia/conf/200@127.0.0.1 &park()").Substring(4);
            Assert.StartsWith("+OK", m_server.Switch.Execute($"uuid_transfer {uuid} 'conference:{a_room.DBGuid}@default' inline"));
        }

        private Member SwitchMember(FsConferenceData a_room)
        {
            // The server keys its rooms by the DBGuid string; null once that conference is gone.
            return m_server.Switch.Rooms.TryGetValue(a_room.DBGuid.ToString(), out var room) ? room.Members.FirstOrDefault() : null;
        }

        [Fact]
        public void Starts_goes_in_service_when_the_switch_is_up_opens_its_conference_line_and_stops()
        {
            StartInService();
            Assert.True(m_line.IsConferenceLine);
            // The common configuration follows the loaded sofia configuration; the line pushes the conference configuration.
            WaitFor(() => m_server.Switch.Configs.Values.Any(x => x.Contains("acl.conf")) && m_server.Switch.Configs.Values.Any(x => x.Contains("switch.conf")), "the common configuration");
            Assert.Contains(m_server.Switch.Configs.Values, x => x.Contains("conference.conf"));
            // Starting must also have left database messages on the server.
            Assert.NotEmpty(m_server.Switch.DbMessages);

            // Stop yields a Closed state event, after which the line is already closed and the
            // server's session count drops to zero.
            m_pbx.Stop();
            Assert.NotNull(Next(TelEventKind.PbxState, null, e => e.PbxState == Pbx.PbxState.Closed));
            Assert.Equal(Line.LineState.Closed, m_line.SimpleState);
            WaitFor(() => m_server.SessionCount == 0, "the session closed");
        }

        [Fact]
        public void A_booked_room_comes_up_with_its_members_and_callers_join_and_leave_it()
        {
            StartInService();
            var room = BookRoom(out var data);
            Assert.NotNull(room);
            Assert.Equal("Weekly", room.ConferenceRoomData.Subject);
            // A freshly booked room is in Request state until a caller arrives.
            Assert.Equal(enumConferenceRoomStates.Request, room.ConferenceRoomState);
            Assert.Equal(new[] { "+4930111", "+4930222" }, room.ConferenceMembers.Select(m => m.ConferenceMemberData.DisplayName));

            // The caller id +4930111 ties the leg to the first booked member, which becomes
            // Connecting with the Moderator flag from its booking, while the room gains
            // ModeratorPresent and turns Held.
            DialIn(data, "+4930111");
            var moderator = (FsSipPbxConferenceMember)room.ConferenceMembers[0];
            Assert.NotNull(Next(TelEventKind.ConferenceMemberState, moderator, e => moderator.ConferenceMemberState == enumConferenceMemberStates.Connecting));
            Assert.True(moderator.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Moderator));
            Assert.NotNull(Next(TelEventKind.ConferenceRoomState, room, e => room.ConferenceRoomStateFlags.HasFlag(enumConferenceRoomStateFlags.ModeratorPresent)));
            Assert.Equal(enumConferenceRoomStates.Held, room.ConferenceRoomState);

            // The member's leg rings (as on the module's Ringing event), joins and leaves: no channel of it is left.
            var member = (FsSipPbxConferenceMember)room.ConferenceMembers[1];
            string uuid = m_server.Switch.Execute("originate {origination_caller_id_number=+4930222}sofia/conf/200@127.0.0.1 &park()").Substring(4);
            // The uuid is handed to the member before the transfer, so the leg is tied to this
            // member ahead of its join.
            member.OnNewRinging(new global::CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ConferenceMember { uuid = uuid });
            m_server.Switch.Execute($"uuid_transfer {uuid} 'conference:{data.DBGuid}@default' inline");
            Assert.NotNull(Next(TelEventKind.ConferenceMemberState, member, e => member.ConferenceMemberState == enumConferenceMemberStates.Connecting));
            // Killing the leg moves the member to Connected and leaves no channel uuid on it.
            m_server.Switch.Execute("uuid_kill " + uuid);
            Assert.NotNull(Next(TelEventKind.ConferenceMemberState, member, e => member.ConferenceMemberState == enumConferenceMemberStates.Connected));
            Assert.Empty(member.ChannelUuid);

            // The last caller hangs up: the switch's conference ends and so does the room.
            m_server.Switch.Execute("uuid_kill " + SwitchMember(data).Uuid);
            Assert.NotNull(Next(TelEventKind.ConferenceRoomClose, room));
            Assert.Null(m_line.FsFindConferenceRoom(data.CallGuid));
        }

        [Fact]
        public void Member_and_room_actions_change_the_switch_conference_and_come_back_as_their_state()
        {
            StartInService();
            var room = BookRoom(out var data);
            DialIn(data, "+4930111");
            var moderator = (FsSipPbxConferenceMember)room.ConferenceMembers[0];
            Assert.NotNull(Next(TelEventKind.ConferenceMemberState, moderator, e => moderator.ConferenceMemberState == enumConferenceMemberStates.Connecting));

            // Each action carries its own tag. The flag appears only when the switch's event comes
            // back, so the test waits for it before checking the server's member.
            moderator.Mute("mute");
            Assert.NotNull(Next(TelEventKind.ConferenceMemberState, moderator, e => moderator.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Mute)));
            Assert.True(SwitchMember(data).Muted);
            Assert.False(moderator.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Deaf));
            moderator.Deaf("deaf");
            Assert.NotNull(Next(TelEventKind.ConferenceMemberState, moderator, e => moderator.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Deaf)));
            // Mute and Deaf are separate flags: Unmute clears Mute and leaves Deaf set.
            moderator.Unmute("unmute");
            Assert.NotNull(Next(TelEventKind.ConferenceMemberState, moderator, e => !moderator.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Mute)));
            Assert.True(moderator.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Deaf));

            // A member made moderator: the switch flags it, and so does its state.
            DialIn(data, "+4930222");
            var member = (FsSipPbxConferenceMember)room.ConferenceMembers[1];
            Assert.NotNull(Next(TelEventKind.ConferenceMemberState, member, e => member.ConferenceMemberState == enumConferenceMemberStates.Connecting));
            Assert.False(member.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Moderator));
            member.ChangeRole("moderator", "role");
            Assert.NotNull(Next(TelEventKind.ConferenceMemberState, member, e => member.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Moderator)));
            // Finds the server member whose uuid is among the member's channel uuids; Single fails
            // if none or several match.
            Assert.True(m_server.Switch.Rooms[data.DBGuid.ToString()].Members.Single(m => member.ChannelUuid.Contains(m.Uuid)).Moderator);
            member.ChangeRole("member", "member");
            // No event is awaited for the role going back, so the server's moderator flag is
            // polled instead.
            WaitFor(() => !m_server.Switch.Rooms[data.DBGuid.ToString()].Members.Single(m => member.ChannelUuid.Contains(m.Uuid)).Moderator, "the member a member again");

            room.Lock("lock");
            Assert.NotNull(Next(TelEventKind.ConferenceRoomState, room, e => room.ConferenceRoomStateFlags.HasFlag(enumConferenceRoomStateFlags.Locked)));
            // Locking shows up in two places: the room's state flags and the server's room.
            Assert.True(m_server.Switch.Rooms[data.DBGuid.ToString()].Locked);
            room.Unlock("unlock");
            Assert.NotNull(Next(TelEventKind.ConferenceRoomState, room, e => !room.ConferenceRoomStateFlags.HasFlag(enumConferenceRoomStateFlags.Locked)));

            moderator.Kick("kick");
            // Next discards skipped events, so Kicked must arrive before Close, and the server
            // must then hold a remove message naming the room's DBGuid.
            Assert.NotNull(Next(TelEventKind.ConferenceMemberKicked, moderator));
            Assert.NotNull(Next(TelEventKind.ConferenceMemberClose, moderator));
            Assert.Contains(m_server.Switch.DbMessages, x => x.Contains("remove") && x.Contains(data.DBGuid.ToString()));
        }

        [Fact]
        public void The_configuration_dialog_writes_the_registry_configuration_that_start_and_the_installed_lines_read()
        {
            const string key = @"Software\CALBEREL\Telephony\FsSipPbx";
            int port = (int)m_pbx.Properties["FreeSwitchPort"].Value;
            // Port 1 is set so that the start below can only reach the server through the port the
            // dialog writes; EnableRegCfg on makes the registry configuration count.
            m_pbx.Properties["FreeSwitchPort"].Value = 1;
            m_pbx.Properties["EnableRegCfg"].Value = true;
            // Passing false means a missing key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(key))
                    k.SetValue("Host", "192.0.2.1");
                string shownHost = null;
                // ShowConfigDialog blocks in the dialog, and a WinForms timer ticks on that
                // thread's message loop. Each tick looks for the open ConfigDlg, fills it once it
                // is shown and closes it by setting DialogResult to OK.
                using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    // As a user would: the dialog shows the stored host; type the stand-in's address and a line, press OK.
                    timer.Tick += (s, e) =>
                    {
                        var dlg = System.Windows.Forms.Application.OpenForms.OfType<global::CALBEREL.Atlas.Telephony.PBX.FreeSwitch.ConfigDlg>().FirstOrDefault();
                        if (dlg == null)
                            return;
                        shownHost = dlg.txtHost.Text;
                        dlg.txtHost.Text = "127.0.0.1";
                        dlg.txtPort.Text = port.ToString();
                        dlg.txtLineName.Text = "RegConf";
                        dlg.txtLineAddress.Text = "222";
                        dlg.DialogResult = System.Windows.Forms.DialogResult.OK;
                    };
                    timer.Start();
                    m_pbx.ShowConfigDialog(0);
                }
                Assert.Equal("192.0.2.1", shownHost);
                // The dialog's values are now in the registry: exactly one installed line, named
                // as typed.
                Assert.Equal("RegConf", Assert.Single(m_pbx.UpdateInstalledLines()).Name);
                StartInService();

                // With the key gone, no installed lines remain.
                Registry.CurrentUser.DeleteSubKeyTree(key);
                Assert.Empty(m_pbx.UpdateInstalledLines());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void Logging_goes_to_the_pbx_and_event_socket_logs_and_a_reopen_also_rotates_the_switch_log()
        {
            // A unique temp directory keeps log files apart between runs and is removed
            // recursively in finally.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fssippbx-" + Guid.NewGuid().ToString("N"));
            // The test expects Srv_FsSipPbx_1.log and Srv_XCC_1.log to appear in this directory,
            // rather than a file with this exact name.
            m_pbx.Properties["LogFile"].Value = System.IO.Path.Combine(dir, "Srv_PBX_1.log");
            m_pbx.Properties["LogLevel"].Value = (int)enumLogLevel.Debug;
            try
            {
                StartInService();
                // Setting LogCommand acts at once: the switch receives send_sighup and the
                // property falls back to Unknown.
                m_pbx.Properties["LogCommand"].Value = (int)enumLogCommands.Reopen;
                Assert.Contains(m_server.Switch.Commands, c => c.Contains("send_sighup"));
                Assert.Equal((int)enumLogCommands.Unknown, m_pbx.Properties["LogCommand"].Value);
                // Stop runs before the log file is read, and the file must hold the in-service
                // message.
                m_pbx.Stop();
                Assert.Contains("in service", System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "Srv_FsSipPbx_1.log")));
                Assert.True(System.IO.File.Exists(System.IO.Path.Combine(dir, "Srv_XCC_1.log")));
            }
            finally
            {
                m_pbx.Properties["LogFile"].Value = "";
                System.IO.Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void When_the_switch_comes_back_the_pbx_is_in_service_again_and_its_open_line_books_rooms_once()
        {
            StartInService();
            // The same port is reused because the PBX stays configured with it.
            int port = m_server.Port;
            m_server.Stop();
            // Losing the server sends the PBX back to Initial, with a reason in the event text.
            var down = Next(TelEventKind.PbxState, null, e => e.PbxState == Pbx.PbxState.Initial);
            Assert.False(string.IsNullOrEmpty(down?.Text));
            // The PBX reconnects on its own to the new server and reopens its line, with no call
            // from the test.
            m_server = new EventSocketServer(port, "secret");
            m_server.Start();
            Assert.NotNull(Next(TelEventKind.PbxState, null, e => e.PbxState == Pbx.PbxState.InService));
            WaitFor(() => m_line.SimpleState == Line.LineState.Inservice, "the conference line open again");

            BookRoom(out var data);
            // The pause gives any extra booking time to show; the snapshot must hold one room and
            // one member per booked member.
            Thread.Sleep(300);
            Assert.Single(m_line.SnapshotCalls.OfType<FsSipPbxConferenceRoom>());
            Assert.Equal(2, m_line.SnapshotCalls.OfType<FsSipPbxConferenceMember>().Count());
        }
    }
}
