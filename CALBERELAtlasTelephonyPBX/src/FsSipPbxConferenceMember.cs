/*
 * Represents one conference member on the switch side. It turns member events from the switch into
 * state, flag and data events of the base member, and it sends client commands for that member
 * back to the switch. The event handlers take SyncRoot, do their work between BeginStateChange and
 * EndStateChange, and end by firing state and/or data events. ChannelUuid and FsMemberId tie the
 * member to its switch channels and member ids: incoming events are matched against them, and
 * commands are addressed to them. Mute, Deaf and the other commands change no local flags; the
 * Mute, Deaf and Talking flags change only when OnChange reads the flags the switch reports.
 * InitNewMember must run before any handler, because every handler logs through Log.
 */
namespace CALBEREL.Atlas.Telephony.PBX {

using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Threading.Tasks;

using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;

/// <summary>
/// Sealed member type. The base ConferenceMemberCall owns SyncRoot, the state, flag and caps
/// properties and the Fire* events that this class raises.
/// </summary>
public sealed class FsSipPbxConferenceMember : ConferenceMemberCall
{
    //
    // Declarations
    //

    private Boolean m_onPerfmonAdded;
    /// <summary>
    /// Flags that this class only ever adds and never clears: Secure, Insecure, Moderator,
    /// Organizer, Accept and Notice. Several handlers build a new flag set from scratch and OR
    /// these back in, so a flag once reached survives later events. For example, a moderator who
    /// hangs up is still reported as Moderator.
    /// </summary>
    private enumConferenceMemberStateFlags OneWayMemberStateFlags;
    /// <summary>
    /// Set only by InitNewMember and null until then; every handler writes to it.
    /// </summary>
    private XccLineLog Log { get; set; }

    /// <summary>
    /// Both lists start empty and not null, so the lookups and Contains calls below need no null
    /// check.
    /// </summary>
    public FsSipPbxConferenceMember()
    {
        this.ChannelUuid = new List<string>();
        this.FsMemberId = new List<string>();
    }

