/*
 * Mirrors one conference room from the switch as a room call, keeping its state, flags, data and
 * member list in step with switch events and forwarding client requests back to the switch. Switch
 * events enter through the internal On* methods. Each handler, apart from OnFloorChange, locks
 * SyncRoot and wraps its work in BeginStateChange and EndStateChange before firing room or member
 * events. Client requests report success at once, then send commands through SessionControl's
 * LegControl or the owning FsSipPbxLine. InitNewRoom must run first, since it sets the log and the
 * timed-close settings. Two timers, disposed in OnDelete and OnDeinit, close the room after the
 * moderator leaves or after the planned end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Timers = System.Timers;
using System.Threading;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using System.Linq;
using static CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ConferenceHelper;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;

namespace CALBEREL.Atlas.Telephony.PBX 
{
    using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
    using LogPrio = CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log.Log.Prio;

    /// <summary>
    /// XCC side representations of a sip conference room session
    /// </summary>
    public sealed class FsSipPbxConferenceRoom : ConferenceRoomCall 
    {
        #region Properties
        /// <summary>
        /// Set only by Close and never cleared here. The Deleted branch of OnConferenceMember reads
        /// it, so that hang-ups caused by closing the room do not arm the moderator-has-left timer
        /// again or announce a moderator departure.
        /// </summary>
        bool m_conferenceIsClosed = false;
        /// <summary>
        /// Read once from the line properties in InitNewRoom. OnInit builds the expected-end timer
        /// only when this is true and the planned duration is positive.
        /// </summary>
        bool m_haveExpectedEnd = false;
        /// <summary>
        /// Decides what OnExpectedStopTimeTimer does while members are still live. When true, the
        /// switch is asked to close the room. When false, the check keeps repeating until every
        /// member is terminated.
        /// </summary>
        bool m_forceExpectedEnd = false;
        /// <summary>
        /// Re-check period in ms that the expected-end timer switches to after its first firing. It
        /// stays 0 until InitNewRoom has run.
        /// </summary>
        int m_checkExpectedEndInterval = 0;
        /// <summary>
        /// Created lazily the first time the last moderator leaves with a positive timeout, then
        /// reused with a new Interval on each later departure. An Added event for a moderator stops
        /// it, and OnDelete or OnDeinit dispose it.
        /// </summary>
        System.Timers.Timer m_moderatorHasLeftTimer = null;
        /// <summary>
        /// Created in OnInit only for a positive planned duration. It keeps the default auto-reset
        /// of System.Timers.Timer, so it fires repeatedly until OnExpectedStopTimeTimer stops it.
        /// </summary>
        System.Timers.Timer m_closeAfterExpectedEndTime = null;
        /// <summary>
        /// Every method in this class logs through this property, so InitNewRoom must assign it
        /// before any event handler or request method is called.
        /// </summary>
        XccLineLog Log { get; set; }

        /// <summary>
        /// Written once in OnInit through VerifyGatewayName, so it is either empty or starts with
        /// "GW_".
        /// </summary>
        public string GatewayName { get; private set; }

        /// <summary>
        /// Returns 'this.Line' as FsSipPbxLine or null if (this.Line is not FsSipPbxLine);
        /// Needed because Line-Property can not be overridden in .net
        /// </summary>
        internal FsSipPbxLine XccLine
        {
            get
            {
                return Line as FsSipPbxLine;
            }
        }

        #endregion

        #region Constructor
        /// <summary>
        /// Must run before any other member of the room is used. It stores the log and reads three
        /// line properties with direct casts, so a property value of another type than bool or int
        /// throws InvalidCastException here, before the room is initialised.
        /// </summary>
        internal void InitNewRoom(XccLineLog a_log)
        {
            Log = a_log;
            Log.Write(FileInfo(), LogPrio.Debug, "InitNewRoom");
            // Both flags are fixed for the room's lifetime. Changing the line properties later has
            // no effect on a room that is already initialised.
            m_haveExpectedEnd = ((bool)(this.Line.Properties["ConferenceCloseExpectedStopTime"].Value));
            m_forceExpectedEnd = ((bool)(this.Line.Properties["ConferenceForceTimedClose"].Value));
            // The interval property is in minutes; 5 gives 300000 ms.
            m_checkExpectedEndInterval = ((((int)(this.Line.Properties["ConferenceCloseExpectedStopTimeCheckInterval"].Value)) * 60) * 1000); // in ms
        }

        /// <summary>
        /// Teardown path that disposes whichever timers exist. The empty catch means a failure
        /// while logging or disposing never escapes from deinitialisation.
        /// </summary>
        protected override void OnDeinit()
        {
            try
            {
                Log.Write(FileInfo(), LogPrio.Trace, "OnDeinit: Disposing members");
                // Each timer stays null if the room never had a positive expected end or never
                // lost its last moderator, hence the separate null checks.
                if (m_moderatorHasLeftTimer != null)
                {
                    m_moderatorHasLeftTimer.Dispose();
                }
                if (m_closeAfterExpectedEndTime != null)
                {
                    m_closeAfterExpectedEndTime.Dispose();
                }
            }
            catch
            {                
            }
        }
        #endregion

        #region Session-events
        /// <summary>
        /// Builds the room from the switch's first full description. It counts the room at the PBX,
        /// fills an InitData with names, guids, language, pins and dial-in addresses, and calls
        /// InitRoom. In one state change it then fires Request, adds the idle members with the
        /// moderator first, fires the final state and the room data, and finally starts the
        /// expected-end timer. A null conference is only logged.
        /// </summary>
        internal void OnInit(FreeSwitchXmlLib.Conference a_conference)
        {
            if (a_conference == null)
            {
                Log.Write(FileInfo(), LogPrio.Error, "a_conference is null!");
                return;
            }

            // Both times are ticks, and the hh:mm:ss format shows only the hours, minutes and
            // seconds of each TimeSpan, without days. For example, 36000000000 ticks prints as
            // "01:00:00".
            Log.Write(FileInfo(), LogPrio.Trace, "ConferenceRoom OnInit\r\n\tSubject: {0}\r\n\tGuid: {1}\r\n\tDB Guid/Name: {2}\r\n\tStart Time: {3}\r\n\tEnd Time: {4}",
              a_conference.subject,
              a_conference.guid,
              a_conference.name,
              TimeSpan.FromTicks(a_conference.startTime).ToString("hh\\:mm\\:ss"),
              TimeSpan.FromTicks(a_conference.endTime).ToString("hh\\:mm\\:ss"));

            // Counted before the lock is taken and before any of the data below is checked.
            // OnDelete makes the matching decrement for the room.
            XccLine.FsSipPbx.IncrementConferenceRoomsCount();

            // The lock is held across InitRoom, member creation and timer setup, so member events,
            // which lock the same SyncRoot, cannot interleave with initialisation.
            using (TimedLock.Lock(SyncRoot))
            {
                ConferenceRoomData.InitData roomData = new ConferenceRoomData.InitData(true);

                roomData.RecordPath = a_conference.recordingPath;
                roomData.Name = a_conference.name;
                Guid cafGuid;
                // DBGuid is set only when the conference name parses as a guid; otherwise it keeps
                // the InitData default. The cafGuid variable is reused for the service id below.
                if (Guid.TryParse(a_conference.name, out cafGuid))
                {
                    roomData.DBGuid = cafGuid;
                }
                // The language enum is turned into its string form by the XML library helper
                // rather than by ToString here.
                roomData.Language = FsXmlLibConference.LanguageToString(a_conference.language);
                roomData.Subject = a_conference.subject;
                roomData.GroupName = a_conference.groupName;
                // A cnoServiceId that is not a guid leaves CnoServiceId unset. That makes
                // GetValueOrDefault return Guid.Empty below, so the dial-in numbers are not
                // canonically formatted.
                if (Guid.TryParse(a_conference.cnoServiceId, out cafGuid))
                {
                    roomData.CnoServiceId = cafGuid;
                }
                // For example, the profile name "abc" becomes "GW_abc", "GW_abc" stays as it is,
                // and a null or empty name becomes "".
                GatewayName = VerifyGatewayName(a_conference.profileName);
                // Both PINs are copied verbatim. TryInitConferenceMemberData later copies
                // ConferenceRoomData.Pin into each member it builds.
                roomData.ModeratorPin = a_conference.moderatorPassword;
                roomData.Pin = a_conference.memberPassword;

                // Declared outside the try because the member ordering below also uses it. If the
                // search or parsing throws before it is assigned, it stays null and no member is
                // moved to the front.
                FreeSwitchXmlLib.ConferenceMember moderator = null;
                try
                {
                    // Only a moderator without an error result supplies dial-in data. A failure
                    // while parsing or formatting numbers is logged, and the room is still
                    // initialised without addresses.
                    moderator = a_conference.members.FirstOrDefault((m) => m.type == FreeSwitchXmlLib.Role.Moderator && m.result != FreeSwitchXmlLib.Result.Error);
                    if (moderator != null)
                    {
                        // Both sources go through the same parser and give lists of string pairs.
                        // The first item is the number that is matched and reformatted below; the
                        // second item is carried along unchanged.
                        List<(string, string)> alternativeDialInNumbers = FsConferenceData.FsConferenceMemberData.ParseDialInNumbers(moderator.alternativeDialInData);
                        List<(string, string)> dialInNumbers = FsConferenceData.FsConferenceMemberData.ParseDialInNumbers(moderator.toHeader);

                        // The null-conditional makes a null list compare as not greater than zero,
                        // so a missing to-header skips formatting.
                        if (dialInNumbers?.Count > 0)
                        {
                            // Canonical formatting needs a parsed service id; when
                            // a_conference.cnoServiceId is not a Guid the raw numbers are kept.
                            if (roomData.CnoServiceId.GetValueOrDefault() == Guid.Empty)
                            {
                                Log.Write(FileInfo(), LogPrio.Error, "Could not get the canonical format of the to-headers cnoId:[{0}]!", roomData.CnoServiceId);
                            }
                            else
                            {
                                // GetCnoService falls back to a shared instance when the callback
                                // gives nothing, so this is normally non-null. If creating the
                                // fallback throws, the outer catch logs it and the room is
                                // initialised without addresses.
                                CnoServiceClass cnoServiceClass = GetCnoService(roomData.CnoServiceId.GetValueOrDefault());
                                // Only the first three arguments are used by the format; the
                                // length arguments are ignored. For country 49, area 89 and home
                                // 1234 this gives "+49891234".
                                string flat = string.Format("+{0}{1}{2}",
                                  cnoServiceClass.CountryCode,
                                  cnoServiceClass.AreaCode,
                                  cnoServiceClass.HomeNumber,
                                  cnoServiceClass.CountryCode.Length,
                                  cnoServiceClass.AreaCode.Length,
                                  cnoServiceClass.HomeNumber.Length);

                                // Projects every pair through the lambda and replaces
                                // dialInNumbers, keeping the list order and each second item.
                                dialInNumbers = dialInNumbers.Select(it =>
                                {
                                    // A number gets the "+49(89)1234-55" form only when it extends
                                    // the flat prefix, as "+4989123455" does. An exact match or
                                    // any other number is left as it is.
                                    if (!it.Item1.StartsWith(flat) || it.Item1.Length <= flat.Length)
                                    {
                                        return it;
                                    }
                                    // Traced with flat "+49891234" and number "+4989123455": the
                                    // suffix after the flat prefix is "55", giving
                                    // "+49(89)1234-55".
                                    string newCanonical = string.Format("+{0}({1}){2}-{3}", cnoServiceClass.CountryCode, cnoServiceClass.AreaCode, cnoServiceClass.HomeNumber, it.Item1.Substring(flat.Length));
                                    Log.Write(FileInfo(), LogPrio.Trace, "Dial In Number: Canonical:{0}", newCanonical);
                                    return (newCanonical, it.Item2);
                                }).ToList();
                            }
                        }

                        // Each entry is the number, its second item and an int of
                        // AddressDisplayFlags bits.
                        List<(string, string, int)> addresses = new List<(string, string, int)>();
                        // Only the first group of addresses gets the Day display flag: the
                        // alternative numbers if any, otherwise the switch dial-in numbers. The
                        // dial-in numbers always also carry XCal.
                        int flagDisplay = (int)FsConferenceData.FsConferenceRoomData.AddressDisplayFlags.Day;

                        if (alternativeDialInNumbers?.Count > 0)
                        {
                            // For example, two alternative numbers and one dial-in number give the
                            // flags Day, Day and XCal, with no Day on the dial-in number.
                            alternativeDialInNumbers.ForEach((x) => { addresses.Add((x.Item1, x.Item2, flagDisplay)); });
                            flagDisplay = (int)FsConferenceData.FsConferenceRoomData.AddressDisplayFlags.None;
                            Log.Write(FileInfo(), LogPrio.Debug, "Set alternative dial in data!");
                        }
                        if (dialInNumbers?.Count > 0)
                        {
                            dialInNumbers.ForEach((x) => { addresses.Add((x.Item1, x.Item2, flagDisplay | (int)FsConferenceData.FsConferenceRoomData.AddressDisplayFlags.XCal)); });
                        }
                        // Assigned only when a usable moderator exists and nothing above threw.
                        // Otherwise Addresses keeps whatever InitData holds by default.
                        roomData.Addresses = addresses;
                    }
                }
                catch (Exception e)
                {
                    // The exception is logged and not rethrown, so InitRoom still runs with every
                    // field that was set before the failure.
                    Log.Write(FileInfo(), e);
                }

                // The room data is set before any state event, so the events fired below already
                // carry the room's names and guids.
                InitRoom(roomData);

                //As the joining-events are provocated in random order the moderator is put in front prior to spawn the events
                List<Tuple<FreeSwitchXmlLib.ConferenceMember, int>> members = new List<Tuple<FreeSwitchXmlLib.ConferenceMember, int>>();
                // The counter records each member's position in the switch list and becomes its
                // initial sort index. For members A, M and B, with M the moderator, the list
                // becomes (M,1), (A,0), (B,2), so M is processed first but keeps index 1.
                int counter = 0;
                foreach (FreeSwitchXmlLib.ConferenceMember cm in a_conference.members)
                {
                    // This is a reference comparison, so only the one moderator chosen above moves
                    // to the front. Any other moderator stays in list order.
                    if (cm == moderator)
                    {
                        members.Insert(0, System.Tuple.Create(cm, counter++));
                    }
                    else
                    {
                        members.Add(System.Tuple.Create(cm, counter++));
                    }
                }

                // The finally block below makes sure EndStateChange runs even when firing an event
                // throws, so the state-change bracket is always closed.
                BeginStateChange();
                try
                {
                    // Starts empty; only InitiallyLocked can be added here, taken from the
                    // switch's Locked bit.
                    enumConferenceRoomStateFlags flags = 0;
                    if ((a_conference.flags & ConferenceFlags.Locked) != 0)
                    {
                        flags |= enumConferenceRoomStateFlags.InitiallyLocked;
                    }

                    enumConferenceRoomStates state = enumConferenceRoomStates.Request;
                    // Request is fired with no caps before any member exists. The final state and
                    // caps follow once the members are added.
                    FireOnConferenceRoomState(state, flags, enumConferenceRoomCaps.None);

                    foreach (Tuple<FreeSwitchXmlLib.ConferenceMember, int> t in members)
                    {
                        FreeSwitchXmlLib.ConferenceMember cm = t.Item1;

                        // Members with an error result still took a counter value above, so the
                        // members after them keep their original sort index.
                        if (cm.result == FreeSwitchXmlLib.Result.Error)
                        {
                            Log.Write(FileInfo(), LogPrio.Warning, "Member is buggy and will ignored!\r\n\t\tMessage: {0}\r\n\t\tType: {1}\r\n\t\tXMPP: {2}\r\n\t\tDialinId: {3}\r\n\t\tDisplay Name: {4}\r\n\t\tGuid: {5}\r\n\t\tDB Guid/Name: {6}",
                                cm.message,
                                cm.type,
                                cm.xmppAddress,
                                cm.dialinId,
                                cm.displayName,
                                cm.guid,
                                cm.name);
                            continue;
                        }

                        try
                        {
                            // Members with neither a from-header nor a dial-in id are skipped,
                            // since GetIdleMember matches rejoining callers by from-number.
                            if ((cm.fromHeaders != null && cm.fromHeaders.Count() > 0) || !string.IsNullOrEmpty(cm.dialinId))
                            {
                                // t.Item2 is the position in the switch list and becomes the
                                // member's initial sort index.
                                AddIdleMember(cm, t.Item2);
                            }
                            else
                            {
                                Log.Write(FileInfo(), LogPrio.Warning, "Ignore Member, because the calling numbers are empty\r\n\t\tType: {0}\r\n\t\tXMPP: {1}\r\n\t\tDialinId: {2}\r\n\t\tDisplay Name: {3}\r\n\t\tGuid: {4}\r\n\t\tDB Guid/Name: {5}",
                                    cm.type,
                                    cm.xmppAddress,
                                    cm.dialinId,
                                    cm.displayName,
                                    cm.guid,
                                    cm.name);
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure for one member is logged and the loop goes on, so one bad
                            // entry does not stop the rest from being added.
                            Log.Write(FileInfo(), e);
                        }
                    }

                    // The room first goes to Request and then, after the members are added, to
                    // ModeratorPresent only when the switch flags a moderator. The second state
                    // change also carries the ModeratorPresent capability.
                    if ((a_conference.flags & ConferenceFlags.HasModerator) != 0)
                    {
                        state = enumConferenceRoomStates.ModeratorPresent;
                    }
                    FireOnConferenceRoomState(state, flags, enumConferenceRoomCaps.ModeratorPresent);
                    // The room data is fired again after the members, so listeners receive the
                    // final addresses and names together with the completed state.
                    FireOnConferenceRoomData(roomData, null, true);
                }
                catch (Exception e)
                {
                    Log.Write(FileInfo(), e);
                }
                finally
                {
                    // True is passed unconditionally, so this path always reports a change.
                    EndStateChange(true);
                }

                // Stays 0 when no expected end is configured; in that case no timer is created.
                int expEnd = 0;
                if (m_haveExpectedEnd)
                {
                    // endTime and startTime are in ticks, and dividing by 10000 gives ms. For
                    // example, a one-hour room is 36000000000 ticks, giving 3600000 ms. An end at
                    // or before the start gives no timer. A span over about 24.8 days overflows
                    // the int cast.
                    if ((expEnd = (int)((a_conference.endTime - a_conference.startTime) / 10000)) > 0)
                    {
                        // Both properties are minutes. With 10 and 15 the timer fires 25 * 60000 =
                        // 1500000 ms after the planned duration, measured from now and not from
                        // the start time.
                        int meAddTime = ((int)(this.XccLine.Properties["ConferenceActivationDeltaPre"].Value) + (int)(this.XccLine.Properties["ConferenceExpectedEndTimeout"].Value)) * 60 * 1000;
                        Log.Write(FileInfo(), LogPrio.Trace, string.Format("duration:[{0}ms] add time:[{1}ms] together:[{2}ms]", expEnd, meAddTime, expEnd + meAddTime));
                        // System.Timers.Timer raises Elapsed on a thread-pool thread, so
                        // OnExpectedStopTimeTimer runs outside the SyncRoot lock held here.
                        m_closeAfterExpectedEndTime = new System.Timers.Timer(expEnd + meAddTime);
                        m_closeAfterExpectedEndTime.Elapsed += OnExpectedStopTimeTimer;
                        m_closeAfterExpectedEndTime.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Shared by every room in the process and never reset, so once created the same fallback
        /// instance serves all later lookups.
        /// </summary>
        static CnoServiceClass m_cnoServiceFallback = null;
        /// <summary>
        /// The callback result is awaited for at most 20 s. On timeout, exception or no callback, a
        /// process-wide fallback instance is used and is created only once. The static field is not
        /// synchronised, so concurrent first calls can each create one.
        /// </summary>
        CnoServiceClass GetCnoService(Guid a_guid)
        {
            CnoServiceClass service = null;
            // Without an FsSipPbx owner the callback path is skipped and the fallback is used
            // directly.
            FsSipPbx xpbx = this.Line.Pbx as FsSipPbx;
            if (xpbx != null)
            {
                try
                {
                    // Copied to a local so the null check and the call use the same delegate.
                    Func<Guid, System.Threading.Tasks.Task<CnoServiceClass>> callback = xpbx.CnoServiceCallback;
                    if (callback != null)
                    {
                        var t = callback(a_guid);
                        // Wait blocks the calling thread, which in OnInit holds the room lock, for
                        // up to 20 s. A task that faults makes Wait throw an AggregateException,
                        // which the catch logs. A null task or a timeout leaves service null.
                        if (t != null && t.Wait(TimeSpan.FromSeconds(20)))
                        {
                            // A completed task whose result is null also leads to the fallback
                            // below.
                            service = t.Result;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Write(FileInfo(), e);
                }
            }
            if (service == null)
            {
                service = m_cnoServiceFallback;
                if (service == null)
                {
                    // The instance is created on the MTA so the single-threaded server is not
                    // accessed directly, and registry storage is turned off.
                    service = TelServices.InvokeOnMTA(() => new CnoServiceClass()); //the server is single threaded, thus we are not allowed to access it directly
                    // Set before the instance is stored in the shared field, so any caller that
                    // reads the field gets it with registry storage already off.
                    service.DisableRegistryStorage = true;
                    m_cnoServiceFallback = service;
                }
            }
            return service;
        }

        /// <summary>
        /// Handles the switch reporting the conference as started. In one state change the room
        /// goes to Held with the BarHalfStartStopConference cap, while the current state flags are
        /// kept as they are. Unlike OnInit and OnDelete, it takes a plain lock on SyncRoot.
        /// </summary>
        internal void OnNew(FreeSwitchXmlLib.Conference a_conference)
        {
            if (a_conference == null)
            {
                Log.Write(FileInfo(), LogPrio.Error, "a_conference is null!");
                return;
            }

            Log.Write(FileInfo(), LogPrio.Trace, "ConferenceRoom OnNew\r\n\tSubject: {0}\r\n\tGuid: {1}\r\n\tDB Guid/Name: {2}\r\n\tStart Time: {3}\r\n\tEnd Time: {4}",
              a_conference.subject,
              a_conference.guid,
              a_conference.name,
              TimeSpan.FromTicks(a_conference.startTime).ToString("hh\\:mm\\:ss"),
              TimeSpan.FromTicks(a_conference.endTime).ToString("hh\\:mm\\:ss"));

            lock (SyncRoot)
            {
                BeginStateChange();
                try
                {
                    enumConferenceRoomCaps caps = enumConferenceRoomCaps.BarHalfStartStopConference;
                    // The current flags are carried forward unchanged; only the state and caps
                    // change in this event.
                    enumConferenceRoomStateFlags flags = ConferenceRoomStateFlags;

                    FireOnConferenceRoomState(enumConferenceRoomStates.Held, flags, caps);
                }
                catch (Exception e)
                {
                    Log.Write(FileInfo(), e);
                }
                finally
                {
                    EndStateChange(true);
                }
            }
        }

        /// <summary>
        /// Applies a switch change to the lock and recording flags and may drop Held back to
        /// Request. It then fires one state event with the result while keeping the current caps. A
        /// null conference is only logged.
        /// </summary>
        internal void OnChange(FreeSwitchXmlLib.Conference a_conference)
        {
            if (a_conference == null)
            {
                Log.Write(FileInfo(), LogPrio.Error, "a_conference is null!");
                return;
            }

            Log.Write(FileInfo(), LogPrio.Trace, "ConferenceRoom OnChange\r\n\tSubject: {0}\r\n\tGuid: {1}\r\n\tDB Guid/Name: {2}\r\n\tStart Time: {3}\r\n\tEnd Time: {4}",
              a_conference.subject,
              a_conference.guid,
              a_conference.name,
              TimeSpan.FromTicks(a_conference.startTime).ToString("hh\\:mm\\:ss"),
              TimeSpan.FromTicks(a_conference.endTime).ToString("hh\\:mm\\:ss"));

            lock (SyncRoot)
            {
                BeginStateChange();
                try
                {
                    // This is a working copy of the flags; nothing changes on the room until
                    // FireOnConferenceRoomState below.
                    enumConferenceRoomStateFlags stateFlags = ConferenceRoomStateFlags;

                    // The lock flag follows the switch's locked value in both directions.
                    if (stateFlags.HasFlag(enumConferenceRoomStateFlags.Locked) && a_conference.locked != FreeSwitchXmlLib.Locked.Locked)
                    {
                        stateFlags &= ~enumConferenceRoomStateFlags.Locked;
                    }
                    else if (!stateFlags.HasFlag(enumConferenceRoomStateFlags.Locked) && a_conference.locked == FreeSwitchXmlLib.Locked.Locked)
                    {
                        stateFlags |= enumConferenceRoomStateFlags.Locked;
                    }

                    // Recording flags form a small state machine: Inactive sets the flag,
                    // Terminated clears it together with Paused, and Paused and Resumed only act
                    // while the flag is set. Any other combination leaves the flags unchanged and
                    // is logged.
                    if (!stateFlags.HasFlag(enumConferenceRoomStateFlags.InactiveConferenceRecording) && a_conference.recordingType == FreeSwitchXmlLib.RecordingActionType.Inactive)
                    {
                        stateFlags |= enumConferenceRoomStateFlags.InactiveConferenceRecording;
                    }
                    else if (stateFlags.HasFlag(enumConferenceRoomStateFlags.InactiveConferenceRecording) && a_conference.recordingType == FreeSwitchXmlLib.RecordingActionType.Terminated)
                    {
                        stateFlags &= ~(enumConferenceRoomStateFlags.InactiveConferenceRecording | enumConferenceRoomStateFlags.ConferenceRecordingIsPaused);
                    }
                    else if (stateFlags.HasFlag(enumConferenceRoomStateFlags.InactiveConferenceRecording) && a_conference.recordingType == FreeSwitchXmlLib.RecordingActionType.Paused)
                    {
                        stateFlags |= enumConferenceRoomStateFlags.ConferenceRecordingIsPaused;
                    }
                    else if (stateFlags.HasFlag(enumConferenceRoomStateFlags.InactiveConferenceRecording) && a_conference.recordingType == FreeSwitchXmlLib.RecordingActionType.Resumed)
                    {
                        stateFlags &= ~enumConferenceRoomStateFlags.ConferenceRecordingIsPaused;
                    }
                    else
                    {
                        Log.Write(FileInfo(), LogPrio.Warning, "The actual ConferenceStateFlags:[{0}] state in combination with the RecordingActionType:[{1}] will ignored", stateFlags, a_conference.recordingType);
                    }

                    // The state changes only in the Held case below; otherwise the current state
                    // is fired again with the new flags.
                    enumConferenceRoomStates state = ConferenceRoomState;

                    // A held room that the switch reports as inactive falls back to Request.
                    if (ConferenceRoomState == enumConferenceRoomStates.Held && !a_conference.isActive)
                    {
                        state = enumConferenceRoomStates.Request;
                    }
                    // Fired even when neither flags nor state changed, and EndStateChange(true)
                    // then reports a change as well.
                    FireOnConferenceRoomState(state, stateFlags, ConferenceRoomCaps);
                }
                catch (Exception e)
                {
                    Log.Write(FileInfo(), e);
                }
                finally
                {
                    EndStateChange(true);
                }
            }
        }

        /// <summary>
        /// Handles the switch dropping its moderator while the room is in ModeratorPresent. It
        /// fires Request with the current flags and caps and marks the moderator member Hidden. A
        /// null conference is only logged.
        /// </summary>
        internal void OnHiddenChange(FreeSwitchXmlLib.Conference a_conference)
        {
            if (a_conference == null)
            {
                Log.Write(FileInfo(), LogPrio.Error, "a_conference is null!");
                return;
            }

            lock (SyncRoot)
            {
                // Stays false on every other path, including an exception before it is set, so
                // EndStateChange then reports no change.
                bool stateIsChanged = false;
                BeginStateChange();
                try
                {
                    enumConferenceRoomStateFlags stateFlags = ConferenceRoomStateFlags;
                    enumConferenceRoomStates state = ConferenceRoomState;


                    // Only a drop of ModeratorPresent is handled. The member carrying the
                    // moderator extended flag is marked Hidden, and EndStateChange reports a
                    // change only in that case.
                    if (ConferenceRoomState == enumConferenceRoomStates.ModeratorPresent && ((a_conference.flags & ConferenceFlags.HasModerator) == 0))
                    {
                        stateIsChanged = true;
                        state = enumConferenceRoomStates.Request;
                        FireOnConferenceRoomState(state, stateFlags, ConferenceRoomCaps);
                        if (a_conference.members != null && a_conference.members.Length > 0)
                        {
                            // Takes the first switch member with the moderator extended flag. Its
                            // name must parse as a guid, because that value is used as the
                            // database guid to find the local member.
                            FreeSwitchXmlLib.ConferenceMember member = a_conference.members.FirstOrDefault((x) => (x.extendedFlags & ConferenceMemberExtendedFlags.HasModerator) != 0);
                            Guid dbGuid;
                            if (member != null && Guid.TryParse(member.name, out dbGuid))
                            {
                                FsSipPbxConferenceMember m = FindConferenceMemberByDBGuid(dbGuid) as FsSipPbxConferenceMember;
                                if (m != null)
                                {
                                    // Nothing is marked when the name is not a guid or no local
                                    // member has that database guid; the state change to Request
                                    // above still stands.
                                    m.AddMemberStateFlags(enumConferenceMemberStateFlags.Hidden);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Write(FileInfo(), e);
                }
                finally
                {
                    EndStateChange(stateIsChanged);
                }
            }
        }

        /// <summary>
        /// Resolves the new floor holder to a local member and fires only the CurrentSpeaker
        /// change, through an update from BeginUpdate. Unlike the other handlers it runs without
        /// SyncRoot and without a state-change bracket. Any exception is logged.
        /// </summary>
        internal void OnFloorChange(string a_oldId, string a_newId)
        {
            try
            {
                Log.Write(FileInfo(), LogPrio.Trace, "ConferenceRoom OnFloorChange\r\n\tSubject: {0}\r\n\tGuid: {1}\r\n\tDB Guid/Name: {2}",
                ConferenceRoomData.Subject,
                ConferenceRoomData.DBGuid,
                ConferenceGuid);

                FsSipPbxConferenceMember currentMember = null;
                ConferenceRoomData.UpdateData upData = ConferenceRoomData.BeginUpdate();

                // "none" from the switch means nobody has the floor; an unknown member id also
                // clears the speaker.
                if (a_newId != "none")
                {
                    // The direct cast inside the lambda expects every entry to be an
                    // FsSipPbxConferenceMember. Any other type throws InvalidCastException, which
                    // the catch below logs without firing an update.
                    if ((currentMember = ConferenceMembers.Find((x) => ((FsSipPbxConferenceMember)x).HaveMemberId(a_newId)) as FsSipPbxConferenceMember) != null)
                    {
                        Log.Write(FileInfo(), LogPrio.Trace, "Current Speaker Name:{0} Number:{1}", currentMember.ConferenceMemberData.CallerFromNumber, currentMember.ConferenceMemberData.DisplayName);
                        upData.CurrentSpeaker = currentMember.ConferenceMemberGuid;
                    }
                    else
                    {
                        upData.CurrentSpeaker = Guid.Empty;
                    }
                }
                else
                {
                    upData.CurrentSpeaker = Guid.Empty;
                }

                FireOnConferenceRoomData(upData);
            }
            catch (Exception e)
            {
                Log.Write(FileInfo(), e);
            }
        }

        /// <summary>
        /// Handles the switch deleting the conference. It adjusts the PBX counters, disposes both
        /// timers and fires the room close within one state change. A null conference is only
        /// logged and changes no counter.
        /// </summary>
        internal void OnDelete(FreeSwitchXmlLib.Conference a_conference)
        {
            if (a_conference == null)
            {
                Log.Write(FileInfo(), LogPrio.Error, "a_conference is null!");
                return;
            }

            Log.Write(FileInfo(), LogPrio.Trace, "ConferenceRoom OnDelete\n\n\tSubject: {0}\r\n\tGuid: {1}\r\n\tDB Guid/Name: {2}\r\n\tStart Time: {3}\r\n\tEnd Time: {4}",
              a_conference.subject,
              a_conference.guid,
              a_conference.name,
              TimeSpan.FromTicks(a_conference.startTime).ToString("hh\\:mm\\:ss"),
              TimeSpan.FromTicks(a_conference.endTime).ToString("hh\\:mm\\:ss"));

            XccLine.FsSipPbx.DecrementConferenceRoomsCount();
            // Counters are adjusted before the lock is taken, so the member count is subtracted
            // even if closing then fails.
            XccLine.FsSipPbx.ChangeConferenceMemberCount(0 - ConferenceMembers.Count());

            using (TimedLock.Lock(SyncRoot))
            {
                BeginStateChange();
                try
                {
                    // The timers are disposed but the fields keep their references, so OnDeinit
                    // later finds them non-null and disposes the same objects again.
                    if (m_moderatorHasLeftTimer != null)
                    {
                        m_moderatorHasLeftTimer.Dispose();
                    }
                    if (m_closeAfterExpectedEndTime != null)
                    {
                        m_closeAfterExpectedEndTime.Dispose();
                    }

                    // Fired inside the state change, so EndStateChange(true) closes the bracket
                    // after the close event.
                    FireOnConferenceRoomClose();
                }
                catch (Exception e)
                {
                    Log.Write(FileInfo(), e);
                }
                finally
                {
                    EndStateChange(true);
                }
            }
        }

        /// <summary>
        /// Dispatches one member event from the switch under SyncRoot and one state change.
        /// Single-member events resolve members[0] by call guid. A terminated member with the same
        /// role and from-number is replaced first, and a new member is created for Added or Ringing
        /// before the event branch runs. Discoved and FilesEnd work on every listed member.
        /// </summary>
        internal void OnConferenceMember(SessionConfMemberEvent a_event)
        {
            Log.Write(FileInfo(), LogPrio.Trace, "ConferenceRoom OnConferenceMember");
            lock (SyncRoot)
            {
                // Stays null for Discoved and FilesEnd, which never read it.
                FreeSwitchXmlLib.ConferenceMember cm = null;
                BeginStateChange();
                try
                {
                    Guid guid;
                    FsSipPbxConferenceMember xccMember = null;
                    // Discovered and FilesEnd carry a list of members; every other event refers to
                    // members[0].
                    if (a_event.EventType != ConfSessionEventType.Discoved && a_event.EventType != ConfSessionEventType.FilesEnd)
                    {
                        // An empty members array makes this index throw IndexOutOfRangeException,
                        // which the catch below logs; EndStateChange still runs.
                        cm = a_event.ConferenceData.members[0];
                        if (!Guid.TryParse(cm.guid, out guid))
                        {
                            Log.Write(FileInfo(), LogPrio.Error, "Could not parse the name:[{0}] to a Guid!!!", cm.name);
                            // A return inside the try still runs the finally, so
                            // EndStateChange(true) is called on this path.
                            return;
                        }
                        // When the guid is not yet known, a terminated member with the same role
                        // and from-number is first removed through OnDelete. A new member is then
                        // created, but only for Added or Ringing; for the other events xccMember
                        // stays null and the switch below throws, which the catch only logs.
                        if ((xccMember = FindConferenceMember(guid) as FsSipPbxConferenceMember) == null)
                        {
                            Log.Write(FileInfo(), LogPrio.Trace, "Conference member found!");
                            // GetIdleMember only returns members already in Terminated, with a
                            // matching role and a matching stored from-number.
                            var idleMember = GetIdleMember(cm);
                            if (idleMember != null)
                            {
                                // The terminated entry is deleted before its replacement is
                                // created under the new call guid.
                                idleMember.OnDelete();
                            }
                        }

                        if (xccMember == null)
                        {
                            if (a_event.EventType == ConfSessionEventType.Added || a_event.EventType == ConfSessionEventType.Ringing)
                            {
                                ConferenceMemberData.InitData data;
                                // TryInitConferenceMemberData returns false only for a null member
                                // or when building the data throws.
                                if (!TryInitConferenceMemberData(cm, out data))
                                {
                                    Log.Write(FileInfo(), LogPrio.Error, "Could not parse \"actualMemberData\" to \"data\"!");
                                    return;
                                }
                                Guid dbGuid;
                                if (!Guid.TryParse(cm.name, out dbGuid))
                                {
                                    Log.Write(FileInfo(), LogPrio.Warning, "Could not parse dbGuid!");
                                }
                                else
                                {
                                    data.DBGuid = dbGuid;
                                }
                                Log.Write(FileInfo(), LogPrio.Trace, "Create new conference member!");
                                // CreateNewConferenceMember returns null only when guid is
                                // Guid.Empty, for example when cm.guid is the all-zero guid
                                // string.
                                xccMember = CreateNewConferenceMember(guid, data);
                            }
                        }
                    }

                    switch (a_event.EventType)
                    {
                        default:
                            Log.Write(FileInfo(), LogPrio.Error, "Event \"{0}\" is unknown or is not a Conference-Member event", a_event.EventType);
                            break;
                        case ConfSessionEventType.Discoved:
                            foreach (FreeSwitchXmlLib.ConferenceMember fsMem in a_event.ConferenceData.members)
                            {
                                // Each listed member is added as idle without a sort index.
                                // AddIdleMember logs and skips entries whose guid does not parse.
                                AddIdleMember(fsMem);
                            }
                            break;
                        case ConfSessionEventType.FilesEnd:
                            foreach (FreeSwitchXmlLib.ConferenceMember memberData in a_event.ConferenceData.members)
                            {
                                Guid name = Guid.Empty;
                                // FilesEnd matches members by database guid, taken from the name.
                                // Entries that do not parse or are not found are skipped silently.
                                // The xccMember variable is reused as the loop variable here.
                                if (Guid.TryParse(memberData.name, out name))
                                {
                                    if ((xccMember = FindConferenceMemberByDBGuid(name) as FsSipPbxConferenceMember) != null)
                                    {
                                        xccMember.OnUpdate(memberData);
                                    }
                                }
                            }
                            break;
                        case ConfSessionEventType.Added:
                            // The Moderator flag is read below, after the member's own OnNew has
                            // processed the switch data.
                            xccMember.OnNew(cm, true);

                            if (xccMember.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Moderator))
                            {
                                // Stops a pending moderator-has-left countdown when a moderator
                                // joins again. The timer object is kept for reuse on the next
                                // departure.
                                if (m_moderatorHasLeftTimer != null && m_moderatorHasLeftTimer.Enabled)
                                {
                                    m_moderatorHasLeftTimer.Stop();
                                }
                                // The ModeratorPresent flag is added while the state and caps stay
                                // as they are.
                                FireOnConferenceRoomState(ConferenceRoomState, ConferenceRoomStateFlags | enumConferenceRoomStateFlags.ModeratorPresent, ConferenceRoomCaps);
                            }
                            break;
                        case ConfSessionEventType.Ringing:
                            // Ringing for a member already in Held is a late signal and is
                            // dropped; returning inside try still runs EndStateChange.
                            if (xccMember.ConferenceMemberState == enumConferenceMemberStates.Held)
                            {
                                Log.Write(FileInfo(), LogPrio.Trace, "Ignore signalling event for the member [{0}].", xccMember.ConferenceMemberData.Name);
                                return;
                            }
                            xccMember.OnNewRinging(cm);
                            break;
                        case ConfSessionEventType.EnergyLevel:
                            Log.Write(FileInfo(), LogPrio.Warning, "The ConfSessionEventType:[{0}] is not implemented!", ConfSessionEventType.EnergyLevel);
                            break;
                        case ConfSessionEventType.Kicked:
                            xccMember.OnKicked();
                            break;
                        case ConfSessionEventType.Deleted:
                            // Collects actions that are sent in one request, either at the end of
                            // this branch or, on the delayed path, by the 3 s timer below.
                            ConferenceAsyncAction asyncAction = ConferenceAsyncAction.None;
                            // Checked before OnHangup changes member state. With exactly two
                            // members, each on a single channel, this departure leaves the last
                            // member alone.
                            if (ConferenceMembers.Count == 2)
                            {
                                // For example, two members with one channel UUID each give
                                // LastMemberIsLeft. Three members, or any member with two
                                // channels, do not.
                                FsSipPbxConferenceMember tmpMon = ConferenceMembers[0] as FsSipPbxConferenceMember;
                                FsSipPbxConferenceMember tmpMem = ConferenceMembers[1] as FsSipPbxConferenceMember;
                                if (tmpMon != null && tmpMon.ChannelUuid.Count == 1 && tmpMem != null && tmpMem.ChannelUuid.Count == 1)
                                {
                                    asyncAction |= ConferenceAsyncAction.LastMemberIsLeft;
                                }
                            }
                            // OnHangup runs before the moderator checks below, so the channel
                            // count and member states read there already reflect this hang-up.
                            xccMember.OnHangup(cm);
                            // m_conferenceIsClosed is set by Close, so departures during a close
                            // do not restart the moderator timer.
                            if (!m_conferenceIsClosed && xccMember.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Moderator))
                            {
                                // The value is in minutes. The direct cast throws
                                // InvalidCastException if the property is not an int, and the
                                // catch below logs it.
                                int meModAfterFull = (int)(Line.Properties["ConferenceModeratorTimeout"].Value);
                                // A timeout of -1 or below turns off moderator-leave handling. It
                                // also applies only once the leaving moderator has no channels
                                // left, so a moderator still joined on a second channel keeps the
                                // room open.
                                if (meModAfterFull > -1 && xccMember.ChannelUuid.Count == 0)
                                {
                                    // Counts moderators whose state is not Terminated, read after
                                    // OnHangup has run for the departing member.
                                    var mods = ConferenceMembers.FindAll((x) => x.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Moderator) && x.ConferenceMemberState != enumConferenceMemberStates.Terminated);
                                    // Another live moderator keeps the room open; this break skips
                                    // the LastMemberIsLeft action too.
                                    if (mods.Count >= 1)
                                    {
                                        break;
                                    }
                                    // A timeout of 0 means close at once: ask the leg control to
                                    // check and stop while live members remain, otherwise close
                                    // locally.
                                    if (meModAfterFull == 0)
                                    {
                                        if (ConferenceMembers.FindAll((x) => x.ConferenceMemberState != enumConferenceMemberStates.Terminated).Count > 0)
                                        {
                                            // CheckStopConference lets the leg control decide on
                                            // stopping while members are still live. Close(null)
                                            // sends the remove and delete commands directly.
                                            SessionControl.Instance.LegControl.ConferenceAsyncSequenceAction(new ConferenceAsyncData(Name, ConferenceAsyncAction.CheckStopConference));
                                        }
                                        else
                                        {
                                            Close(null);
                                        }
                                        break;
                                    }

                                    // Drops ModeratorPresent from the flags at once, even though
                                    // the room only closes once the timeout runs out.
                                    FireOnConferenceRoomState(ConferenceRoomState, ConferenceRoomStateFlags & ~enumConferenceRoomStateFlags.ModeratorPresent, ConferenceRoomCaps);

                                    if (m_moderatorHasLeftTimer == null)
                                    {
                                        m_moderatorHasLeftTimer = new System.Timers.Timer();
                                        m_moderatorHasLeftTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnModHasLeftTimer);
                                    }
                                    // The property is in minutes; for example 5 gives 5 * 60 *
                                    // 1000 = 300000 ms. The timer is created once and reused, and
                                    // a moderator rejoining ("Added") stops it.
                                    m_moderatorHasLeftTimer.Interval = meModAfterFull * 60 * 1000;
                                    m_moderatorHasLeftTimer.Start();

                                    // Both actions travel in the delayed request, together with
                                    // LastMemberIsLeft if it was set above.
                                    asyncAction |= ConferenceAsyncAction.DelayedCheckStopConference | ConferenceAsyncAction.PreDelayedModeratorHasLeftsMessage;

                                    //because the callstate changed-event will appear after this event is finished we have to delay the following send-order
                                    new Timer((object obj) =>
                                    {
                                        // The one-shot System.Threading.Timer (3000 ms, period
                                        // Infinite) sends the collected actions only if no live
                                        // moderator exists by then. For example, a moderator who
                                        // rejoins within 3 s suppresses the message.
                                        if (ConferenceMembers.FindAll((x) => x.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Moderator) && x.ConferenceMemberState != enumConferenceMemberStates.Terminated).Count == 0)
                                        {
                                            SessionControl.Instance.LegControl.ConferenceAsyncSequenceAction(new ConferenceAsyncData(Name, asyncAction));
                                        }
                                    }, null, 3000, Timeout.Infinite);
                                    // This break skips the immediate send below, so the actions go
                                    // out only through the delayed check.
                                    break;
                                }
                            }

                            // Reached for non-moderators, for a closing room, for a disabled
                            // timeout, or when the moderator still has channels; only
                            // LastMemberIsLeft can be set then.
                            if (asyncAction != ConferenceAsyncAction.None)
                            {
                                SessionControl.Instance.LegControl.ConferenceAsyncSequenceAction(new ConferenceAsyncData(Name, asyncAction));
                            }
                            break;
                        case ConfSessionEventType.Change:
                        case ConfSessionEventType.VideoFloorChange:
                            // Change and VideoFloorChange both go to the member's OnChange with
                            // the same switch data.
                            xccMember.OnChange(cm);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Log.Write(FileInfo(), e);
                }
                finally
                {
                    EndStateChange(true);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the moderator timeout expires, without taking
        /// SyncRoot. It either asks the leg control to check and stop the room while members are
        /// live, or closes the room directly.
        /// </summary>
        private void OnModHasLeftTimer(object a_sender, Timers.ElapsedEventArgs a_args)
        {
            try
            {
                Log.Write(FileInfo(), LogPrio.Debug, "Close Conference!");
                // Stopped first so a close that takes longer than the interval cannot fire twice.
                m_moderatorHasLeftTimer.Stop();

                if (ConferenceMembers.FindAll((x) => x.ConferenceMemberState != enumConferenceMemberStates.Terminated).Count > 0)
                {
                    SessionControl.Instance.LegControl.ConferenceAsyncSequenceAction(new ConferenceAsyncData(Name, ConferenceAsyncAction.CheckStopConference));
                }
                else
                {
                    Close(null);
                }
            }
            catch (Exception e)
            {
                Log.Write(FileInfo(), e);
            }
        }

        /// <summary>
        /// Exact roles match, and the two Fake roles also count as equal to each other.
        /// </summary>
        private bool IsEqualRole(FreeSwitchXmlLib.Role a_role1, FreeSwitchXmlLib.Role a_role2)
        {
            if (a_role1 == a_role2)
            {
                return true;
            }
            // For example, ModeratorFake and ParticipanteFake compare as equal, while Moderator
            // and ModeratorFake do not.
            if (a_role1 == FreeSwitchXmlLib.Role.ModeratorFake || a_role1 == FreeSwitchXmlLib.Role.ParticipanteFake)
            {
                if (a_role2 == FreeSwitchXmlLib.Role.ModeratorFake || a_role2 == FreeSwitchXmlLib.Role.ParticipanteFake)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the expected-end timer fires, without SyncRoot.
        /// It closes the room or re-checks later, depending on live members and m_forceExpectedEnd.
        /// </summary>
        private void OnExpectedStopTimeTimer(object a_sender, Timers.ElapsedEventArgs a_args)
        {
            try
            {
                // The first firing uses the duration-based interval. Later firings re-check every
                // m_checkExpectedEndInterval ms until the room can close.
                if (m_closeAfterExpectedEndTime.Interval != m_checkExpectedEndInterval)
                {
                    m_closeAfterExpectedEndTime.Interval = m_checkExpectedEndInterval;
                }

                Log.Write(FileInfo(), LogPrio.Debug, "Close Conference " + Name + "?");
                // With a forced timed close, live members are ignored and the switch is told to
                // close the room. Without it, the room closes only once every member is
                // terminated; otherwise the check just repeats.
                if (ConferenceMembers.FindAll((x) => x.ConferenceMemberState != enumConferenceMemberStates.Terminated).Count > 0 && m_forceExpectedEnd)
                {
                    Log.Write(FileInfo(), LogPrio.Debug, "Close Conference " + Name + "!");
                    // Stopped before CloseConf is sent so the repeating timer does not send it
                    // again.
                    m_closeAfterExpectedEndTime.Stop();
                    SessionControl.Instance.LegControl.ConferenceAsyncSequenceAction(new ConferenceAsyncData(Name, ConferenceAsyncAction.CloseConf));
                }
                else if (ConferenceMembers.FindAll((x) => x.ConferenceMemberState != enumConferenceMemberStates.Terminated).Count == 0)
                {
                    Log.Write(FileInfo(), LogPrio.Debug, "Close Conference " + Name + "!");
                    m_closeAfterExpectedEndTime.Stop();
                    // The null argument makes Close skip FireOnSuccess.
                    Close(null);
                }
                else
                {
                    // The timer keeps running through its auto-reset and checks again after
                    // m_checkExpectedEndInterval ms.
                    Log.Write(FileInfo(), LogPrio.Debug, "Close Conference not now " + Name + "!");
                }
            }
            catch (Exception e)
            {
                Log.Write(FileInfo(), e);
            }
        }
        #endregion

        #region Private interface


        /// <summary>
        /// Reports success first, then looks the call up on the line. The direct cast throws
        /// InvalidCastException when the call found is of another type, while a null result stays
        /// null.
        /// </summary>
        public FsSipPbxConferenceMember FsFindConferenceMember(Guid a_conferenceGuid, string a_async)
        {
            // Success is reported before the lookup, even when no member is found.
            FireOnSuccess(null, a_async);

            // An empty guid returns null without asking the line.
            if (a_conferenceGuid == Guid.Empty)
            {
                return null;
            }
            else
            {
                return (FsSipPbxConferenceMember)Line.FindCall(a_conferenceGuid);
            }
        }
        #endregion

        #region XCallData interface
        /// <summary>
        /// Only moderators get the room's transfer modes. While the room is connected, access needs
        /// a member that is not disconnected; after disconnect any matching member counts.
        /// </summary>
        public override bool GetUserAccess(Guid a_userId, bool a_isXPhoneUserGuid, out enumTransferModes a_caps)
        {
            // Every member matching the user id is considered, so one user can have several
            // entries, for example after rejoining.
            var memberFound = FindConferenceMemberByUserId(a_userId);
            if (memberFound.Any((m) => m.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Moderator)))
            {
                a_caps = TransferModes;
            }
            else
            {
                a_caps = enumTransferModes.none;
            }
            // For example, a moderator entry that is disconnected while the room is still
            // connected gets TransferModes in a_caps, yet the method returns false.
            if (State != CALBEREL.Atlas.Telephony.enumCallStates.Disconnected)
            {
                return memberFound.Count((m) => m.State != CALBEREL.Atlas.Telephony.enumCallStates.Disconnected) > 0;
            }
            return memberFound.Count > 0;
        }
        #endregion

        #region Conference interface: Room-only
        /// <summary>
        /// Applies a room update. A subject change is fired locally as a partial init, and dropping
        /// ModeratorPresent is forwarded to the line. Any exception is logged.
        /// </summary>
        public void FsUpdateRoom(FsConferenceData a_updateRoom, string a_async)
        {
            try
            {
                // Success is reported before any validation, so a missing gateway name or a
                // rejected update is only logged.
                FireOnSuccess(null, a_async);
                if (String.IsNullOrEmpty(a_updateRoom.GatewayName))
                {
                    Log.Write(FileInfo(), LogPrio.Warning, "No gateway name is set");
                    return;
                }

                // A subject change takes priority, and all other fields are ignored in that call.
                // Otherwise the update is forwarded only to drop moderator presence from a room
                // that has it.
                if (ConferenceRoomData.Subject != a_updateRoom.Subject)
                {
                    // The false argument starts a partial init that carries only the subject. A
                    // null subject becomes "", for example when the current subject is "A".
                    ConferenceRoomData.InitData crData = ConferenceRoomData.BeginInit(false);
                    crData.Subject = String.IsNullOrEmpty(a_updateRoom.Subject) ? String.Empty : a_updateRoom.Subject;
                    FireOnConferenceRoomData(crData);
                }
                else if (ConferenceRoomState == enumConferenceRoomStates.ModeratorPresent && ((a_updateRoom.States & enumConferenceRoomStates.ModeratorPresent) == 0))
                {
                    (Line as FsSipPbxLine).FsUpdateConference(a_updateRoom, FsConferenceUpdateMode.Room, a_async);
                }
                else
                {
                    // Reached, for example, when the room is Held, or is in ModeratorPresent and
                    // the update still contains ModeratorPresent.
                    Log.Write(FileInfo(), LogPrio.Warning, "Update not possible! actual RoomState:{0} - update RoomState:{1}", ConferenceRoomState, a_updateRoom.States);
                }
            }
            catch (Exception e)
            {
                Log.Write(FileInfo(), e);
            }
        }

        /// <summary>
        /// Forwards only members whose call guid is not yet in the room to the line's
        /// FsInitConference. Success is reported before filtering, and exceptions are logged.
        /// </summary>
        public void FsNewIdleMembers(FsConferenceData a_newIdleMembers, string a_async)
        {
            try
            {
                FireOnSuccess(null, a_async);
                if (a_newIdleMembers.Members.Count > 0)
                {
                    List<FsConferenceData.FsConferenceMemberData> newMembers = null;
                    foreach (FsConferenceData.FsConferenceMemberData m in a_newIdleMembers.Members)
                    {
                        // Members whose call guid is already present are removed, so a repeated
                        // request does not add them twice.
                        if (FindConferenceMember(m.CallGuid) as FsSipPbxConferenceMember == null)
                        {
                            // The list is created lazily, so it stays null when every requested
                            // member already exists.
                            if (newMembers == null)
                            {
                                newMembers = new List<FsConferenceData.FsConferenceMemberData>();
                            }
                            newMembers.Add(m);
                        }
                    }

                    if (newMembers == null || newMembers.Count == 0)
                    {
                        Log.Write(FileInfo(), LogPrio.Debug, "No Member to add!");
                        return;
                    }

                    // The caller's object is changed in place before forwarding. For example,
                    // three requested members with one already present forward two.
                    a_newIdleMembers.Members = newMembers;
                    (Line as FsSipPbxLine).FsInitConference(a_newIdleMembers, a_async);
                }
            }
            catch (Exception e)
            {
                Log.Write(FileInfo(), e);
            }
        }

        /// <summary>
        /// Forwards updates for members found by database guid to the line in Members mode. Unknown
        /// members are logged and dropped, and success is reported before the lookup.
        /// </summary>
        public void FsUpdateMembers(FsConferenceData a_updateMembers, string a_async)
        {
            try
            {
                FireOnSuccess(null, a_async);
                if (a_updateMembers.Members.Count > 0)
                {
                    List<FsConferenceData.FsConferenceMemberData> updateMembers = null;
                    FsSipPbxConferenceMember member = null;
                    foreach (FsConferenceData.FsConferenceMemberData m in a_updateMembers.Members)
                    {
                        if ((member = FindConferenceMemberByDBGuid(m.DBGuid) as FsSipPbxConferenceMember) != null)
                        {
                            if (updateMembers == null)
                            {
                                updateMembers = new List<FsConferenceData.FsConferenceMemberData>();
                            }
                            // Members are matched by DB guid, and the call guid is rewritten to
                            // the live member's guid before forwarding.
                            m.CallGuid = member.Guid;
                            updateMembers.Add(m);
                        }
                        else
                        {
                            Log.Write(FileInfo(), LogPrio.Warning, "Member [{0}] not found", String.IsNullOrEmpty(m.XmppAddress) ? m.DBGuid.ToString() : m.XmppAddress);
                        }
                    }

                    if (updateMembers == null || updateMembers.Count == 0)
                    {
                        Log.Write(FileInfo(), LogPrio.Debug, "No Member to update!");
                        return;
                    }

                    // The caller's Members list is replaced in place by the matched members with
                    // their rewritten call guids.
                    a_updateMembers.Members = updateMembers;
                    (Line as FsSipPbxLine).FsUpdateConference(a_updateMembers, FsConferenceUpdateMode.Members, a_async);
                }
            }
            catch (Exception e)
            {
                Log.Write(FileInfo(), e);
            }
        }

        /// <summary>
        /// Kicks every member found by database guid. A failing kick is logged and the loop
        /// continues with the next member. Success is reported before any kick.
        /// </summary>
        public void FsDeleteMember(FsConferenceData a_deleteMembers, string a_async)
        {
            try
            {
                FireOnSuccess(null, a_async);
                if (a_deleteMembers.Members.Count > 0)
                {
                    FsSipPbxConferenceMember member = null;
                    foreach (FsConferenceData.FsConferenceMemberData m in a_deleteMembers.Members)
                    {
                        if ((member = FindConferenceMemberByDBGuid(m.DBGuid) as FsSipPbxConferenceMember) != null)
                        {
                            try
                            {
                                member.Kick(null);
                            }
                            catch (Exception e)
                            {
                                Log.Write(FileInfo(), e);
                            }
                        }
                        else
                        {
                            Log.Write(FileInfo(), LogPrio.Warning, "Member [{0}] not found", String.IsNullOrEmpty(m.XmppAddress) ? m.DBGuid.ToString() : m.XmppAddress);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(FileInfo(), e);
            }
        }
        #endregion

        #region Conference members interface
        /// <summary>
        /// Success is reported before the command is sent. There is no catch here, so an exception
        /// from the leg control call reaches the caller.
        /// </summary>
        public override void MuteAll(string a_async)
        {
            FireOnSuccess(null, a_async);
            Log.Write(FileInfo(), LogPrio.Debug, "MuteAll Conference:[{0}]", Name);
            // Room-wide mute and deafen target only the switch's "non_moderator" group, so
            // moderators are never affected; volume and energy target "all".
            SessionControl.Instance.LegControl.ConferenceMuteMember(Name, new List<string>() { "non_moderator" });
        }

        public override void UnmuteAll(string a_async)
        {
            FireOnSuccess(null, a_async);
            Log.Write(FileInfo(), LogPrio.Debug, "UnmuteAll Conference:[{0}]", Name);
            SessionControl.Instance.LegControl.ConferenceUnmuteMember(Name, new List<string>() { "non_moderator" });
        }

        /// <summary>
        /// Like MuteAll, deafening targets only the "non_moderator" group.
        /// </summary>
        public override void DeafAll(string a_async)
        {
            FireOnSuccess(null, a_async);
            Log.Write(FileInfo(), LogPrio.Debug, "DeafAll Conference:[{0}]", Name);
            SessionControl.Instance.LegControl.ConferenceDeafMember(Name, new List<string>() { "non_moderator" });
        }

        public override void UndeafAll(string a_async)
        {
            FireOnSuccess(null, a_async);
            Log.Write(FileInfo(), LogPrio.Debug, "UndeafAll Conference:[{0}]", Name);
            SessionControl.Instance.LegControl.ConferenceUndeafMember(Name, new List<string>() { "non_moderator" });
        }

        /// <summary>
        /// The room-wide volume goes to the "all" group after adjustment by VerifyVolume.
        /// </summary>
        public override void ChangeAllVolumeIn(int a_volume, string a_async)
        {
            FireOnSuccess(null, a_async);
            Log.Write(FileInfo(), LogPrio.Debug, "ChangeAllVolumeIn Conference:[{0}] Volume:[{1}]", Name, a_volume);
            // VerifyVolume and VerifyEnergy adjust the value before it is sent to the switch.
            SessionControl.Instance.LegControl.ConferenceVolumeIn(Name, new List<string>() { "all" }, ConferenceHelper.VerifyVolume(a_volume));
        }

        public override void ChangeAllVolumeOut(int a_volume, string a_async)
        {
            FireOnSuccess(null, a_async);
            Log.Write(FileInfo(), LogPrio.Debug, "ChangeAllVolumeOut Conference:[{0}] Volume:[{1}]", Name, a_volume);
            SessionControl.Instance.LegControl.ConferenceVolumeOut(Name, new List<string>() { "all" }, ConferenceHelper.VerifyVolume(a_volume));
        }

        public override void ChangeAllEnergy(int a_energy, string a_async)
        {
            FireOnSuccess(null, a_async);
            Log.Write(FileInfo(), LogPrio.Debug, "ChangeAllEnergy Conference:[{0}] Energy:[{1}]", Name, a_energy);
            SessionControl.Instance.LegControl.ConferenceEnergy(Name, new List<string>() { "all" }, ConferenceHelper.VerifyEnergy(a_energy));
        }
        #endregion

        #region Conference interface
        /// <summary>
        /// Only the command is sent here. The Locked flag changes later, in OnChange, once the
        /// switch reports the new locked value.
        /// </summary>
        public override void Lock(string a_async)
        {
            FireOnSuccess(null, a_async);
            Log.Write(FileInfo(), LogPrio.Debug, "Lock Conference:[{0}]", Name);
            SessionControl.Instance.LegControl.ConferenceLock(Name);
        }

        public override void Unlock(string a_async)
        {
            FireOnSuccess(null, a_async);
            Log.Write(FileInfo(), LogPrio.Debug, "Unlock Conference:[{0}]", Name);
            SessionControl.Instance.LegControl.ConferenceUnlock(Name);
        }
        /// <summary>
        /// Recording flags are not touched here. They follow the recording action that the switch
        /// later reports through OnChange.
        /// </summary>
        public override void StartRecord(string a_async)
        {
            FireOnSuccess(null, a_async);
            Log.Write(FileInfo(), LogPrio.Debug, "StartRecord Conference:[{0}]", Name);
            SessionControl.Instance.LegControl.ConferenceRecordStart(Name);
        }

        public override void StopRecord(string a_async)
        {
            FireOnSuccess(null, a_async);
            Log.Write(FileInfo(), LogPrio.Debug, "StopRecord Conference:[{0}]", Name);
            SessionControl.Instance.LegControl.ConferenceRecordStop(Name);
        }

        public override void ResumeRecord(string a_async)
        {
            FireOnSuccess(null, a_async);
            Log.Write(FileInfo(), LogPrio.Debug, "ResumeRecord Conference:[{0}]", Name);
            SessionControl.Instance.LegControl.ConferenceRecordResume(Name);
        }

        public override void PauseRecord(string a_async)
        {
            FireOnSuccess(null, a_async);
            Log.Write(FileInfo(), LogPrio.Debug, "PauseRecord Conference:[{0}]", Name);
            SessionControl.Instance.LegControl.ConferenceRecordPause(Name);
        }

        /// <summary>
        /// Timers and member events call this with null, which skips FireOnSuccess; a client
        /// request passes its own async token.
        /// </summary>
        public override void Close(string a_async)
        {
            if (a_async != null)
            {
                FireOnSuccess(null, a_async);
            }
            // Set before the state change and the switch commands so that the hang-ups these
            // commands cause do not start the moderator timer.
            m_conferenceIsClosed = true;
            // Forked is the state used here for a room that is closing.
            FireOnConferenceRoomState(enumConferenceRoomStates.Forked, ConferenceRoomStateFlags, ConferenceRoomCaps);

            Log.Write(FileInfo(), LogPrio.Debug, "Close Conference:[{0}]", Name);
            // All members are removed first, then the delete-conference object built by
            // FsXmlLibConference is sent through the leg control.
            SessionControl.Instance.LegControl.ConferenceRemoveAllMember(Name, false);
            SessionControl.Instance.LegControl.SendCalberelDbMessage(FsXmlLibConference.GetDeleteConferenceObj(Name));
        }
        #endregion

        #region Helper
        /// <summary>
        /// Wraps member creation in its own state change, which nests inside the caller's bracket
        /// when called from a handler. The room's log is passed into the new member.
        /// </summary>
        private FsSipPbxConferenceMember CreateNewConferenceMember(Guid a_guid, ConferenceMemberData.InitData a_data, int? a_initialSortIndex = null)
        {
            // An empty guid creates nothing; AddIdleMember logs such a case as an error.
            if (a_guid == Guid.Empty)
            {
                return null;
            }
            BeginStateChange();
            try
            {
                // a_initialSortIndex is null for members created by OnConferenceMember and
                // Discoved, and holds the switch list position when called from OnInit.
                FsSipPbxConferenceMember member = CreateNewMember(a_guid, a_data, null, a_initialSortIndex) as FsSipPbxConferenceMember;
                member.InitNewMember(Log);
                return member;
            }
            finally
            {
                EndStateChange(true);
            }
        }

        /// <summary>Searches for an alternative valid member with the same from-numbers</summary>
        private FsSipPbxConferenceMember GetIdleMember(FreeSwitchXmlLib.ConferenceMember a_memberData)
        {
            // The first match in member order wins. For example, a terminated ModeratorFake with
            // stored "1001" matches an incoming ParticipanteFake whose from-headers contain
            // "1001".
            foreach (ConferenceMemberCall call in ConferenceMembers)
            {
                FsSipPbxConferenceMember member = call as FsSipPbxConferenceMember;
                // A null fromHeaders list never matches, so such members are never replaced.
                if (member != null && member.ConferenceMemberState == enumConferenceMemberStates.Terminated && IsEqualRole(member.MemberRole, a_memberData.type) && a_memberData.fromHeaders != null)
                {
                    foreach (string fromHeader in a_memberData.fromHeaders)
                    {
                        if (member.ConferenceMemberData.StoredFromNumbers.Contains(fromHeader))
                        {
                            return member;
                        }
                    }
                }
            }
            return null;
        }

        private string VerifyGatewayName(string a_gwName)
        {
            if (String.IsNullOrEmpty(a_gwName))
            {
                return "";
            }
            // The gateway name always carries a "GW_" prefix, added when missing; an empty name
            // stays empty.
            if (!a_gwName.StartsWith("GW_"))
            {
                return string.Format("GW_{0}", a_gwName);
            }
            return a_gwName;
        }

        /// <summary>
        /// Adds a switch member as an idle local member. The call guid must parse, otherwise the
        /// member is logged and skipped, while a name that is not a guid only leaves DBGuid unset.
        /// The new member then gets OnInit with the switch data.
        /// </summary>
        private void AddIdleMember(FreeSwitchXmlLib.ConferenceMember a_member, int? a_initialSortIndex = null)
        {
            Guid guid;
            if (Guid.TryParse(a_member.guid, out guid))
            {
                ConferenceMemberData.InitData data;
                if (!TryInitConferenceMemberData(a_member, out data))
                {
                    Log.Write(FileInfo(), LogPrio.Error, "Could not parse \"a_member\" to \"data\"!");
                    return;
                }
                Guid dbGuid;
                if (!Guid.TryParse(a_member.name, out dbGuid))
                {
                    Log.Write(FileInfo(), LogPrio.Warning, "Could not parse dbGuid!");
                }
                else
                {
                    data.DBGuid = dbGuid;
                }

                var member = CreateNewConferenceMember(guid, data, a_initialSortIndex);
                if (member != null)
                {
                    member.OnInit(a_member);
                }
                else
                {
                    // Reached when the call guid parsed to Guid.Empty, because
                    // CreateNewConferenceMember returns null only then.
                    Log.Write(FileInfo(), LogPrio.Error, "Could not find call to the given Guid:[{0}]", a_member.name);
                }
            }
            else
            {
                Log.Write(FileInfo(), LogPrio.Error, "Member-Guid of \"a_member\" is invalid");
            }
        }

        /// <summary>
        /// The property check applies only when a_checkProperty is true; member data creation turns
        /// it off.
        /// </summary>
        internal bool VerifyMemberEvent(FreeSwitchXmlLib.ConferenceMember a_member, bool a_checkProperty = true)
        {
            if (a_member == null)
            {
                Log.Write(FileInfo(), LogPrio.Error, "a_member is null!!!");
                return false;
            }
            // For example, a member with a null property passes when a_checkProperty is false and
            // fails when it is true.
            if (a_checkProperty && a_member.property == null)
            {
                Log.Write(FileInfo(), LogPrio.Error, "a_member.property is null!!!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true with filled data, or false with a_data set to null for a null member or any
        /// exception, which is logged.
        /// </summary>
        private bool TryInitConferenceMemberData(FreeSwitchXmlLib.ConferenceMember a_member, out ConferenceMemberData.InitData a_data)
        {
            a_data = null;
            try
            {
                if (!VerifyMemberEvent(a_member, false))
                {
                    return false;
                }
                // Unparsable ids leave UserId and DBGuid unset. Empty e-mail addresses and
                // from-headers are dropped, and the lists are always non-null. Members inherit the
                // room's member PIN.
                a_data = new ConferenceMemberData.InitData(true);

                Guid guid;
                if (Guid.TryParse(a_member.id, out guid))
                {
                    a_data.UserId = guid;
                }
                if (Guid.TryParse(a_member.name, out guid))
                {
                    a_data.DBGuid = guid;
                }

                // These fields are copied verbatim and may be null or empty, unlike the lists
                // below.
                a_data.IsXPhoneUserGuid = a_member.idIsXPhoneUser;
                a_data.UserXmpp = a_member.xmppAddress;
                a_data.Pin = ConferenceRoomData.Pin;
                a_data.DialInId = a_member.dialinId;
                a_data.DisplayName = a_member.displayName;
                a_data.DnReference = a_member.dnReference;
                a_data.EmailAddresses = new List<string>();
                if (a_member.emailAddresses != null)
                {
                    foreach (string addr in a_member.emailAddresses)
                    {
                        if (!String.IsNullOrEmpty(addr))
                        {
                            a_data.EmailAddresses.Add(addr);
                        }
                    }
                }

                a_data.StoredFromNumbers = new List<string>();
                if (a_member.fromHeaders != null)
                {
                    foreach (string fromHeader in a_member.fromHeaders)
                    {
                        if (!String.IsNullOrEmpty(fromHeader))
                        {
                            a_data.StoredFromNumbers.Add(fromHeader);
                        }
                    }
                }

                // DependCallGuids is set only when the switch gives a non-empty array; otherwise
                // InitData keeps its default.
                if (a_member.dependCallGuids != null && a_member.dependCallGuids.Length > 0)
                {
                    a_data.DependCallGuids = a_member.dependCallGuids.ToList();
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Write(FileInfo(), e);
            }
            return false;
        }
        #endregion
    }
}
