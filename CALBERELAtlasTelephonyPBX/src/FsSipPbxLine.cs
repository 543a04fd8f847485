/*
 * Runs one telephony line that manages conference rooms on a FreeSWITCH switch. Open works out the
 * line's capabilities, may start a periodic cleanup timer, sends a conference-module configuration
 * XML to the switch, subscribes to conference session events and reports the resulting line state.
 * Conference events coming from SessionControl are checked, matched to a room call by conference
 * GUID (a new room is created on Init), and passed to that room's handlers. Create and update
 * requests are turned into a dbApiCmd under the SyncRoot lock and sent asynchronously through
 * LegControl. Room and member lookups scan a snapshot of the line's calls, and Close undoes the
 * subscription and the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using log = CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ConferenceHelper;
using static CALBEREL.Atlas.Telephony.PBX.FreeSwitch.SessionConferenceEventArgs;
using System.Diagnostics.CodeAnalysis;
using enumPbxStates = CALBEREL.Atlas.Telephony.PBX.Pbx.PbxState;
using enumSimpleLineStates = CALBEREL.Atlas.Telephony.PBX.Line.LineState;
namespace CALBEREL.Atlas.Telephony.PBX
{
    // -----------------------------------------------------------------------------
    // --- FsSipPbxLine - Declaration ------------------------------------------------
    // -----------------------------------------------------------------------------
    // #### public
    public class FsSipPbxLine : XccBaseLine
    {
        #region - - - - - - Properties - - - - - -

        /// <summary>
        /// Uses an `as` cast, so it is null when Pbx is some other Pbx type. Open dereferences it
        /// without a check when it sends the configuration XML.
        /// </summary>
        internal FsSipPbx FsSipPbx => Pbx as FsSipPbx;
        /// <summary>
        /// Stays null until Open creates it, and only when ConferenceEnableCheckCalls is true. The
        /// elapsed handler stops it on entry and restarts it only while rooms exist or after an
        /// exception. OnConferenceEvent starts it again whenever it is found stopped.
        /// </summary>
        private System.Timers.Timer CheckConferenceTimer { get; set; }
        #endregion - - - - - - Properties - - - - - -

        #region - - - - - - Constructor - - - - - -

        /// <summary>
        /// The property-change hook lets later edits to conference settings be announced again. The
        /// timer starts as null, so the null-conditional disposals and the null check in
        /// OnConferenceEvent skip it until Open creates one.
        /// </summary>
        public FsSipPbxLine() : base()
        {
            OnPropertyChange += EvtOnPropertyChange;
            CheckConferenceTimer = null;
        }
        #endregion - - - - - - Constructor - - - - - -

        #region - - - - - - Methods - - - - - -

        #region - - - - Methods ITelLine - - - -
        /// <summary>
        /// Opens synchronously. It does exactly what Open(false) does, and the flag is only logged
        /// there.
        /// </summary>
        public void DelayedOpen()
        {
            Open(false);
        }
        #endregion - - - - Methods ITelLine - - - -

        #region - - - - - Methods IPropertyOwner - - - -
        /// <summary>
        /// Reacts to ten conference setting names. It sets a_allowed to true and fires
        /// TransferEnlargedShow with a freshly built options string, so listeners receive the full
        /// set of conference options and not just the changed value. For any other property name
        /// a_allowed is left as the caller passed it.
        /// </summary>
        private void EvtOnPropertyChange(Property a_prop, object a_oldValue, ref bool a_allowed)
        {
            if (a_prop.Name == "ConferenceActivationCheckInterval" ||
                a_prop.Name == "ConferencePinLength" ||
                a_prop.Name == "ConferenceRoomCaps" ||
                a_prop.Name == "ConferenceMemberCaps" ||
                a_prop.Name == "ConferenceDeleteAfterDays" ||
                a_prop.Name == "ConferenceDeleteAfterDaysShort" ||
                a_prop.Name == "ConferenceCheckTime" ||
                a_prop.Name == "ConferenceActivationDeltaPre" ||
                a_prop.Name == "ConferenceActivationDeltaPost" ||
                a_prop.Name == "ConferenceDialInIdLength")
            {
                a_allowed = true;
                // Options is read with an `as string` cast, so if it holds something other than a
                // string, null is passed as the feature data.
                string l_confTelOpts = GetConferenceTelOptions().Options as string;
                FireOnLineFeature(enumFeatures.TransferEnlargedShow, enumFeatureStates.SON, l_confTelOpts, null);
            }
        }
        #endregion - - - - - Methods IPropertyOwner - - - -

        #region - - - - Methods IXccPbxLine - - - -
        /// <summary>
        /// Removes phone-number punctuation and the German country prefix. Spaces are kept, and a
        /// null number throws on the first Replace. Example: "+49 (30) 123-45" becomes "0049 (30)
        /// 123-45", then "0049 30 12345", and after the prefix is cut it is " 30 12345".
        /// </summary>
        private string ReformatNumber(string a_number)
        {
            string l_formattedNumber = null;

            // "+" is replaced first so that an international "+49" turns into "0049" before the
            // prefix check below. If the order were swapped, numbers written with "+" would keep
            // their prefix.
            l_formattedNumber = a_number
            .Replace("+", "00")
            .Replace("(", "")
            .Replace(")", "")
            .Replace("-", "");

            if (l_formattedNumber.StartsWith("0049"))
            {
                // Only this exact four-character prefix is removed. No national leading zero is
                // added, so "004930…" becomes "30…".
                l_formattedNumber = l_formattedNumber.Substring(4);
            }

            return l_formattedNumber;
        }
        /// <summary>
        /// Used as the prefix of this line's log messages in Open, SetFeature and GetFeature.
        /// </summary>
        public override string ToString()
        {
            return $"FsSipPbxLine({ID})";
        }
        /// <summary>
        /// Rebuilds the call-info and transfer-mode properties. It joins three built-in call infos
        /// with the externally configured ones and lets AdaptCallInfos change the result. It then
        /// stores three masks taken from that one value: the full set, the set without private chat
        /// (used for events), and only the bits that are in the Readonly mask.
        /// </summary>
        public override void UpdateCaps()
        {
            VerifyInitialized();

            enumCallInfo l_callInfos = enumCallInfo.SupportsPrivateChat
                                     | enumCallInfo.SupportsIModerate
                                     | enumCallInfo.SupportsBackgroundMusic;

            // The property is combined with OR, so external flags can add to the built-in ones but
            // cannot remove them. Only AdaptCallInfos below can clear bits.
            l_callInfos |= (enumCallInfo)Properties[CALLINFOS_RESOURCES.CallInfosExternal].Value;

            AdaptCallInfos(ref l_callInfos);

            // Set CallInfosWithEvents: Remove private CallInfos (CI_PRIVATE_CHAT).
            enumCallInfo l_callInfosWithEvents = l_callInfos & ~enumCallInfo.SupportsPrivateChat;

            // Set CallInfosReadonly: Keep only ReadOnly CallInfos.
            enumCallInfo l_callInfosReadonly = l_callInfos & enumCallInfo.Readonly;

            // All three masks come from the same adapted value, so they always agree with each
            // other. For example, if the result is PrivateChat|IModerate, CallInfosWithEvents
            // holds only IModerate.
            SetProperty(CALLINFOS_RESOURCES.CallInfos, l_callInfos, false);
            SetProperty(CALLINFOS_RESOURCES.CallInfosWithEvents, l_callInfosWithEvents, false);
            SetProperty(CALLINFOS_RESOURCES.CallInfosReadonly, l_callInfosReadonly, false);

            // Blind and attended transfer are the starting point, and AdaptTransferModes may
            // narrow or widen them before they are stored under the string key "TransferModes".
            enumTransferModes l_transferModes = enumTransferModes.TM_BLIND | enumTransferModes.TM_ATTENDED;
            AdaptTransferModes(ref l_transferModes);
            SetProperty("TransferModes", l_transferModes, false);
        }
        /// <summary>
        /// Brings the line online. It verifies initialization, enables the conference line, sets
        /// capabilities, sets up the cleanup timer, sends the conference configuration, subscribes
        /// to events and reports the line state. The line state is fired last, inside a Begin/End
        /// bracket, so observers see it only after everything else is in place.
        /// </summary>
        public override void Open(bool a_async)
        {
            // A new log object is made on each Open, so a reopened line writes through a fresh
            // instance. Rooms created later receive this same instance through InitNewRoom.
            Log = new log::XccLineLog(Trace, null);        // creates its own instance

            Log.Write(log::Log.FileInfo(), log::Log.Prio.NORMAL, "Do line Open.");

            VerifyInitialized();

            EnableConferenceLine();

            UpdateCaps();

            // A line opened again (after the switch came back) keeps one timer and one event handler.
            CheckConferenceTimer?.Dispose();
            if ((bool)Properties[CONFERENCE_RESOURCES.ConferenceEnableCheckCalls].Value)
            {
                CheckConferenceTimer = new System.Timers.Timer();
                CheckConferenceTimer.Enabled = true;
                // The property is in minutes. For example, 5 gives 5 * 60 * 1000 = 300000 ms. The
                // multiplication is done in int, so values above 35791 minutes overflow.
                CheckConferenceTimer.Interval = (int)Properties[CONFERENCE_RESOURCES.ConferenceIntervalCheckCalls].Value * 60 * 1000;
                CheckConferenceTimer.Elapsed += OnConferenceCheckTimerElapsed;
            }
            // vc4bConferenceConfigurationService.conf.xml
            string l_xmlOut;
            // Nothing is sent to the switch when the builder returns null or an empty string. The
            // builder returns null after logging when serialization fails.
            if (!string.IsNullOrEmpty(l_xmlOut = GetConferenceConfigXML()))
            {
                FsSipPbx.XccSession.LegControl.SetConfigXml(l_xmlOut, enumConfigurationType.VC4bConferenceConfService);
            }

            // The default state when the PBX is reachable. It is replaced as a whole, not
            // combined, when the PBX reports IS_UNAVAIL.
            enumLineStates l_lineState = enumLineStates.SO_FORWARDINGALL | enumLineStates.SON;

            Log.Write(log::Log.FileInfo(), log::Log.Prio.NORMAL, "{0}.Open Line:{1} a_async:{2} PbxState:{3}",
                                                            ToString(), "", a_async, Pbx.State);

            // Removing the handler before adding it keeps a single subscription however often Open
            // runs. Removing a handler that is not attached does nothing to a C# event.
            SessionControl.Instance.ConferenceSessionEvent -= OnConferenceEvent;
            SessionControl.Instance.ConferenceSessionEvent += OnConferenceEvent;

            // EndLineStateChange(true) is in the finally block, so the bracket is always closed,
            // even if building the options or firing the state throws.
            BeginLineStateChange();
            try
            {
                // Tests just the IS_UNAVAIL bit of the PBX state. Any other combination of states
                // keeps the forwarding default.
                if ((Pbx.State & enumPbxStates.IS_UNAVAIL) != 0)
                {
                    l_lineState = enumLineStates.LS_ERROR_HW | enumLineStates.LS_DISABLED;
                }

                // Announces the conference options on every open, so clients that were connected
                // before a reopen receive them again.
                string l_confTelOpts = GetConferenceTelOptions().Options as string;
                FireOnLineFeature(enumFeatures.TransferEnlargedShow, enumFeatureStates.SON, l_confTelOpts, null);

                Log.Write(log::Log.FileInfo(), log::Log.Prio.NORMAL, "lineState:{0}", l_lineState);
                FireOnLineState(l_lineState, null);
            }
            finally
            {
                EndLineStateChange(true);
            }
        }
        /// <summary>
        /// Only checks initialization. Unlike Close, it does not unsubscribe, dispose the timer or
        /// change the line state.
        /// </summary>
        internal void PreClose()
        {
            VerifyInitialized();
        }
        /// <summary>
        /// Unsubscribes first so that no further conference events reach the line, then disposes
        /// the timer and reports LS_UNKNOWN. The disposed timer object stays referenced in
        /// CheckConferenceTimer until the next Open replaces it.
        /// </summary>
        public override void Close()
        {
            VerifyInitialized();
            SessionControl.Instance.ConferenceSessionEvent -= OnConferenceEvent;
            CheckConferenceTimer?.Dispose();
            Log.Write(log::Log.FileInfo(), log::Log.Prio.NORMAL, "FireOnLineState(enumLineStates.LS_UNKNOWN);");
            FireOnLineState(enumLineStates.LS_UNKNOWN, null);
        }
        /// <summary>
        /// Call factory keyed by a System.Type passed as the state. ConferenceRoomCall gives a room
        /// and ConferenceMemberCall gives a member. Any other type, any other object or null gives
        /// null.
        /// </summary>
        protected override ICall CreateCall(object a_state)
        {
            if (a_state != null && a_state is System.Type s)
            {
                if (s == typeof(ConferenceRoomCall))
                    return new FsSipPbxConferenceRoom();
                else if (s == typeof(ConferenceMemberCall))
                    return new FsSipPbxConferenceMember();
            }
            return null;
        }
        #region - - - - ITelLine - - - -
        /// <summary>
        /// Nothing is released here. Timer and event teardown happen in Close instead.
        /// </summary>
        protected override void OnDeinit()
        {
        }
        #endregion - - - - ITelLine - - - -

        /// <summary>
        /// Checks a feature request and nothing more. It throws NOT_ONLINE when the simple state
        /// lacks Active, and NO_DEVICE_CAPS when none of the requested bits are among the supported
        /// Features. After these checks it returns without changing any state.
        /// </summary>
        public override void SetFeature(enumFeatures a_type, enumFeatureStates a_state, object a_data, string a_async)
        {
            Log.Write(log::Log.FileInfo(), log::Log.Prio.NORMAL, "{0}.SetFeature type:{1} state:{2} a_async:{3}",
                                                            ToString(), a_type, a_state, a_async);
            VerifyInitialized();

            if ((SimpleState & enumSimpleLineStates.Active) == 0)
            {
                throw new TelException(enumTelErrors.NOT_ONLINE, Pbx);
            }

            // The test passes when at least one bit of a_type is supported, not all of them. A
            // combined request with one supported bit is accepted.
            if ((a_type & (enumFeatures)Properties[FEATURE_RESOURCES.Features].Value) == 0)
            {
                throw new TelException(enumTelErrors.NO_DEVICE_CAPS, Pbx);
            }
        }
        /// <summary>
        /// The out values are set to SOFF and null before any check because C# requires them to be
        /// assigned even on the paths that throw. Only TransferEnlargedShow produces data, a fresh
        /// TelOptions. The state stays SOFF for every feature.
        /// </summary>
        public override void GetFeature(enumFeatures a_type, out enumFeatureStates a_state, out object a_data)
        {
            Log.Write(log::Log.FileInfo(), log::Log.Prio.NORMAL, "{0}.SetFeature type:{1}", ToString(), a_type);
            a_state = enumFeatureStates.SOFF;
            a_data = null;

            VerifyInitialized();

            if ((SimpleState & enumSimpleLineStates.Active) == 0)
            {
                throw new TelException(enumTelErrors.NOT_ONLINE, Pbx);
            }

            if ((a_type & (enumFeatures)Properties[FEATURE_RESOURCES.Features].Value) == 0)
            {
                throw new TelException(enumTelErrors.NO_DEVICE_CAPS, Pbx);
            }

            // Takes the same SyncRoot lock as FsDoConferenceAction, so reading the options cannot
            // run alongside a conference send.
            using (TimedLock.Lock(SyncRoot))
            {
                switch (a_type)
                {
                    case enumFeatures.TransferEnlargedShow:
                        TelOptions l_confTelOpts = GetConferenceTelOptions();
                        a_data = l_confTelOpts;

                        if (a_data == null)
                        {
                            Log.Write(log::Log.FileInfo(), log::Log.Prio.WARNING, "TelOptions is null!");
                            return;
                        }
                        Log.Write(log::Log.FileInfo(), log::Log.Prio.NORMAL, ((TelOptions)a_data).Options.ToString());
                        break;
                }
            }
        }
        #endregion - - - - Methods IXccPbxLine - - - -

        #region - - - - Methods IXccConferencePbxLine - - - -
        /// <summary>
        /// Just a interface method which calls FsDoConferenceAction() with parameter a_mode = FS_ConferenceUpdateMode.Empty
        /// </summary>
        /// <param name="a_conference">[in] New conference object which should be created by FreeSwitch</param>
        /// <param name="a_async">[in] Don't used</param>
        public void FsInitConference(FsConferenceData a_conference, string a_async)
        {
            // Empty is the mode that makes FsDoConferenceAction send the command with action "new"
            // instead of "update".
            FsDoConferenceAction(a_conference, FsConferenceUpdateMode.Empty, a_async);
        }
        /// <summary>
        /// Just a interface method which calls FsDoConferenceAction() with parameter a_mode given by caller.
        /// </summary>
        /// <param name="a_conference">[in] Conference object which should be updated.</param>
        /// <param name="a_mode">[in] Instruct the underlying update mechanism (FS) which properties of the conference object should be updated.</param>
        /// <param name="a_async">[in] Don't used</param>
        public void FsUpdateConference(FsConferenceData a_conference, FsConferenceUpdateMode a_mode, string a_async)
        {
            // Members and Room send an "update" command with the matching action extension. Any
            // other mode logs a warning and still sends the command without setting an action.
            FsDoConferenceAction(a_conference, a_mode, a_async);
        }
        /// <summary>
        /// Try to get a FS_Conference object from a list.
        /// </summary>
        /// <param name="a_conferenceGuid">Id (GUID) of a conference send from FS along with e.g. FS_SessionConferenceEvent.</param>
        public FsSipPbxConferenceRoom FsFindConferenceRoom(Guid a_conferenceGuid)
        {
            // FindCall looks the call up by its GUID. The `as` cast returns null both when no call
            // matches and when the match is not a conference room.
            return FindCall(a_conferenceGuid) as FsSipPbxConferenceRoom;
        }
        /// <summary>
        /// Try to get a FS_Conference object from a list by the conference database number.
        /// </summary>
        /// <param name="a_dbGuid">Conference database number as GUID.</param>
        public FsSipPbxConferenceRoom FsFindConferenceRoomByDBGuid(Guid a_xphoneUserId, Guid a_dbGuid)
        {
            // An empty DB GUID always gives null. With an empty user id every room is searched.
            // Otherwise only rooms reached through that user's member calls are considered, and
            // the first member whose room has the DB GUID decides the result.
            if (a_dbGuid == Guid.Empty)
            {
                return null;
            }
            if (a_xphoneUserId == Guid.Empty)
            {
                return FsFindConferenceRoom(r => r.ConferenceRoomData.DBGuid == a_dbGuid);
            }
            else
            {
                var l_memberCall = FindConferenceMembers(a_xphoneUserId).FirstOrDefault(m => m.ConferenceRoom.ConferenceRoomData.DBGuid == a_dbGuid);
                return l_memberCall?.ConferenceRoom as FsSipPbxConferenceRoom;
            }
        }
        /// <summary>
        /// Try to get a FS_Conference object from a list by the conference pin.
        /// </summary>
        /// <param name="a_pin">Conference pin.</param>
        public FsSipPbxConferenceRoom FsFindConferenceRoomByPin(Guid a_xphoneUserId, string a_pin)
        {
            // The same two-way search as the DB GUID lookup, matched on the pin with an exact,
            // case-sensitive string comparison. A null or empty pin gives null without any search.
            if (string.IsNullOrEmpty(a_pin))
            {
                return null;
            }
            if (a_xphoneUserId == Guid.Empty)
            {
                return FsFindConferenceRoom(r => r.ConferenceRoomData.Pin == a_pin);
            }
            else
            {
                var l_memberCall = FindConferenceMembers(a_xphoneUserId).FirstOrDefault(m => m.ConferenceRoom.ConferenceRoomData.Pin == a_pin);
                return l_memberCall?.ConferenceRoom as FsSipPbxConferenceRoom;
            }
        }
        /// <summary>
        /// Return all available FS_ConferenceMember object of the given user.
        /// </summary>
        /// <param name="a_xphoneUserId">a_userId Guid of Xphone user.</param>
        /// <returns>List of FS_ConferenceMember objects</returns>
        public IReadOnlyList<FsSipPbxConferenceMember> FsFindConferenceMembers(Guid a_xphoneUserId)
        {
            // When there are no members it returns the shared read-only empty list. Otherwise it
            // returns a new list, and Cast throws InvalidCastException if any found member is not
            // an FsSipPbxConferenceMember.
            var l_memberCalls = FindConferenceMembers(a_xphoneUserId);
            if (l_memberCalls.Count == 0)
            {
                return m_emptyConferenceMembers;
            }
            return l_memberCalls.Cast<FsSipPbxConferenceMember>().ToList();
        }
        /// <summary>
        /// Return all available FS_ConferenceMember object of the Conference FS_Conference.
        /// </summary>
        /// <param name="a_roomDbGuid">Return all FS_ConferenceMember of a conference calculated by its db id. (Eihter a_roomDbGuid or a_pin must set!)</param>
        /// <param name="a_pin">Return all FS_ConferenceMember of a conference calculated by its pin. (Eihter a_roomDbGuid or a_pin must set!)</param>
        /// <param name="a_filterAny">Return is filtered by min one of the flags (default == enumConferenceMemberStateFlags.None.HasFlag = nothing filtered)</param>
        /// <param name="a_filterAll">Return is filtered by all flags (default == 0 = nothing filtered).</param>
        /// <param name="a_filterNot">Member has not set any of flags (default == 0 = nothing filtered).</param>
        /// <returns>List of FS_ConferenceMember objects</returns>
        public IReadOnlyList<FsSipPbxConferenceMember> FsFindConferenceMembers(Guid? a_roomDbGuid = null, string a_pin = null, enumConferenceMemberStateFlags? a_filterAny = null,
                                                                          enumConferenceMemberStateFlags? a_filterAll = null, enumConferenceMemberStateFlags? a_filterNot = null)
        {
            // The room DB GUID wins over the pin. When neither is given, or no room matches, the
            // shared empty list comes back. The three filters run in order on a new list. For
            // example, with a member's flags A|B: any=C removes it, all=A|B keeps it, and not=B
            // removes it.
            FsSipPbxConferenceRoom l_targetConference = null;
            if (a_roomDbGuid != null)
            {
                l_targetConference = FsFindConferenceRoom(r => r.ConferenceRoomData.DBGuid == a_roomDbGuid);
            }
            else if (!string.IsNullOrEmpty(a_pin))
            {
                l_targetConference = FsFindConferenceRoom(r => r.ConferenceRoomData.Pin == a_pin);
            }
            if (l_targetConference == null)
            {
                return m_emptyConferenceMembers;
            }
            else
            {
                // filter list
                List<FsSipPbxConferenceMember> l_members = l_targetConference.ConferenceMembers.Cast<FsSipPbxConferenceMember>().ToList();
                // Keeps members that have at least one of the flags. Passing None is treated as no
                // filter, because otherwise every member would be removed.
                if (a_filterAny != null && a_filterAny != enumConferenceMemberStateFlags.None)
                    l_members.RemoveAll(m => (m.ConferenceMemberStateFlags & a_filterAny.Value) == 0);
                // Keeps only members that have every flag in the mask. A mask of None keeps
                // everyone, since the masked value is then None as well.
                if (a_filterAll != null)
                    l_members.RemoveAll(m => a_filterAll != (m.ConferenceMemberStateFlags & a_filterAll.Value));
                // Removes any member that has at least one of the flags. A mask of None removes
                // nobody.
                if (a_filterNot != null)
                    l_members.RemoveAll(m => (m.ConferenceMemberStateFlags & a_filterNot.Value) != 0);
                return l_members;
            }
        }
        #endregion - - - - Methods IXccConferencePbxLine - - - -

        #region - - - - Methods ConferenceMember - - - -
        /// <summary>
        /// Handler for SessionControl.ConferenceSessionEvent. It checks the event, parses the
        /// conference GUID, looks up the room, restarts a stopped cleanup timer, then sends member
        /// events to the room and room events through the switch below. The outer catch logs every
        /// exception, so none is passed back to the event source.
        /// </summary>
        internal void OnConferenceEvent(object a_sender, SessionConferenceEventArgs a_event)
        {
            try
            {
                Log.Write(log::Log.FileInfo(), log::Log.Prio.VERBOSE, "OnConferenceEvent");
                Guid l_conferenceGuid;
                // ConferenceVerifyEvent runs first, so ConferenceData is known to be non-null
                // before its guid string is parsed. A string that does not parse rejects the
                // event.
                if (!ConferenceVerifyEvent(a_event) || !Guid.TryParse(a_event.ConferenceData.guid, out l_conferenceGuid))
                {
                    Log.Write(log::Log.FileInfo(), log::Log.Prio.ERROR, "VerifyEvent returns false or a_event.ConferenceData.name is not parseable to a Guid!!!");
                    return;
                }
                Log.Write(log::Log.FileInfo(), log::Log.Prio.VERBOSE, "Event \"{0}\"", a_event.EventType);
                // This is a direct cast. If the GUID belongs to a call that is not a room, it
                // throws, and the outer catch logs it.
                FsSipPbxConferenceRoom l_confRoom = (FsSipPbxConferenceRoom)FindCall(l_conferenceGuid);
                // Init is the only event type accepted without an existing room. For Init the
                // found room, if any, is replaced by a newly created one below.
                if (l_confRoom == null && a_event.EventType != ConfSessionEventType.Init)
                {
                    Log.Write(log::Log.FileInfo(), log::Log.Prio.ERROR, "No conference found for the given Guid:[{0}]", l_conferenceGuid);
                    return;
                }
                // Any accepted event starts the timer again if it is stopped. This is how checking
                // resumes after the elapsed handler found no rooms and left the timer stopped.
                if (CheckConferenceTimer != null && CheckConferenceTimer.Enabled == false)
                {
                    CheckConferenceTimer.Start();
                }
                // Member events are sent to the room whatever their EventType, so they never reach
                // the switch below.
                if (a_event is SessionConfMemberEvent)
                {
                    l_confRoom.OnConferenceMember(a_event as SessionConfMemberEvent);
                }
                else
                {
                    // Exceptions from the room handlers are logged here, so the event ends quietly
                    // without reaching the outer handler.
                    try
                    {
                        switch (a_event.EventType)
                        {
                            case ConfSessionEventType.Init:
                                // The room is created from the GUID, and OnInit then receives the
                                // switch's conference data.
                                l_confRoom = ConferenceCreateNewRoom(l_conferenceGuid);
                                l_confRoom.OnInit(a_event.ConferenceData);
                                break;
                            case ConfSessionEventType.New:
                                l_confRoom.OnNew(a_event.ConferenceData);
                                break;
                            case ConfSessionEventType.Delete:
                                l_confRoom.OnDelete(a_event.ConferenceData);
                                break;
                            case ConfSessionEventType.Change:
                                // Change events are split by their runtime subclass. A floor
                                // change carries the old and new ids, a hidden-state change
                                // carries the data, and every other change goes to the general
                                // OnChange.
                                if (a_event is SessionConfChangeFloor l_evtChangeFloor)
                                {
                                    l_confRoom.OnFloorChange(l_evtChangeFloor.OldId, l_evtChangeFloor.NewId);
                                }
                                else if (a_event is SessionConfChangeHiddenState l_evtChangeHidden)
                                {
                                    l_confRoom.OnHiddenChange(l_evtChangeHidden.ConferenceData);
                                }
                                else
                                {
                                    l_confRoom.OnChange(a_event.ConferenceData);
                                }
                                break;
                            default:
                                Log.Write(log::Log.FileInfo(), log::Log.Prio.ERROR, "Event \"{0}\" is unknown or is not a Conference-Room event", a_event.EventType);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(log::Log.FileInfo(), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(log::Log.FileInfo(), ex);
            }
        }
        #endregion - - - - Methods ConferenceMember - - - -

        #region - - - - Conference - - - -
        /// <summary>
        /// Terminates the call represented by this FS_Conference object, updates conference states / features and initializes a new conference by the given FS_Conference object.
        /// </summary>
        /// <param name="a_conference">New conference object which should be created by FreeSwitch</param>
        /// <param name="a_mode">Instruct the underlying update mechanism (FS) which properties of the conference object should be updated.</param>
        /// <param name="a_async">Don't used</param>
        private void FsDoConferenceAction(FsConferenceData a_conference, FsConferenceUpdateMode a_mode, string a_async)
        {
            // Sends a create or update request for one conference. The request is rejected when
            // the data is null or its call GUID is empty. Success is fired for the GUID, the data
            // is converted under SyncRoot, the action is chosen from the mode, and a single-item
            // dbApiCmd is sent without waiting for a reply.
            if (a_conference == null || a_conference.CallGuid == Guid.Empty)
            {
                Log.Write(log::Log.FileInfo(), log::Log.Prio.ERROR, "FsSipPbx.FsConferenceData is null or the ID is not set!!!");
                return;
            }
            // --- Confirm call start with subsequent OnAlively event
            FireOnSuccess(new List<Guid>() { a_conference.CallGuid }, a_async);
            // --- Start initializing
            Log.Write(log::Log.FileInfo(), log::Log.Prio.VERBOSE, "Start initializing a conference. a_conference.ID:[{0}].",
                                   a_conference.CallGuid);
            // --- Set conference params
            using (TimedLock l_lock = TimedLock.Lock(SyncRoot))
            {
                Conference l_conference;
                // The conversion either returns true or throws. An exception leaves through the
                // using block, which releases the lock before it reaches the caller.
                if (!FsConferenceDataToConference(a_conference, out l_conference))
                {
                    Log.Write(log::Log.FileInfo(), log::Log.Prio.ERROR, "Could not convert FsSipPbx.FsConferenceData- to Conference-object!!!");
                    return;
                }
                // vc4bDbConference.conf.xml
                dbApiCmd l_conferenceObjStr = new dbApiCmd();
                switch (a_mode)
                {
                    case FsConferenceUpdateMode.Empty:
                        l_conferenceObjStr.action = FreeSwitchXmlLib.Action.@new;
                        break;
                    case FsConferenceUpdateMode.Members:
                        l_conferenceObjStr.action = FreeSwitchXmlLib.Action.update;
                        l_conference.actionExtension = ActionExtension.members;
                        break;
                    case FsConferenceUpdateMode.Room:
                        l_conferenceObjStr.action = FreeSwitchXmlLib.Action.update;
                        l_conference.actionExtension = ActionExtension.room;
                        break;
                    default:
                        Log.Write(log::Log.FileInfo(), log::Log.Prio.WARNING, "Mode \"{0}\" is not supported!", a_mode);
                        break;
                }
                // Exactly one conference is sent per command.
                l_conferenceObjStr.Items = new Conference[] { l_conference };
                SessionControl.Instance.LegControl                                                      // send async message, response will returned somewhere else
                              .SendCalberelDbMessage(l_conferenceObjStr);
            }   // END ... using (TimedLock l_lock = TimedLock.Lock(SyncRoot))
        }
        /// <summary>
        /// Build common TelOptions object with some needed configuration informations.
        /// </summary>
        /// <returns>New TelOptions object.</returns>
        private TelOptions GetConferenceTelOptions()
        {
            // Builds a new TelOptions on every call from ten configured properties, using fixed
            // key names. Each property is cast directly, so a property holding the wrong type
            // throws InvalidCastException. CheckTime is stored as a string and the others as ints.
            TelOptions l_telOptions = new TelOptions();

            l_telOptions.SetInt("PinLength", (int)Properties[CONFERENCE_RESOURCES.ConferencePinLength].Value);
            l_telOptions.SetInt("RoomCaps", (int)Properties[CONFERENCE_RESOURCES.ConferenceRoomCaps].Value);
            l_telOptions.SetInt("MemberCaps", (int)Properties[CONFERENCE_RESOURCES.ConferenceMemberCaps].Value);
            l_telOptions.SetInt("DeleteAfterDays", (int)Properties[CONFERENCE_RESOURCES.ConferenceDeleteAfterDays].Value);
            l_telOptions.SetInt("DeleteAfterDaysShort", (int)Properties[CONFERENCE_RESOURCES.ConferenceDeleteAfterDaysShort].Value);
            l_telOptions.SetString("CheckTime", (string)Properties[CONFERENCE_RESOURCES.ConferenceCheckTime].Value);
            l_telOptions.SetInt("ActivationCheckInterval", (int)Properties[CONFERENCE_RESOURCES.ConferenceActivationCheckInterval].Value);
            l_telOptions.SetInt("ActivationDeltaPre", (int)Properties[CONFERENCE_RESOURCES.ConferenceActivationDeltaPre].Value);
            l_telOptions.SetInt("ActivationDeltaPost", (int)Properties[CONFERENCE_RESOURCES.ConferenceActivationDeltaPost].Value);
            l_telOptions.SetInt("DialInIdLength", (int)Properties[CONFERENCE_RESOURCES.ConferenceDialInIdLength].Value);
            return l_telOptions;
        }
        /// <summary>
        /// Returns the xml configuration for FreeSwitch conference module.
        /// </summary>
        /// <returns>if any value is not set correctly NULL else an xml string </returns>
        private string GetConferenceConfigXML()
        {
            // Builds the FreeSWITCH conference module configuration: one "conference.conf" entry,
            // a "default" caller-control group with no controls, and a "default" profile. The
            // profile gets fixed parameters, then parameters from properties, then pass-through
            // "Conference_" properties. A second "screenShare" profile is added when screen
            // sharing is on. The serialized string is returned, or null after logging when
            // serialization fails.
            conference l_conferenceData = new conference();
            var l_config = new conferenceConfiguration();

            l_config.name = "conference.conf";
            l_config.description = "Audio Conference";

            // block callercontrols
            var l_configGroup = new conferenceConfigurationGroup();
            l_configGroup.name = "default";
            // An empty control array still makes the "default" group exist, and the profiles below
            // refer to it by name through caller-controls and moderator-controls.
            l_configGroup.control = new conferenceConfigurationGroupControl[] { };

            l_config.callercontrols = new conferenceConfigurationGroup[] { l_configGroup };

            // block profile/profile/profile
            var l_confProfileParams = new List<conferenceConfigurationProfileParam>();

            var l_confProfile = new conferenceConfigurationProfile();
            l_confProfile.name = "default";

            var l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "domain";
            // Values written as $${...} are passed through as literal text. Nothing here resolves
            // them.
            l_confProfileParam.value = "$${domain}";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "rate";
            l_confProfileParam.value = "8000";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "interval";
            l_confProfileParam.value = "20";
            l_confProfileParams.Add(l_confProfileParam);

            // The energy-level parameter is created here but added after comfort-noise, because
            // both values depend on the same flag. On, they are "true" and "300". Off, they are
            // "0" and "0".
            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "energy-level";
            conferenceConfigurationProfileParam l_confProfileParamComfortNoise = new conferenceConfigurationProfileParam();
            l_confProfileParamComfortNoise.name = "comfort-noise";
            if ((bool)Properties[CONFERENCE_RESOURCES.ConferenceComfortNoise].Value)
            {
                l_confProfileParamComfortNoise.value = "true";
                l_confProfileParam.value = "300";
            }
            else
            {
                l_confProfileParamComfortNoise.value = "0";
                l_confProfileParam.value = "0";
            }
            l_confProfileParams.Add(l_confProfileParamComfortNoise);
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "caller-controls";
            l_confProfileParam.value = "default";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "moderator-controls";
            l_confProfileParam.value = "default";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "ack-sound";
            l_confProfileParam.value = "beep.wav";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "nack-sound";
            l_confProfileParam.value = "beeperr.wav";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "muted-sound";
            l_confProfileParam.value = "conference/conf-muted.wav";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "unmuted-sound";
            l_confProfileParam.value = "conference/conf-unmuted.wav";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "moh-sound";
            l_confProfileParam.value = "$${hold_music}";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "enter-sound";
            l_confProfileParam.value = "tone_stream://%(200,0,500,600,700)";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "exit-sound";
            l_confProfileParam.value = "tone_stream://%(500,0,300,200,100,50,25)";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "kicked-sound";
            l_confProfileParam.value = "conference/conf-kicked.wav";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "locked-sound";
            l_confProfileParam.value = "conference/conf-locked.wav";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "is-locked-sound";
            l_confProfileParam.value = "conference/conf-is_locked.wav";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "is-unlocked-sound";
            l_confProfileParam.value = "conference/conf-is_unlocked.wav";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "pin-sound";
            l_confProfileParam.value = "conference/conf-pin.wav";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "bad-pin-sound";
            l_confProfileParam.value = "conference/conf-bad_pin.wav";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "caller-id-name";
            l_confProfileParam.value = "$${outbound_caller_name}";
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "caller-id-number";
            l_confProfileParam.value = "$${outbound_caller_id}";
            l_confProfileParams.Add(l_confProfileParam);

            // Joins the configured flags and the video flags with "|". For example, "flagA" with
            // video flags "flagB" gives "flagA|flagB". With only video it gives "flagB", and with
            // neither the parameter is still added with an empty value.
            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "conference-flags";
            StringBuilder conferenceFlags = new StringBuilder();

            if (!string.IsNullOrEmpty((string)Properties[CONFERENCE_RESOURCES.ConferenceFlags].Value))
            {
                conferenceFlags.Append((string)Properties[CONFERENCE_RESOURCES.ConferenceFlags].Value);
            }

            if ((bool)Properties[VIDEO_RESOURCES.VideoEnabled].Value)
            {
                if (conferenceFlags.Length > 0)
                    conferenceFlags.Append("|");
                conferenceFlags.Append((string)Properties[VIDEO_RESOURCES.VideoFlags].Value);
            }

            l_confProfileParam.value = conferenceFlags.ToString();
            l_confProfileParams.Add(l_confProfileParam);

            l_confProfileParam = new conferenceConfigurationProfileParam();
            l_confProfileParam.name = "suppress-events";
            l_confProfileParam.value = "stop-talking,start-talking";
            l_confProfileParams.Add(l_confProfileParam);

            // These video parameters exist only when video is enabled. Six come from properties;
            // auto-floor and both background colours are fixed.
            if ((bool)Properties[VIDEO_RESOURCES.VideoEnabled].Value)
            {
                l_confProfileParams.Add(new conferenceConfigurationProfileParam() { name = "video-mode", value = (string)Properties[VIDEO_RESOURCES.VideoMode].Value });
                l_confProfileParams.Add(new conferenceConfigurationProfileParam() { name = "video-quality", value = (string)Properties[VIDEO_RESOURCES.VideoQuality].Value });
                l_confProfileParams.Add(new conferenceConfigurationProfileParam() { name = "video-auto-floor-msec", value = "1000" });
                l_confProfileParams.Add(new conferenceConfigurationProfileParam() { name = "video-layout-name", value = (string)Properties[VIDEO_RESOURCES.VideoLayoutName].Value });
                l_confProfileParams.Add(new conferenceConfigurationProfileParam() { name = "video-canvas-size", value = (string)Properties[VIDEO_RESOURCES.VideoCanvasSize].Value });
                l_confProfileParams.Add(new conferenceConfigurationProfileParam() { name = "video-canvas-bgcolor", value = "#333333" });
                l_confProfileParams.Add(new conferenceConfigurationProfileParam() { name = "video-layout-bgcolor", value = "#000000" });
                l_confProfileParams.Add(new conferenceConfigurationProfileParam() { name = "video-codec-bandwidth", value = (string)Properties[VIDEO_RESOURCES.VideoCodecBandwidth].Value });
                l_confProfileParams.Add(new conferenceConfigurationProfileParam() { name = "video-fps", value = (string)Properties[VIDEO_RESOURCES.VideoFps].Value });
            }

            // Every property whose name starts with "Conference_" and has a non-empty string value
            // becomes a profile parameter named by the rest of the name. For example,
            // "Conference_max-members" becomes "max-members". A non-string value makes the cast
            // throw, which is logged, and the loop continues with the next property. These are
            // added after the fixed parameters, so duplicate names can occur.
            for (int i = 0; i < Properties.Count; i++)
            {
                try
                {
                    if (Properties[i] == null)
                    {
                        continue;
                    }
                    if (Properties[i].Name.StartsWith("Conference_") && !string.IsNullOrEmpty((string)Properties[i].Value))
                    {
                        string l_name = Properties[i].Name.Remove(0, "Conference_".Length);
                        string l_value = (string)Properties[i].Value;
                        var l_param = new conferenceConfigurationProfileParam();
                        l_param.name = l_name;
                        l_param.value = l_value;
                        l_confProfileParams.Add(l_param);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(log::Log.FileInfo(), ex);
                }
            }

            // The list is frozen into the array here, after the pass-through loop, so those
            // parameters are included.
            l_confProfile.param = l_confProfileParams.ToArray();

            // The array always has two slots. When screen sharing is off, slot 1 stays null.
            var l_confProfiles = new conferenceConfigurationProfile[2];
            l_confProfiles[0] = l_confProfile;

            if ((bool)Properties[VIDEO_RESOURCES.ScreenShareEnabled].Value)
            {
                // The screen-share profile has its own fixed caller-controls "none" and comfort
                // noise off, and takes every video value from the ScreenShare properties instead
                // of the Video ones.
                var l_confProfile2 = new conferenceConfigurationProfile();
                l_confProfile2.name = "screenShare";

                var l_confProfile2Params = new List<conferenceConfigurationProfileParam>();
                l_confProfile2Params.Add(new conferenceConfigurationProfileParam() { name = "domain", value = "$${domain}" });
                l_confProfile2Params.Add(new conferenceConfigurationProfileParam() { name = "interval", value = "20" });
                l_confProfile2Params.Add(new conferenceConfigurationProfileParam() { name = "caller-controls", value = "none" });
                l_confProfile2Params.Add(new conferenceConfigurationProfileParam() { name = "comfort-noise", value = "false" });
                l_confProfile2Params.Add(new conferenceConfigurationProfileParam() { name = "video-mode", value = (string)Properties[VIDEO_RESOURCES.ScreenShareVideoMode].Value });
                l_confProfile2Params.Add(new conferenceConfigurationProfileParam() { name = "video-quality", value = (string)Properties[VIDEO_RESOURCES.ScreenShareQuality].Value });
                l_confProfile2Params.Add(new conferenceConfigurationProfileParam() { name = "video-canvas-size", value = (string)Properties[VIDEO_RESOURCES.ScreenShareCanvasSize].Value });
                l_confProfile2Params.Add(new conferenceConfigurationProfileParam() { name = "video-codec-bandwidth", value = (string)Properties[VIDEO_RESOURCES.ScreenShareCodecBandwidth].Value });
                l_confProfile2Params.Add(new conferenceConfigurationProfileParam() { name = "video-fps", value = (string)Properties[VIDEO_RESOURCES.ScreenShareFps].Value });
                l_confProfile2Params.Add(new conferenceConfigurationProfileParam() { name = "video-layout-name", value = (string)Properties[VIDEO_RESOURCES.ScreenShareLayoutName].Value });
                l_confProfile2Params.Add(new conferenceConfigurationProfileParam() { name = "conference-flags", value = (string)Properties[VIDEO_RESOURCES.ScreenShareFlags].Value });
                l_confProfile2Params.Add(new conferenceConfigurationProfileParam() { name = "video-canvas-bgcolor", value = "#333333" });
                l_confProfile2Params.Add(new conferenceConfigurationProfileParam() { name = "video-layout-bgcolor", value = "#000000" });

                l_confProfile2.param = l_confProfile2Params.ToArray();
                l_confProfiles[1] = l_confProfile2;
            }

            l_config.profiles = l_confProfiles;

            l_conferenceData.configuration = l_config;

            // On failure the error text is logged and null is returned. Open then skips sending
            // the configuration.
            if (ConfigHelper.TryGetConfigXmlString(l_conferenceData, out string l_conferenceDataXMLString, out string error))
            {
                return l_conferenceDataXMLString;
            }
            else
            {
                Log.Write(log::Log.FileInfo(), log::Log.Prio.ERROR, error);
                return null;
            }
        }
        /// <summary>
        /// Deletes (not yet ended) "soft" conferences whose conference rooms have been empty (without member calls) for a time (see deleteAfterDaysShort given to vc4bConference module).
        /// Builds a list of all checked rooms (with ICall state Proceeding), builds a
        /// call cleanup object of this list and request FreeSwitch to cleanup the
        /// database based on this object.
        /// </summary>
        /// <param name="a_sender"></param>
        /// <param name="a_e"></param>
        private void OnConferenceCheckTimerElapsed(object a_sender, ElapsedEventArgs a_e)
        {
            // Stops the timer first so that ticks on thread-pool threads do not overlap while the
            // cleanup is sent. With no rooms it sends a cleanup built from null and leaves the
            // timer stopped. With rooms it sends their names and restarts. Any exception also
            // restarts it. The early return still runs the finally block.
            bool l_startTimer = false;
            try
            {
                CheckConferenceTimer.Stop();
                dbApiCmd l_conferenceCleanupObj;
                // The room list comes from a snapshot of the calls, so rooms added or removed
                // during the tick show up only at the next one.
                List<FsSipPbxConferenceRoom> l_conferences = FsGetAllConferenceRooms();
                if (l_conferences.Count == 0)
                { // no member - stop timer
                    l_conferenceCleanupObj = FreeSwitchXmlLib.ConferenceHelper.FsXmlLibConference.GetCleanupConferencesObj(null);
                }
                else
                { // member inside a conference found - go ahead!
                    // Each room is passed only by its Name. No other room data goes into the
                    // cleanup object.
                    l_conferenceCleanupObj = FreeSwitchXmlLib.ConferenceHelper.FsXmlLibConference.GetCleanupConferencesObj
                        (l_conferences.Select(r => new Conference() { name = r.Name }).ToList());
                    l_startTimer = true;
                }
                SessionControl.Instance.LegControl
                               .SendCalberelDbMessage(l_conferenceCleanupObj);
                return;
            }
            catch (Exception ex)
            {
                l_startTimer = true;
                Log.Write(log::Log.FileInfo(), ex);
            }
            finally
            {
                if (l_startTimer)
                {
                    CheckConferenceTimer.Start();
                }
            }
        }
        /// <summary>
        /// Reformat the given FS_Conference to the FsXmlLib FreeSwitchXmlLib.Conference object.
        /// If anything went wrong at here we must stop recording of this conference and
        /// refuse the creation finally by SendResponse(errId) of the conference.
        /// </summary>
        /// <param name="a_conferenceIn">[in] FS_Conference object.</param>
        /// <param name="a_conferenceOut">[out] FsXmlLib Conference object.</param>
        /// <returns>
        /// Either conferenceOut will calculated sucessfully <returns>true</returns>
        /// or anything went wrong and an exception will thrown <return>false</return>
        /// </returns>
        private bool FsConferenceDataToConference(FsConferenceData a_conferenceIn, out Conference a_conferenceOut)
        {
            // Maps the line-side conference data onto the XML library object. The name is the DB
            // GUID, guid is the call GUID, and times are DateTime ticks (100 ns units).
            // Capabilities are cast to int. Only the flags and language are worked out, and
            // members with an empty DB GUID are skipped. The only return gives true, so failures
            // show up as exceptions.
            a_conferenceOut = new Conference();
            a_conferenceOut.name = a_conferenceIn.DBGuid.ToString();
            a_conferenceOut.guid = a_conferenceIn.CallGuid.ToString();
            a_conferenceOut.subject = a_conferenceIn.Subject;
            a_conferenceOut.groupName = a_conferenceIn.GroupName;
            a_conferenceOut.startTime = a_conferenceIn.StartTime.Ticks;
            a_conferenceOut.endTime = a_conferenceIn.ExpectedEndTime.Ticks;
            a_conferenceOut.cnoServiceId = a_conferenceIn.CnoServiceID.ToString();
            a_conferenceOut.profileName = a_conferenceIn.GatewayName;
            a_conferenceOut.capabilities = (int)a_conferenceIn.Capabilities;
            a_conferenceOut.moderatorPassword = a_conferenceIn.ModeratorPassword;
            a_conferenceOut.memberPassword = a_conferenceIn.MemberPassword;

            // The two room conditions are added to the flags independently: locking new members
            // adds EWaitingRoom, and the Ended state adds ending.
            if (a_conferenceIn.StateFlags.HasFlag(enumConferenceRoomStateFlags.LockNewMembers))
            {
                a_conferenceOut.flags |= ConferenceFlags.EWaitingRoom;
            }
            if (a_conferenceIn.States == enumConferenceRoomStates.Ended)
            {
                a_conferenceOut.flags |= ConferenceFlags.ending;
            }
            // The extended string is set as a whole from the line property, in the form
            // "autoAuthEnabled=true;" or "autoAuthEnabled=false;".
            if ((bool)Properties[CONFERENCE_RESOURCES.ConferenceAutoAuthEnabled].Value)
            {
                a_conferenceOut.extended = "autoAuthEnabled=true;";
            }
            else
            {
                a_conferenceOut.extended = "autoAuthEnabled=false;";
            }

            Language l_language;
            // A null culture and any language other than de, fr or it both give English. For
            // example, "es-ES" has the two-letter name "es" and falls to the default.
            if (a_conferenceIn.Culture == null)
            {
                a_conferenceOut.language = Language.en;
            }
            else
            {
                switch (a_conferenceIn.Culture.TwoLetterISOLanguageName)
                {
                    case "en":
                        l_language = Language.en;
                        break;
                    case "de":
                        l_language = Language.de;
                        break;
                    case "fr":
                        l_language = Language.fr;
                        break;
                    case "it":
                        l_language = Language.it;
                        break;
                    default:
                        l_language = Language.en;
                        break;
                }
                a_conferenceOut.language = l_language;
            }

            var l_n_members = new List<ConferenceMember>();
            // Members are copied in input order. A member with an empty DB GUID is logged and left
            // out, while the rest of the conference is still sent.
            foreach (FsConferenceData.FsConferenceMemberData l_member in a_conferenceIn.Members)
            {
                if (l_member.DBGuid == Guid.Empty)
                {
                    Log.Write(log::Log.FileInfo(), log::Log.Prio.ERROR, "Data in FS_ConferenceMemberData are not complete the member will ignored!!!");
                    continue;
                }
                else
                {
                    ConferenceMember l_n_member = new ConferenceMember();
                    l_n_member.name = l_member.DBGuid.ToString();
                    l_n_member.guid = l_member.CallGuid.ToString();
                    l_n_member.id = l_member.UserId.ToString();
                    l_n_member.idIsXPhoneUser = l_member.IsXPhoneUserGuid;
                    l_n_member.dialinId = l_member.DialinId;
                    l_n_member.toHeader = l_member.GetDialInNumbers();
                    l_n_member.alternativeDialInData = l_member.GetAlternativeDialInNumbers();
                    l_n_member.capabilities = (int)l_member.Capabilities;
                    l_n_member.conferenceCallingNumberExt = l_member.GetDialInData();
                    l_n_member.xmppAddress = l_member.XmppAddress;
                    l_n_member.displayName = l_member.DisplayName;
                    l_n_member.dnReference = l_member.DnReference;
                    // Activator and Creator are tested separately, so a member can have both
                    // flags.
                    if ((l_member.ExtendedFlags & FsConferenceData.FsConferenceMemberData.enumExtendedFlags.Activator) != 0)
                    {
                        l_n_member.extendedFlags |= ConferenceMemberExtendedFlags.activator;
                    }
                    if ((l_member.ExtendedFlags & FsConferenceData.FsConferenceMemberData.enumExtendedFlags.Creator) != 0)
                    {
                        l_n_member.extendedFlags |= ConferenceMemberExtendedFlags.creator;
                    }
                    // The email array is only set when there are addresses. Otherwise the field
                    // keeps its default.
                    if (l_member.EmailAddresses != null && l_member.EmailAddresses.Count > 0)
                    {
                        l_n_member.emailAddresses = l_member.EmailAddresses.ToArray();
                    }
                    // Only Owner and Moderator have their own roles. Every other member type is
                    // sent as a plain member.
                    switch (l_member.MemberType)
                    {
                        case FsConferenceData.FsConferenceMemberData.enumMemberType.Owner:
                            l_n_member.type = Role.owner;
                            break;
                        case FsConferenceData.FsConferenceMemberData.enumMemberType.Moderator:
                            l_n_member.type = Role.moderator;
                            break;
                        default:
                            l_n_member.type = Role.member;
                            break;
                    }
                    // The uuid is read from the member's extended option string, with the object's
                    // current uuid as the fallback when the key is missing.
                    if (!string.IsNullOrEmpty(l_member.Extended))
                    {
                        TelOptions l_ext = new TelOptions(l_member.Extended);
                        l_n_member.uuid = l_ext.GetString("uuid", l_n_member.uuid);
                    }
                    // From headers are set only for a non-empty sequence. Count() walks the
                    // sequence once for the check and ToArray walks it again.
                    if (l_member.PossibleFromNumbers != null && l_member.PossibleFromNumbers.Count() > 0)
                    {
                        l_n_member.fromHeaders = l_member.PossibleFromNumbers.ToArray();
                    }
                    // A null list leaves the field unset, while an empty list produces an empty
                    // array. Each GUID is sent in its default string form.
                    if (l_member.DependCallGuids != null)
                    {
                        var l_depCallGuids = new List<string>();
                        foreach (var l_dependCallGuid in l_member.DependCallGuids)
                        {
                            l_depCallGuids.Add(l_dependCallGuid.ToString());
                        }
                        l_n_member.dependCallGuids = l_depCallGuids.ToArray();
                    }
                    l_n_members.Add(l_n_member);
                }   // END ... else ... if (l_member.DBGuid == Guid.Empty)
            }   // END ... foreach (FS_ConferenceMemberData l_member in a_conferenceIn.Members)

            a_conferenceOut.members = l_n_members.ToArray();

            return true;
        }
        /// <summary>
        /// Verify a conference event for validity.
        /// </summary>
        /// <param name="a_event"></param>
        private bool ConferenceVerifyEvent(SessionConferenceEventArgs a_event)
        {
            // Rejects a null event, an event without conference data, and a member event whose
            // members array is null or empty. Each rejection is logged as an error, and
            // OnConferenceEvent then drops the event.
            if (a_event == null)
            {
                Log.Write(log::Log.FileInfo(), log::Log.Prio.ERROR, "SessionConferenceEventArgs a_event is null!");
                return false;
            }
            if (a_event.ConferenceData == null)
            {
                Log.Write(log::Log.FileInfo(), log::Log.Prio.ERROR, "SessionConferenceEventArgs a_event.ConferenceData is null!");
                return false;
            }
            if (a_event is SessionConfMemberEvent)
            {
                if ((a_event.ConferenceData.members == null) ||
                        (a_event.ConferenceData.members.Length == 0))
                {
                    Log.Write(log::Log.FileInfo(), log::Log.Prio.ERROR, "SessionConfMemberEvent a_event.ConferenceData.members is null or have not a member!");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Factory method to create a new conference room object.
        /// </summary>
        /// <param name="a_guid">Guid of new calls.</param>
        /// <returns>New conference room object.</returns>
        private FsSipPbxConferenceRoom ConferenceCreateNewRoom(Guid a_guid)
        {
            // An empty GUID gives null after logging. The type passed to CreateNewCall is the one
            // CreateCall maps to FsSipPbxConferenceRoom, and the new room is given this line's log
            // instance.
            if (a_guid == Guid.Empty)
            {
                Log.Write(log::Log.FileInfo(), log::Log.Prio.ERROR, "The a_guid may not be empty!!!");
                return null;
            }
            FsSipPbxConferenceRoom l_callConference = CreateNewCall(a_guid, typeof(ConferenceRoomCall)) as FsSipPbxConferenceRoom;
            l_callConference.InitNewRoom(Log);
            return l_callConference;
        }
        /// <summary>
        /// One shared read-only empty list is returned by the member lookups, so an empty result
        /// creates no new object and callers cannot add to it.
        /// </summary>
        static readonly IReadOnlyList<FsSipPbxConferenceMember> m_emptyConferenceMembers = new List<FsSipPbxConferenceMember>().AsReadOnly();
        /// <summary>
        /// Returns a new list of the rooms in the current call snapshot. Later changes to the calls
        /// do not affect it.
        /// </summary>
        public List<FsSipPbxConferenceRoom> FsGetAllConferenceRooms()
        {
            return SnapshotCalls.OfType<FsSipPbxConferenceRoom>().ToList();
        }
        /// <summary>
        /// Scans the call snapshot in order and returns the first room the predicate accepts. Calls
        /// that are not rooms are skipped, and a null predicate or no match gives null.
        /// </summary>
        public FsSipPbxConferenceRoom FsFindConferenceRoom(Predicate<FsSipPbxConferenceRoom> a_predicate)
        {
            if (a_predicate == null)
            {
                return null;
            }
            foreach (ICall l_call in SnapshotCalls)
            {
                if (l_call is FsSipPbxConferenceRoom l_confRoom && a_predicate(l_confRoom))
                {
                    return l_confRoom;
                }
            }
            return null;
        }
        #endregion - - - - Conference - - - -
        #endregion - - - - - Methods - - - -
    }
}
