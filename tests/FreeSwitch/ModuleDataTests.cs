/*
 * Sends database messages through the session's leg control and checks what the module returns as
 * events. One test covers a stored conference with its members and the events of the switch
 * conference it names. The other covers a line's one-number settings and forwardings. Each test
 * starts the server and the session and requires the connection to be up. Handlers and lines are
 * removed in finally, so their events stop once the test ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using Xunit;

namespace Tests.FreeSwitch
{
    /// <summary>The module's data through the session and the stand-in: conference events and a line's one-number and forwarding data.</summary>
    public partial class SessionControlTests
    {
        /// <summary>
        /// Takes events until one is a T that matches, discarding the others, and returns null on
        /// timeout so the caller can assert NotNull.
        /// </summary>
        private static T NextOf<T>(BlockingCollection<SessionConferenceEventArgs> a_events, Func<T, bool> a_match) where T : SessionConferenceEventArgs
        {
            while (a_events.TryTake(out var e, Wait))
                if (e is T t && a_match(t))
                    return t;
            return null;
        }

        [Fact]
        public void A_stored_conference_and_what_happens_in_its_switch_conference_reach_the_session_as_conference_events()
        {
            var server = StartServer();
            StartSession();
            Assert.True(NextConnection()?.IsUp);
            var events = new BlockingCollection<SessionConferenceEventArgs>();
            EventHandler<SessionConferenceEventArgs> handler = (s, e) => events.Add(e);
            // The handler is kept in a variable so the finally block can remove the same delegate.
            m_session.ConferenceSessionEvent += handler;
            try
            {
                string room = Guid.NewGuid().ToString(), callGuid = Guid.NewGuid().ToString();
                string moderator = Guid.NewGuid().ToString(), member = Guid.NewGuid().ToString();
                // The conference's guid is callGuid and its name is the room. The moderator is
                // known by the caller number +4930111, and the other member by an email address.
                var create = new dbApiCmd
                {
                    action = CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Action.@new,
                    Items = new Conference[]
                    {
                        new Conference
                        {
                            guid = callGuid, name = room, subject = "Weekly", language = Language.de, flags = ConferenceFlags.Locked,
                            members = new[]
                            {
                                new ConferenceMember { name = moderator, guid = Guid.NewGuid().ToString(), type = Role.moderator, fromHeaders = new[] { "+4930111" } },
                                new ConferenceMember { name = member, type = Role.member, emailAddresses = new[] { "a@example.org" } },
                            },
                        },
                    },
                };
                Assert.True(m_session.LegControl.SendCalberelDbMessage(create));

                var init = NextOf<SessionConferenceEventArgs>(events, e => e.EventType == ConfSessionEventType.Init);
                Assert.NotNull(init);
                // Init carries the whole conference, so it is the base event type and not a member
                // event.
                Assert.IsNotType<SessionConfMemberEvent>(init);
                Assert.Equal(callGuid, init.ConferenceData.guid);
                Assert.Equal(Language.de, init.ConferenceData.language);
                Assert.Equal(ConferenceFlags.Locked, init.ConferenceData.flags);
                Assert.Equal(2, init.ConferenceData.members.Length);
                Assert.Equal(Role.moderator, init.ConferenceData.members[0].type);
                Assert.Equal(Role.member, init.ConferenceData.members[1].type);
                Assert.All(init.ConferenceData.members, m => Assert.Equal(Result.Ok, m.result));
                Assert.Equal(new[] { "a@example.org" }, init.ConferenceData.members[1].emailAddresses);

                // The moderator dials in (known by the caller's number) and joins the switch's conference.
                string uuid = server.Switch.Execute("originate {origination_caller_id_number=+4930111}sofia/conf/200@127.0.0.1 &park()").Substring(4);
                Assert.StartsWith("+OK", server.Switch.Execute($"uuid_transfer {uuid} 'conference:{room}@default' inline"));
                // The first join raises a New event for the conference itself before the member's
                // Added.
                Assert.NotNull(NextOf<SessionConferenceEventArgs>(events, e => e.EventType == ConfSessionEventType.New && !(e is SessionConfMemberEvent)));
                var added = NextOf<SessionConfMemberEvent>(events, e => e.EventType == ConfSessionEventType.Added);
                Assert.NotNull(added);
                var joined = Assert.Single(added.ConferenceData.members);
                Assert.Equal(moderator, joined.name);
                Assert.Equal(uuid, joined.uuid);
                // A moderator joins with speak, hear and moderator set.
                Assert.Equal(ConfMemberFlags.speak | ConfMemberFlags.hear | ConfMemberFlags.moderator, joined.property.flags);

                // The mute addresses the member by the id from the Added event and clears only
                // speak, leaving hear set.
                m_session.LegControl.ConferenceMuteMember(room, new List<string> { joined.id });
                var muted = NextOf<SessionConfMemberEvent>(events, e => e.EventType == ConfSessionEventType.Change);
                Assert.False(muted.ConferenceData.members[0].property.flags.HasFlag(ConfMemberFlags.speak));
                Assert.True(muted.ConferenceData.members[0].property.flags.HasFlag(ConfMemberFlags.hear));

                m_session.LegControl.ConferenceLock(room);
                var locked = NextOf<SessionConferenceEventArgs>(events, e => e.EventType == ConfSessionEventType.Change && !(e is SessionConfMemberEvent));
                Assert.Equal(Locked.Locked, locked.ConferenceData.locked);

                // Removing the only member raises Kicked for it and then Delete for the room.
                m_session.LegControl.ConferenceRemoveMember(room, new List<string> { joined.id }, true);
                Assert.Equal(moderator, NextOf<SessionConfMemberEvent>(events, e => e.EventType == ConfSessionEventType.Kicked)?.ConferenceData.members[0].name);
                Assert.Equal(room, NextOf<SessionConferenceEventArgs>(events, e => e.EventType == ConfSessionEventType.Delete)?.ConferenceData.name);
            }
            finally
            {
                m_session.ConferenceSessionEvent -= handler;
            }
        }

        [Fact]
        public void A_lines_one_number_settings_and_forwardings_come_back_from_the_module_as_written()
        {
            StartServer();
            StartSession();
            Assert.True(NextConnection()?.IsUp);
            const string line = "trunk;+4930222";
            var events = new BlockingCollection<LineBaseEventArgs>();
            // Registers the line under gateway;number; its events are queued until DeleteLine in
            // finally.
            m_session.AddLine(line, (s, e) => events.Add(e));
            try
            {
                var set = FsXmlLibOneNumber.GetCommandObjectSetFmcNumber("trunk", "+4930222");
                var gw = (FmcGw)set.Items[0];
                gw.inPrefix = "0";
                // The command already names gateway and line, so only the FMC user's fields are
                // filled here.
                gw.FmcUser.isActive = true;
                gw.FmcUser.fmcNumber = "+491701234";
                gw.FmcUser.followMe = FollowMe.eOn;
                // Extended parameters are written as name=value; pairs, turned into the param
                // array, and read back below through the dictionary helper.
                gw.FmcUser.param = "OutboundFmcNumber=+491709999;BypassMedia=true;".StringToFmcGwFmcUserParamArray();
                Assert.True(m_session.LegControl.SendCalberelDbMessage(set));

                LineFmcNumberEventArgs number = null;
                // Skips other line events until an FMC number event arrives or the wait ends.
                while (number == null && events.TryTake(out var e, Wait))
                    number = e as LineFmcNumberEventArgs;
                Assert.NotNull(number);
                Assert.Equal("trunk", number.GatewayName);
                // changed comes back set even though the test never set it.
                Assert.True(number.FmcData.FmcUser.changed);
                Assert.True(number.FmcData.FmcUser.isActive);
                Assert.Equal("+491701234", number.FmcData.FmcUser.fmcNumber);
                Assert.Equal(FollowMe.eOn, number.FmcData.FmcUser.followMe);
                Assert.Equal("0", number.FmcData.inPrefix);
                var extended = FsXmlLibOneNumber.FmcGwFmcUserParamArrayToDictionary(number.FmcData.FmcUser.param);
                Assert.Equal("+491709999", extended["OutboundFmcNumber"]);
                Assert.Equal("true", extended["BypassMedia"]);

                // Two forwardings for the same line: always to an external number together with
                // voicemail, and no-answer to internal 12 with time 20.
                var forwardings = FsXmlLibForwarding.GetCommandObjectSetForwarding(new[]
                {
                    new FmcForwarding { gwName = "trunk", lineName = "+4930222", type = ForwardingType.Always, numberExt = "+4989123",
                        state = ForwardState.EnabledExternal | ForwardState.ForwardToVoiceMail },
                    new FmcForwarding { gwName = "trunk", lineName = "+4930222", type = ForwardingType.NoAnswer, numberInt = "12", time = 20,
                        state = ForwardState.EnabledInternal },
                });
                Assert.True(m_session.LegControl.SendCalberelDbMessage(forwardings));

                LineFmcForwardingEventArgs forwarding = null;
                while (forwarding == null && events.TryTake(out var e, Wait))
                    forwarding = e as LineFmcForwardingEventArgs;
                Assert.NotNull(forwarding);
                // Items are sorted by type so the assertions don't depend on the order of the
                // reply.
                var items = forwarding.ForwardData.Items.Cast<FmcForwarding>().OrderBy(f => f.type).ToList();
                Assert.Equal(2, items.Count);
                Assert.Equal(ForwardingType.Always, items[0].type);
                Assert.Equal(ForwardingType.NoAnswer, items[1].type);
                Assert.Equal(ForwardState.EnabledExternal | ForwardState.ForwardToVoiceMail, items[0].state);
                Assert.Equal("+4989123", items[0].numberExt);
                Assert.Equal(20, items[1].time);
                Assert.Equal(ForwardState.EnabledInternal, items[1].state);
            }
            finally
            {
                m_session.DeleteLine(line);
            }
        }
    }
}