    /// <summary>
    /// Organizer is checked first, so it wins over Moderator. An organizer carries both flags (see
    /// OnInit): flags Organizer|Moderator give Role.organizer, Moderator alone gives
    /// Role.moderator, and neither gives Role.member.
    /// </summary>
    internal Role MemberRole
    {
        get
        {
            lock (SyncRoot)
            {
                if (this.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Organizer))
                    return Role.organizer;

                if (this.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Moderator))
                    return Role.moderator;

                return Role.member;
            }
        }
    }

    /// <summary>
    /// Channels of this member. OnNewRinging and OnNew add to it and OnHangup removes from it. The
    /// member drops back to Connected only when the list becomes empty, so one member can hold
    /// several channels.
    /// </summary>
    public List<string> ChannelUuid { get; private set; }
    /// <summary>
    /// Member ids the switch assigned. OnNew appends one on every join event and nothing in this
    /// class removes them. Every switch command passes the whole list.
    /// </summary>
    public List<string> FsMemberId { get; private set; }

    /// <summary>
    /// An `as` cast, so this is null when Line is of another type. Handlers that reach FsSipPbx
    /// through it assume it is not.
    /// </summary>
    internal FsSipPbxLine XccLine
    {
        get { return this.Line as FsSipPbxLine; }
    }

    /// <summary>
    /// Only the Secure and Insecure bits of a_stateFlags are read; all other bits are ignored. Each
    /// bit can trigger at most one event per member, because it is recorded in the one-way set the
    /// first time. Example: the first call with Secure fires a state event; a second call with
    /// Secure finds it recorded and fires nothing.
    /// </summary>
    internal void AddMemberStateFlags(enumConferenceMemberStateFlags a_stateFlags)
    {
        lock (SyncRoot)
        {
            Boolean memberStateChanged = false;
            BeginStateChange();
            try
            {
                // The base is the current flags, not the one-way set, so flags such as Hide stay
                // in the fired event.
                enumConferenceMemberStateFlags stateFlags = this.ConferenceMemberStateFlags;

                if ((OneWayMemberStateFlags & enumConferenceMemberStateFlags.Secure) == 0
                    && (a_stateFlags & enumConferenceMemberStateFlags.Secure) != 0)
                {
                    OneWayMemberStateFlags |= enumConferenceMemberStateFlags.Secure;
                    stateFlags |= enumConferenceMemberStateFlags.Secure;
                    memberStateChanged = true;
                }

                if ((OneWayMemberStateFlags & enumConferenceMemberStateFlags.Insecure) == 0
                    && (a_stateFlags & enumConferenceMemberStateFlags.Insecure) != 0)
                {
                    OneWayMemberStateFlags |= enumConferenceMemberStateFlags.Insecure;
                    stateFlags |= enumConferenceMemberStateFlags.Insecure;
                    memberStateChanged = true;
                }

                // State and caps are passed through unchanged; only the flags differ from what was
                // last fired.
                if (memberStateChanged)
                {
                    FireOnConferenceMemberState(this.ConferenceMemberState, stateFlags, this.ConferenceMemberCaps);
                }
            }
            catch (Exception exp)
            {
                Log.Write(Log.FileInfo(), exp);
            }
            finally
            {
                // The flag tells EndStateChange whether an event was actually raised during this
                // change.
                EndStateChange(memberStateChanged);
            }
        }
    }

    /// <summary>
    /// Must be called before any event handler or command, because each of them logs through Log.
    /// </summary>
    internal void InitNewMember(XccLineLog a_log)
    {
        Log = a_log;
    }

    /// <summary>
    /// a_caps is this member's TransferModes if the asked user is this member's user, or if any of
    /// that user's members in the room is a moderator; otherwise it is None. The return value says
    /// whether the user has a member in the room at all, counting only non-disconnected members
    /// while the room is live.
    /// </summary>
    public override Boolean GetUserAccess(Guid a_userId, Boolean a_isXPhoneUserGuid, out enumTransferModes a_caps)
    {
        List<ConferenceMemberCall> memberList = this.ConferenceRoom.FindConferenceMemberByUserId(a_userId);

        if (this.ConferenceMemberData.UserId == a_userId || memberList.Any(m => m.ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Moderator)))
        {
            a_caps = this.TransferModes;
        }
        else
        {
            a_caps = enumTransferModes.None;
        }

        // Example: the user has two members, one Disconnected, and the room is live: the count is
        // 1 and the result is true. If the room is disconnected, the Disconnected member alone
        // would also give true.
        if (this.ConferenceRoom != null
            && this.ConferenceRoom.State != enumCallStates.Disconnected)
            return (memberList.Count(m => m.State != enumCallStates.Disconnected) > 0);

        return (memberList.Count > 0);
    }

    /// <summary>
    /// Reports a member known to the room but without an active channel. It fires Connected with
    /// only Ok, Orbit, SetRole and RoleOrganizer caps, and no Hangup, Mute or Volume, which OnNew
    /// grants once a channel joins. A null member is logged and ignored before any counter is
    /// touched.
    /// </summary>
    public void OnInit(ConferenceMember a_member)
    {
        try
        {
            if (a_member == null)
            {
                Log.Write(Log.FileInfo(), Log.Prio.High, "a_member is null!");
                return;
            }

            Log.Write(Log.FileInfo(), Log.Prio.Info, "Begin OnInit");

            // Counted here and flagged so that OnNew does not count the same member a second time;
            // OnDelete decrements this count.
            XccLine.FsSipPbx.IncrementConferenceMemberCount();
            m_onPerfmonAdded = true;
            lock (this.SyncRoot)
            {
                enumConferenceMemberCaps memberCaps = enumConferenceMemberCaps.Ok
                    | enumConferenceMemberCaps.Orbit
                    | enumConferenceMemberCaps.SetRole | enumConferenceMemberCaps.RoleOrganizer;

                // An organizer also gets Moderator, so role checks that test only Moderator accept
                // organizers too.
                if (a_member.type == Role.moderator)
                    OneWayMemberStateFlags |= enumConferenceMemberStateFlags.Moderator;
                else if (a_member.type == Role.organizer)
                    OneWayMemberStateFlags |= enumConferenceMemberStateFlags.Organizer | enumConferenceMemberStateFlags.Moderator;

                if ((a_member.extendedFlags & ConferenceMemberExtendedFlags.idIsInsecure) != 0)
                {
                    OneWayMemberStateFlags |= enumConferenceMemberStateFlags.Insecure;
                }

                if ((a_member.extendedFlags & ConferenceMemberExtendedFlags.idIsSecure) != 0)
                {
                    OneWayMemberStateFlags |= enumConferenceMemberStateFlags.Secure;
                }

                // The fired flags are exactly the one-way set; nothing from the current
                // ConferenceMemberStateFlags is carried over.
                enumConferenceMemberStateFlags memberStateFlags = OneWayMemberStateFlags;

                FireOnConferenceMemberState(enumConferenceMemberStates.Connected, memberStateFlags, memberCaps);
                Log.Write(Log.FileInfo(), Log.Prio.Info, "MemberData\r\n\tSubject: {0}\r\n\tConference DB Guid: {1}\r\n\tMember Type: {2}{3}",
                    this.ConferenceRoom.ConferenceRoomData.Subject,
                    this.ConferenceRoom.ConferenceRoomData.DBGuid,
                    (ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Organizer) ? "Organizer" : (ConferenceMemberStateFlags.HasFlag(enumConferenceMemberStateFlags.Moderator) ? "Moderator" : "Member")),
                    this.ConferenceMemberData);
                FireOnConferenceMemberData();
            }
        }
        catch (Exception exp)
        {
            Log.Write(Log.FileInfo(), exp);
        }
    }

    /// <summary>
    /// Handles a channel joining the conference on the switch. The total member count is raised
    /// only if OnInit has not already raised it, while the active count is raised every time and
    /// OnHangup lowers it. For a member already in Connected state, the event must pass the room's
    /// verification or it is ignored.
    /// </summary>
    public void OnNew(ConferenceMember a_member, Boolean a_isActive = true)
    {
        try
        {
            Log.Write(Log.FileInfo(), Log.Prio.Info, "Begin OnNew");

            if (!this.m_onPerfmonAdded)
            {
                this.XccLine.FsSipPbx.IncrementConferenceMemberCount();
            }
            this.XccLine.FsSipPbx.IncrementConferenceMemberActiveCount();

            using (TimedLock.Lock(this.SyncRoot))
            {
                if (this.ConferenceMemberState.HasFlag(enumConferenceMemberStates.Connected)
                    && !VerifyMemberEvent(a_member, false))
                {
                    return;
                }

                // The update object collects data changes, and FireOnConferenceMemberData
                // publishes them at the end.
                ConferenceMemberData.UpdateData updateData = this.ConferenceMemberData.BeginUpdate();
                // A channel that rang before it joined is already listed.
                if (!this.ChannelUuid.Contains(a_member.uuid))
                    this.ChannelUuid.Add(a_member.uuid);
                // Appended on every join event without a duplicate check.
                this.FsMemberId.Add(a_member.id);
                updateData.EnergyLvl = a_member.property.energy;
                // The caller number stays empty unless the first From header is present, non-empty
                // and, once lower-cased, not equal to the anonymous marker. Example: headers
                // ["1234"] give "1234", while null, [] or [""] give "".
                String fromHeaderTemp = "";
                // we are getting anonymous through fromHeaders... so let's read the hint
                if (a_member.fromHeaders != null && a_member.fromHeaders.Length > 0
                        && !String.IsNullOrEmpty(a_member.fromHeaders[0])
                        && a_member.fromHeaders[0].ToLower() != StringHelper.AnonymousString)
                {
                    fromHeaderTemp = a_member.fromHeaders[0];
                }
                updateData.CallerFromNumber = fromHeaderTemp;

                // Starts from the one-way set. A moderator flag reported by the switch is also
                // stored there, so it persists past this event.
                enumConferenceMemberStateFlags memberStateFlags = this.OneWayMemberStateFlags;

                if (a_member.property.flags.HasFlag(ConfMemberFlags.moderator))
                {
                    memberStateFlags |= enumConferenceMemberStateFlags.Moderator;
                    this.OneWayMemberStateFlags |= enumConferenceMemberStateFlags.Moderator;
                }

                // The test is equality, not HasFlag: Talking is set only when talking is the sole
                // flag the switch reports.
                if (a_member.property != null && a_member.property.flags == ConfMemberFlags.talking)
                {
                    memberStateFlags |= enumConferenceMemberStateFlags.Talking;
                }

                // Caps of a member with a live channel. Compare them with the smaller sets fired
                // by OnInit and OnHangup.
                enumConferenceMemberCaps memberCaps = enumConferenceMemberCaps.Ok
                    | enumConferenceMemberCaps.Hangup
                    | enumConferenceMemberCaps.SetRole | enumConferenceMemberCaps.RoleOrganizer
                    | enumConferenceMemberCaps.Volume
                    | enumConferenceMemberCaps.Mute | enumConferenceMemberCaps.EnergyThreshold
                    | enumConferenceMemberCaps.Undeaf | enumConferenceMemberCaps.Unmute
                    | enumConferenceMemberCaps.RingingLine;


                FireOnConferenceMemberState(enumConferenceMemberStates.Connecting, memberStateFlags, memberCaps);
                Log.Write(Log.FileInfo(), Log.Prio.Info, "MemberData\r\n\tSubject: " + this.ConferenceRoom.ConferenceRoomData.Subject + "\r\n"
                    + String.Format("\tConference DB Guid: {0}\r\n", this.ConferenceRoom.ConferenceRoomData.DBGuid)
                    + String.Format("\tCaller Number: {0}{1}", fromHeaderTemp, this.ConferenceMemberData));

                FireOnConferenceMemberData(updateData);

            }
        }
        catch (Exception exp)
        {
            Log.Write(Log.FileInfo(), exp);
        }
    }

    /// <summary>
    /// Handles a channel that rings before joining. It is verified without the property check, and
    /// its uuid is recorded so that OnNew does not add it again. The member is fired as Ringing
    /// with only the RingingLine cap, keeping Hide from the current flags plus the one-way set.
    /// </summary>
    public void OnNewRinging(ConferenceMember a_member)
    {
        Log.Write(Log.FileInfo(), Log.Prio.Info, "Begin OnNewRinging");
        if (!VerifyMemberEvent(a_member, false))
        {
            return;
        }

        lock (SyncRoot)
        {
            BeginStateChange();
            try
            {
                ConferenceMemberData.UpdateData updateData = this.ConferenceMemberData.BeginUpdate();
                enumConferenceMemberStates memberState = enumConferenceMemberStates.Ringing;
                enumConferenceMemberCaps memberCaps = enumConferenceMemberCaps.RingingLine;

                this.ChannelUuid.Add(a_member.uuid);
                // With no From headers the caller number is left unchanged. Unlike OnNew, the
                // anonymous marker is compared case-sensitively and without lower-casing.
                if (a_member.fromHeaders != null && a_member.fromHeaders.Length > 0)
                {
                    if (String.IsNullOrEmpty(a_member.fromHeaders[0]))
                    {
                        updateData.CallerFromNumber = "";
                    }
                    else
                    {
                        updateData.CallerFromNumber = a_member.fromHeaders[0] == StringHelper.AnonymousString ? "" : a_member.fromHeaders[0];
                    }
                }

                enumConferenceMemberStateFlags memberStateFlags = (this.ConferenceMemberStateFlags & enumConferenceMemberStateFlags.Hide)
                                                                  | this.OneWayMemberStateFlags;
                FireOnConferenceMemberState(memberState, memberStateFlags, memberCaps);
                Log.Write(Log.FileInfo(), Log.Prio.Info, "MemberData\r\n\tSubject: " + this.ConferenceRoom.ConferenceRoomData.Subject + "\r\n"
                    + String.Format("\tConference DB Guid: {0}{1}", this.ConferenceRoom.ConferenceRoomData.DBGuid, this.ConferenceMemberData));

                FireOnConferenceMemberData(updateData);
            }
            catch (Exception exp)
            {
                Log.Write(Log.FileInfo(), exp);
            }
            finally
            {
                EndStateChange();
            }
        }
    }

    /// <summary>
    /// Refreshes the member's identity data from the switch. A security change is raised when the
    /// user-type flag or the parsed user id differs from the stored value. An id that is not a Guid
    /// leaves UserId as it was. A reported moderator who is not an organizer is promoted locally
    /// and a role change is sent to the switch.
    /// </summary>
    public void OnUpdate(ConferenceMember a_member)
    {
        Log.Write(Log.FileInfo(), Log.Prio.High, "Begin OnUpdate");
        if (!VerifyMemberEvent(a_member, false))
        {
            return;
        }

        Boolean fireSecurityChanged = false;

        lock (SyncRoot)
        {
            BeginStateChange();
            try
            {
                ConferenceMemberData.InitData updateData = this.ConferenceMemberData.BeginInit(false);

                if (updateData.IsXPhoneUserGuid != a_member.idIsXPhoneUser)
                {
                    fireSecurityChanged = true;
                }
                updateData.IsXPhoneUserGuid = a_member.idIsXPhoneUser;

                updateData.UserXmpp = a_member.xmppAddress;

                Guid xphoneUserId;
                if (Guid.TryParse(a_member.id, out xphoneUserId))
                {
                    if (updateData.UserId != xphoneUserId)
                    {
                        fireSecurityChanged = true;
                    }
                    updateData.UserId = xphoneUserId;
                }

                updateData.DialInId = a_member.dialinId;
                updateData.DisplayName = a_member.displayName;
                updateData.DnReference = a_member.dnReference;
                if (a_member.emailAddresses != null)
                {
                    // Copied into new lists, so the stored data does not share the event's arrays.
                    updateData.EmailAddresses = new List<String>(a_member.emailAddresses);
                }
                if (a_member.fromHeaders != null)
                {
                    updateData.StoredFromNumbers = new List<String>(a_member.fromHeaders);
                }

                Boolean isUpdatedMemberStateFlags = false;
                enumConferenceMemberStates memberState = this.ConferenceMemberState;
                enumConferenceMemberCaps memberCaps = this.ConferenceMemberCaps;
                enumConferenceMemberStateFlags memberStateFlags = this.ConferenceMemberStateFlags
                                                                  | this.OneWayMemberStateFlags;
                // Example: type moderator on a plain member adds Moderator (also to the one-way
                // set) and sends ChangeRole. On an organizer nothing changes, so its role is not
                // lowered.
                if (a_member.type == Role.moderator && !memberStateFlags.HasFlag(enumConferenceMemberStateFlags.Organizer))
                {
                    isUpdatedMemberStateFlags = true;
                    memberStateFlags |= enumConferenceMemberStateFlags.Moderator;
                    this.OneWayMemberStateFlags |= enumConferenceMemberStateFlags.Moderator;
                    // ChangeRole validates the string and passes the role to SessionControl with
                    // this member's channels and ids.
                    ChangeRole(Role.moderator.ToString(), null);
                }

                FireOnConferenceMemberData(updateData);
                if (isUpdatedMemberStateFlags)
                {
                    FireOnConferenceMemberState(memberState, memberStateFlags, memberCaps);
                }
            }
            catch (Exception exp)
            {
                Log.Write(Log.FileInfo(), exp);
            }
            finally
            {
                EndStateChange();
            }
        }

        // Fired only after the lock is released and the state change has ended.
        if (fireSecurityChanged)
        {
            FireOnSecurityChanged();
        }
    }

    /// <summary>
    /// Synchronises Mute, Deaf and Talking with the flags the switch reports, using the full
    /// verification including the property check. Each flag is toggled only on a mismatch: Mute
    /// corresponds to the absence of speak, and Deaf to the absence of hear. Example: the local
    /// Mute flag is set while the switch reports speak, so Mute is cleared and the Unmute cap is
    /// added.
    /// </summary>
    public void OnChange(ConferenceMember a_member)
    {
        Log.Write(Log.FileInfo(), Log.Prio.High, "Begin OnChange");
        if (!VerifyMemberEvent(a_member))
        {
            return;
        }

        lock (SyncRoot)
        {
            BeginStateChange();
            try
            {
                // memberCaps starts from the current caps, so the Zero test below passes whenever
                // the member already has any cap.
                enumConferenceMemberCaps memberCaps = this.ConferenceMemberCaps;
                enumConferenceMemberStateFlags memberStateFlags = this.ConferenceMemberStateFlags;
                ConferenceMemberData.UpdateData updateData = this.ConferenceMemberData.BeginUpdate();

                Log.Write(Log.FileInfo(), Log.Prio.High, "Start update ConferenceMemberStateFlags");
                Log.Write(Log.FileInfo(), Log.Prio.High, memberStateFlags.ToString());
                if (memberStateFlags.HasFlag(enumConferenceMemberStateFlags.Mute) && a_member.property.flags.HasFlag(ConfMemberFlags.speak))
                {
                    memberStateFlags &= ~enumConferenceMemberStateFlags.Mute;
                    memberCaps |= enumConferenceMemberCaps.Unmute;
                }
                else if (!memberStateFlags.HasFlag(enumConferenceMemberStateFlags.Mute) && !a_member.property.flags.HasFlag(ConfMemberFlags.speak))
                {
                    memberStateFlags |= enumConferenceMemberStateFlags.Mute;
                    memberCaps |= enumConferenceMemberCaps.Unmute;
                }

                if (memberStateFlags.HasFlag(enumConferenceMemberStateFlags.Deaf) && a_member.property.flags.HasFlag(ConfMemberFlags.hear))
                {
                    memberStateFlags &= ~enumConferenceMemberStateFlags.Deaf;
                    memberCaps |= enumConferenceMemberCaps.Undeaf;
                }
                else if (!memberStateFlags.HasFlag(enumConferenceMemberStateFlags.Deaf) && !a_member.property.flags.HasFlag(ConfMemberFlags.hear))
                {
                    memberStateFlags |= enumConferenceMemberStateFlags.Deaf;
                    memberCaps |= enumConferenceMemberCaps.Undeaf;
                }

                // Energy is reset to 0 when talking stops and taken from the switch's current
                // energy when it starts.
                if (memberStateFlags.HasFlag(enumConferenceMemberStateFlags.Talking) && !a_member.property.flags.HasFlag(ConfMemberFlags.talking))
                {
                    updateData.CurrentEnergyLvl = 0;
                    memberStateFlags &= ~enumConferenceMemberStateFlags.Talking;
                    memberCaps |= enumConferenceMemberCaps.Talking;
                }
                else if (!memberStateFlags.HasFlag(enumConferenceMemberStateFlags.Talking) && a_member.property.flags.HasFlag(ConfMemberFlags.talking))
                {
                    updateData.CurrentEnergyLvl = a_member.property.currentEnergy;
                    memberStateFlags |= enumConferenceMemberStateFlags.Talking;
                    memberCaps |= enumConferenceMemberCaps.Talking;
                }
                // A member the switch made moderator (its role changed) is one from then on, as at its join.
                if (!memberStateFlags.HasFlag(enumConferenceMemberStateFlags.Moderator) && a_member.property.flags.HasFlag(ConfMemberFlags.moderator))
                {
                    memberStateFlags |= enumConferenceMemberStateFlags.Moderator;
                    this.OneWayMemberStateFlags |= enumConferenceMemberStateFlags.Moderator;
                }
                Log.Write(Log.FileInfo(), Log.Prio.High, "End update ConferenceMemberStateFlags");
                Log.Write(Log.FileInfo(), Log.Prio.High, memberStateFlags.ToString());

                Log.Write(Log.FileInfo(), Log.Prio.High, "Start update ConferenceMemberData UserId:{0}", this.ConferenceMemberData.UserId);
                if (updateData.EnergyLvl != a_member.property.energy)
                {
                    updateData.EnergyLvl = a_member.property.energy;
                    memberCaps |= enumConferenceMemberCaps.EnergyThreshold;
                }
                // volumeType selects which volume the single reported value belongs to; any other
                // value leaves both volumes unchanged.
                if (a_member.property.volumeType == VolumeTypeChange.input)
                {
                    updateData.VolumeIn = a_member.property.volume;
                    memberCaps |= enumConferenceMemberCaps.Volume;
                }
                else if (a_member.property.volumeType == VolumeTypeChange.output)
                {
                    updateData.VolumeOut = a_member.property.volume;
                    memberCaps |= enumConferenceMemberCaps.Volume;
                }
                Log.Write(Log.FileInfo(), Log.Prio.High, "End update ConferenceMemberData");
                Log.Write(Log.FileInfo(), Log.Prio.High, updateData.ToString());

                Log.Write(Log.FileInfo(), Log.Prio.High, "Fire updated changes.");
                if (memberCaps != enumConferenceMemberCaps.Zero)
                {
                    FireOnConferenceMemberState(this.ConferenceMemberState, memberStateFlags, memberCaps);
                    Log.Write(Log.FileInfo(), Log.Prio.Info, "MemberData\r\n\tSubject: " + this.ConferenceRoom.ConferenceRoomData.Subject + "\r\n"
                        + String.Format("\tConference DB Guid: {0}{1}", this.ConferenceRoom.ConferenceRoomData.DBGuid, this.ConferenceMemberData),
                        this.ConferenceRoom.ConferenceRoomData.Subject, this.ConferenceRoom.ConferenceRoomData.DBGuid, this.ConferenceMemberData);
                    FireOnConferenceMemberData(updateData, triggerPerformUpdate: false);
                }
            }
            catch (Exception exp)
            {
                Log.Write(Log.FileInfo(), exp);
            }
            finally
            {
                EndStateChange();
            }
        }
    }

    /// <summary>
    /// Handles removal of the member from the room. It lowers the member count raised in OnInit or
    /// OnNew and fires close. No verification is done, and the channel and id lists are left as
    /// they are.
    /// </summary>
    public void OnDelete()
    {
        Log.Write(Log.FileInfo(), Log.Prio.Info, "Begin OnDelete");

        XccLine.FsSipPbx.DecrementConferenceMemberCount();

        lock (SyncRoot)
        {
            BeginStateChange();
            try
            {
                Log.Write(Log.FileInfo(), Log.Prio.Info, "MemberData\r\n\tSubject: " + this.ConferenceRoom.ConferenceRoomData.Subject + "\r\n"
                    + String.Format("\tConference DB Guid: {0}{1}", this.ConferenceRoom.ConferenceRoomData.DBGuid, this.ConferenceMemberData));

                FireOnConferenceMemberClose();
            }
            catch (Exception exp)
            {
                Log.Write(Log.FileInfo(), exp);
            }
            finally
            {
                EndStateChange();
            }
        }
    }

    /// <summary>
    /// Fires kicked at once. Then, about one second later, it waits up to five more seconds for
    /// state change events newer than the recorded count. Whether or not one arrives, if the member
    /// and the room are still not disconnected, it fires close and a security change. The
    /// continuation runs on a pool thread without taking SyncRoot.
    /// </summary>
    public void OnKicked()
    {
        Log.Write(Log.FileInfo(), Log.Prio.Info, "Begin OnKicked");

        Int64 lastChangeCount;
        lock (SyncRoot)
        {
            // prevent from command received before start kicked member
            BeginStateChange();
            // Read inside the state change so that the wait below looks only for events that
            // follow this kick.
            lastChangeCount = StateChangeEventCount;
            try
            {
                Log.Write(Log.FileInfo(), Log.Prio.Info, "MemberData\r\n\tSubject: " + this.ConferenceRoom.ConferenceRoomData.Subject + "\r\n"
                    + String.Format("\tConference DB Guid: {0}{1}", this.ConferenceRoom.ConferenceRoomData.DBGuid, this.ConferenceMemberData));

                FireOnConferenceMemberKicked();
            }
            catch (Exception exp)
            {
                Log.Write(Log.FileInfo(), exp);
            }
            finally
            {
                EndStateChange();
            }
        }
        Task.Delay(TimeSpan.FromMilliseconds(1000)).ContinueWith(t =>
        {
            Boolean secChanged = false;
            // The Wait result is ignored: after the five seconds the continuation goes on
            // regardless.
            WaitOnStateChangeEvent(lastChangeCount).Wait(TimeSpan.FromSeconds(5));
            BeginStateChange();
            try
            {
                if (this.State != enumCallStates.Disconnected
                    && this.ConferenceRoom.State != enumCallStates.Disconnected)
                {
                    secChanged = true;
                    FireOnConferenceMemberClose();
                    FireOnSecurityChanged(this);
                }
            }
            catch (Exception exp)
            {
                Log.Write(Log.FileInfo(), exp);
            }
            finally
            {
                EndStateChange(secChanged);
            }
        });
    }

    /// <summary>
    /// Handles one channel leaving. The uuid is removed; while other channels remain, the member
    /// keeps its state and the method returns. When the last one goes, volumes and energy are reset
    /// to 0 and the member is fired as Connected with Ok, Orbit and SetRole caps, keeping Hide and
    /// the one-way flags.
    /// </summary>
    public void OnHangup(ConferenceMember a_member)
    {
        Log.Write(Log.FileInfo(), Log.Prio.Info, "Begin OnHangup");
        if (!VerifyMemberEvent(a_member, false))
        {
            return;
        }

        // Lowers the active count raised in OnNew, before the channel list is checked.
        XccLine.FsSipPbx.DecrementConferenceMemberActiveCount();

        lock (SyncRoot)
        {
            this.ChannelUuid.Remove(a_member.uuid);
            if (this.ChannelUuid.Count > 0)
            {
                return;
            }

            BeginStateChange();
            try
            {
                ConferenceMemberData.UpdateData updateData = this.ConferenceMemberData.BeginUpdate();

                updateData.VolumeIn = 0;
                updateData.VolumeOut = 0;
                updateData.EnergyLvl = 0;

                enumConferenceMemberCaps memberCaps = enumConferenceMemberCaps.Ok
                    | enumConferenceMemberCaps.Orbit | enumConferenceMemberCaps.SetRole;
                enumConferenceMemberStateFlags memberStateFlags = (this.ConferenceMemberStateFlags & enumConferenceMemberStateFlags.Hide)
                                                                  | this.OneWayMemberStateFlags;
                FireOnConferenceMemberState(enumConferenceMemberStates.Connected, memberStateFlags, memberCaps);

                Log.Write(Log.FileInfo(), Log.Prio.Info, "MemberData\r\n\tSubject: " + this.ConferenceRoom.ConferenceRoomData.Subject + "\r\n"
                    + String.Format("\tConference DB Guid: {0}{1}", this.ConferenceRoom.ConferenceRoomData.DBGuid, this.ConferenceMemberData));

                FireOnConferenceMemberData(updateData, triggerPerformUpdate: false);
            }
            catch (Exception exp)
            {
                Log.Write(Log.FileInfo(), exp);
            }
            finally
            {
                EndStateChange();
            }
        }
    }

    /// <summary>
    /// Exact, case-sensitive linear search over the switch member ids. Null or empty input gives
    /// false without taking the lock.
    /// </summary>
    public Boolean HaveMemberId(String a_memberId)
    {
        if (String.IsNullOrEmpty(a_memberId))
            return false;

        using (TimedLock.Lock(this.SyncRoot))
        {
            if (this.FsMemberId.Count == 0)
                return false;

            foreach (String loop in this.FsMemberId)
            {
                if (loop == a_memberId)
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Same search as HaveMemberId, over the channel uuids.
    /// </summary>
    public Boolean HaveMemberUUID(String a_uuid)
    {
        if (String.IsNullOrEmpty(a_uuid))
            return false;

        using (TimedLock.Lock(this.SyncRoot))
        {
            if (this.ChannelUuid.Count == 0)
                return false;

            foreach (String loop in this.ChannelUuid)
            {
                if (loop == a_uuid)
                    return true;
            }

            return false;
        }
    }

    //
    // Overwritten from ConferenceMemberCall
    //
    // Overwritten from BaseCall
    protected override void OnDeinit()
    {
    }

    /// <summary>
    /// Like every command below, this reports success to the caller before the request is sent, and
    /// the local Mute flag is left for OnChange to set. The command goes to every switch member id
    /// of this member.
    /// </summary>
    public override void Mute(String a_async)
    {
        FireOnSuccess(null, a_async);
        Log.Write(Log.FileInfo(), Log.Prio.High, "Mute");
        SessionControl.Instance.LegControl.ConferenceMuteMember(this.ConferenceRoom.Name, this.FsMemberId);
    }

    public override void Unmute(String a_async)
    {
        FireOnSuccess(null, a_async);
        Log.Write(Log.FileInfo(), Log.Prio.High, "Unmute");
        SessionControl.Instance.LegControl.ConferenceUnmuteMember(this.ConferenceRoom.Name, this.FsMemberId);
    }

    /// <summary>
    /// Local only: no switch command is sent. Hide is not added to the one-way set, but
    /// OnNewRinging and OnHangup copy it from the current flags.
    /// </summary>
    public override void Hide(String a_async)
    {
        FireOnSuccess(null, a_async);
        Log.Write(Log.FileInfo(), Log.Prio.High, "Hide");
        FireOnConferenceMemberState(this.ConferenceMemberState, this.ConferenceMemberStateFlags | enumConferenceMemberStateFlags.Hide, this.ConferenceMemberCaps);
    }

    public override void Unhide(String a_async)
    {
        FireOnSuccess(null, a_async);
        Log.Write(Log.FileInfo(), Log.Prio.High, "Unhide");
        FireOnConferenceMemberState(this.ConferenceMemberState, this.ConferenceMemberStateFlags & ~enumConferenceMemberStateFlags.Hide, this.ConferenceMemberCaps);
    }

    public override void Deaf(String a_async)
    {
        FireOnSuccess(null, a_async);
        Log.Write(Log.FileInfo(), Log.Prio.High, "Deaf");
        SessionControl.Instance.LegControl.ConferenceDeafMember(this.ConferenceRoom.Name, this.FsMemberId);
    }

    public override void Undeaf(String a_async)
    {
        FireOnSuccess(null, a_async);
        Log.Write(Log.FileInfo(), Log.Prio.High, "Undeaf");
        SessionControl.Instance.LegControl.ConferenceUndeafMember(this.ConferenceRoom.Name, this.FsMemberId);
    }

    /// <summary>
    /// The raw value is logged, and the value returned by VerifyVolume is what is sent.
    /// </summary>
    public override void ChangeVolumeIn(Int32 a_volume, String a_async)
    {
        FireOnSuccess(null, a_async);
        Log.Write(Log.FileInfo(), Log.Prio.Info, String.Format("ChangeVolumeIn a_volume:[{0}].", a_volume));
        SessionControl.Instance.LegControl.ConferenceVolumeIn(this.ConferenceRoom.Name,
            this.FsMemberId, FreeSwitch.ConferenceHelper.VerifyVolume(a_volume));
    }

    /// <summary>
    /// Same as ChangeVolumeIn, for the output direction.
    /// </summary>
    public override void ChangeVolumeOut(Int32 a_volume, String a_async)
    {
        FireOnSuccess(null, a_async);
        Log.Write(Log.FileInfo(), Log.Prio.Info, String.Format("ChangeVolumeOut a_volume:[{0}].", a_volume));
        SessionControl.Instance.LegControl.ConferenceVolumeOut(this.ConferenceRoom.Name,
            this.FsMemberId, FreeSwitch.ConferenceHelper.VerifyVolume(a_volume));
    }

    /// <summary>
    /// The raw value is logged, and the value returned by VerifyEnergy is what is sent.
    /// </summary>
    public override void ChangeEnergy(Int32 a_energy, String a_async)
    {
        FireOnSuccess(null, a_async);
        Log.Write(Log.FileInfo(), Log.Prio.Info, String.Format("ChangeEnergy a_energy:[{0}].", a_energy));
        SessionControl.Instance.LegControl.ConferenceEnergy(this.ConferenceRoom.Name,
            this.FsMemberId, FreeSwitch.ConferenceHelper.VerifyEnergy(a_energy));
    }

    /// <summary>
    /// Removes the member from the switch conference with the flag false, where Kick passes true.
    /// </summary>
    public override void Hangup(String a_async)
    {
        FireOnSuccess(null, a_async);
        Log.Write(Log.FileInfo(), Log.Prio.High, "Hangup");
        SessionControl.Instance.LegControl.ConferenceRemoveMember(this.ConferenceRoom.Name, this.FsMemberId, false);
    }

    /// <summary>
    /// The switch removal is skipped when no member id is known. The database remove message is
    /// always sent, so a member that never joined is still removed from the stored conference.
    /// </summary>
    public override void Kick(String a_async)
    {
        FireOnSuccess(null, a_async);
        Log.Write(Log.FileInfo(), Log.Prio.Info, "Kick");

        // Remove member from conference
        if (FsMemberId != null && FsMemberId.Count > 0)
        {
            SessionControl.Instance.LegControl.ConferenceRemoveMember(this.ConferenceRoom.Name, this.FsMemberId, true);
        }

        // Kick member clientside
        SessionControl.Instance.LegControl.SendCalberelDbMessage(GetRemoveMemberFromDbCmd(this.ConferenceRoom.ConferenceRoomData.DBGuid, this.ConferenceMemberData.DBGuid));
    }

    /// <summary>
    /// Success is reported first, as in the other commands; a role string that parses to
    /// Role.unknown is only logged. The string is parsed twice, once to validate it and once for
    /// the request.
    /// </summary>
    public override void ChangeRole(String a_role, String a_async)
    {
        FireOnSuccess(null, a_async);
        Log.Write(Log.FileInfo(), Log.Prio.High, "ChangeRole");
        if (FreeSwitchXmlLib.ConferenceHelper.FsXmlLibConference.StringToRole(a_role) == Role.unknown)
        {
            Log.Write(Log.FileInfo(), Log.Prio.Error, "The new role is unknown!!!");
            return;
        }
        SessionControl.Instance.ConferenceChangeMemberRole(this.ConferenceRoom.ConferenceRoomData.DBGuid,
            this.ChannelUuid,
            this.FsMemberId,
            FreeSwitchXmlLib.ConferenceHelper.FsXmlLibConference.StringToRole(a_role));
    }
    /// <summary>
    /// Terminates every channel leg of the member. The list itself is not changed here; OnHangup
    /// removes each uuid when the switch reports the hangup.
    /// </summary>
    public override void DropChannel(String a_async)
    {
        FireOnSuccess(null, a_async);
        Log.Write(Log.FileInfo(), Log.Prio.High, "DropChannel");

        if (ChannelUuid == null || ChannelUuid.Count == 0)
        {
            Log.Write(Log.FileInfo(), Log.Prio.Error, "The a_uuid is empty!!!");
            return;
        }
        foreach (String loop in ChannelUuid)
        {
            SessionControl.Instance.LegControl.TerminateCallLeg(loop, null);
        }
    }

    /// <summary>
    /// Accept is stored in the one-way set, so later handlers that merge that set keep it. Nothing
    /// is sent to the switch.
    /// </summary>
    public override void Accept(String a_async)
    {
        FireOnSuccess(null, a_async);
        Log.Write(Log.FileInfo(), Log.Prio.High, "Accept");

        this.OneWayMemberStateFlags |= enumConferenceMemberStateFlags.Accept;
        FireOnConferenceMemberState(this.ConferenceMemberState, this.ConferenceMemberStateFlags | enumConferenceMemberStateFlags.Accept, this.ConferenceMemberCaps);
    }

    /// <summary>
    /// Same pattern as Accept, for the Notice flag.
    /// </summary>
    public override void Notice(String a_async)
    {
        FireOnSuccess(null, a_async);
        Log.Write(Log.FileInfo(), Log.Prio.High, "Notice");

        this.OneWayMemberStateFlags |= enumConferenceMemberStateFlags.Notice;
        FireOnConferenceMemberState(this.ConferenceMemberState, this.ConferenceMemberStateFlags | enumConferenceMemberStateFlags.Notice, this.ConferenceMemberCaps);
    }

    /// <summary>
    /// A null or empty tag is stored as an empty string.
    /// </summary>
    public override void SetClientTag(String a_tag, String a_async)
    {
        FireOnSuccess(null, a_async);
        ConferenceMemberData.UpdateData data = this.ConferenceMemberData.BeginUpdate();
        data.ClientTag = String.IsNullOrEmpty(a_tag) ? "" : a_tag;
        FireOnConferenceMemberData(data, triggerPerformUpdate: false);
    }

    /// <summary>
    /// Builds a remove command holding one conference and one member, named by the default
    /// hyphenated string form of their Guids.
    /// </summary>
    internal static dbApiCmd GetRemoveMemberFromDbCmd(Guid a_confGuid, Guid a_memberGuid)
    {
        dbApiCmd result = new dbApiCmd();
        result.action = FreeSwitchXmlLib.Action.remove;
        Conference conf = new Conference();
        conf.name = a_confGuid.ToString();

        ConferenceMember member = new ConferenceMember();
        member.name = a_memberGuid.ToString();
        conf.members = new ConferenceMember[] { member };

        result.Items = new Conference[] { conf };

        return result;
    }

    /// <summary>
    /// Delegates to the room. The explicit cast throws InvalidCastException if the room is of
    /// another type. By default the member's properties are checked too; several handlers pass
    /// false to skip that.
    /// </summary>
    private Boolean VerifyMemberEvent(ConferenceMember a_member, Boolean a_checkProperty = true)
    {
        return ((FsSipPbxConferenceRoom)this.ConferenceRoom).VerifyMemberEvent(a_member, a_checkProperty);
    }
}
}
