/*
 * Defines conference room and member states as bit flags, together with the call types that carry
 * them. A ConferenceRoomCall is a call on a conference line and owns an ordered list of
 * ConferenceMemberCall objects; each member is itself a call on the same line, created through
 * Line.CreateNewCall. Room and member data live in ConferenceRoomData and ConferenceMemberData,
 * which change only when a copy is taken through BeginInit or BeginUpdate, edited and passed to
 * the matching Fire* method. Every Fire* method stores first, maps conference states onto ordinary
 * call states through FireOnCallState, then reports an event carrying the room's guid. Closing a
 * room closes its members before the room itself goes idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Telephony
{
    /// <summary>
    /// All state, flag and caps enums here are bit flags, so a reported value may combine several
    /// members.
    /// </summary>
    [Flags] public enum enumConferenceRoomStates { None = 0, Request = 0x1, ModeratorPresent = 0x2, Held = 0x4, Forked = 0x8, Ended = 0x10 }
    [Flags] public enum enumConferenceRoomStateFlags { None = 0, Locked = 0x1, InitiallyLocked = 0x2, LockNewMembers = 0x4, ModeratorPresent = 0x8, InactiveConferenceRecording = 0x10, ConferenceRecordingIsPaused = 0x20 }
    [Flags] public enum enumConferenceRoomCaps { None = 0, ModeratorPresent = 0x1, BarHalfStartStopConference = 0x2 }
    [Flags] public enum enumConferenceMemberStates { None = 0, Connecting = 0x1, Ringing = 0x2, Connected = 0x4, Held = 0x8, Terminated = 0x10 }
    [Flags]
    public enum enumConferenceMemberStateFlags
    {
        None = 0, Mute = 0x1, Deaf = 0x2, Hidden = 0x4, Hide = 0x8, Talking = 0x10, Moderator = 0x20, Organizer = 0x40,
        Accept = 0x80, Notice = 0x100, Secure = 0x200, Insecure = 0x400,
    }
    [Flags]
    public enum enumConferenceMemberCaps
    {
        /// <summary>
        /// These caps start at Zero rather than None.
        /// </summary>
        Zero = 0, Ok = 0x1, Mute = 0x2, Unmute = 0x4, Undeaf = 0x8, Volume = 0x10, EnergyThreshold = 0x20, Hangup = 0x40,
        Orbit = 0x80, RingingLine = 0x100, RoleOrganizer = 0x200, SetRole = 0x400, Talking = 0x800,
    }
}

namespace CALBEREL.Atlas.Telephony.PBX
{
    /// <summary>What the owner knows of a conference room; changed through BeginInit/BeginUpdate and FireOnConferenceRoomData.</summary>
    public class ConferenceRoomData
    {
        /// <summary>
        /// Every property has a private setter and only the internal Apply overloads change them,
        /// so outside code edits a copy and hands it back.
        /// </summary>
        public string Name { get; private set; }
        public Guid DBGuid { get; private set; }
        public string Subject { get; private set; }
        public string Pin { get; private set; }
        public string ModeratorPin { get; private set; }
        public string GroupName { get; private set; }
        public string Language { get; private set; }
        public string RecordPath { get; private set; }
        public Guid? CnoServiceId { get; private set; }
        /// <summary>
        /// Never null: Apply replaces a null list with an empty one.
        /// </summary>
        public List<(string number, string language, int flags)> Addresses { get; private set; } = new List<(string, string, int)>();
        public Guid CurrentSpeaker { get; private set; }

        /// <summary>The room's settings; a_empty=true starts blank, else from the current values (BeginInit).</summary>
        public class InitData
        {
            public InitData(bool a_empty) { }
            public string Name { get; set; }
            public Guid DBGuid { get; set; }
            public string Subject { get; set; }
            public string Pin { get; set; }
            public string ModeratorPin { get; set; }
            public string GroupName { get; set; }
            public string Language { get; set; }
            public string RecordPath { get; set; }
            public Guid? CnoServiceId { get; set; }
            public List<(string, string, int)> Addresses { get; set; }
        }

        /// <summary>What changes while the room runs.</summary>
        public class UpdateData
        {
            public Guid CurrentSpeaker { get; set; }
        }

        /// <summary>
        /// With a_empty false, the copy starts from the current values and gets its own Addresses
        /// list, so editing it leaves the live data alone until Apply. With a_empty true, every
        /// field starts at its default and Addresses is null.
        /// </summary>
        public InitData BeginInit(bool a_empty) => a_empty ? new InitData(true) : new InitData(false)
        {
            Name = Name, DBGuid = DBGuid, Subject = Subject, Pin = Pin, ModeratorPin = ModeratorPin, GroupName = GroupName,
            Language = Language, RecordPath = RecordPath, CnoServiceId = CnoServiceId, Addresses = Addresses.ToList(),
        };

        public UpdateData BeginUpdate() => new UpdateData { CurrentSpeaker = CurrentSpeaker };

        /// <summary>
        /// Replaces every init field at once, so a field left unset on a blank InitData is cleared,
        /// not kept. Addresses is copied again, and null becomes an empty list.
        /// </summary>
        internal void Apply(InitData a)
        {
            Name = a.Name; DBGuid = a.DBGuid; Subject = a.Subject; Pin = a.Pin; ModeratorPin = a.ModeratorPin; GroupName = a.GroupName;
            Language = a.Language; RecordPath = a.RecordPath; CnoServiceId = a.CnoServiceId; Addresses = a.Addresses?.ToList() ?? new List<(string, string, int)>();
        }

        /// <summary>
        /// Only the current speaker changes while the room runs.
        /// </summary>
        internal void Apply(UpdateData a) => CurrentSpeaker = a.CurrentSpeaker;

        public override string ToString() => $"Room(Name={Name}, DBGuid={DBGuid}, Subject={Subject}, Addresses={Addresses.Count}, Speaker={CurrentSpeaker})";
    }

    /// <summary>What the owner knows of a conference member; changed through BeginInit/BeginUpdate and FireOnConferenceMemberData.</summary>
    public class ConferenceMemberData
    {
        /// <summary>
        /// Follows the same pattern as the room data: private setters, changed only through the
        /// Apply overloads.
        /// </summary>
        public Guid UserId { get; private set; }
        public bool IsXPhoneUserGuid { get; private set; }
        public Guid DBGuid { get; private set; }
        /// <summary>
        /// Not part of InitData: Apply always sets it to the string form of DBGuid.
        /// </summary>
        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public string DialInId { get; private set; }
        public string DnReference { get; private set; }
        public string UserXmpp { get; private set; }
        public string Pin { get; private set; }
        /// <summary>
        /// The three lists are never null after Apply and are copies, not the InitData's own lists.
        /// </summary>
        public List<string> EmailAddresses { get; private set; } = new List<string>();
        public List<string> StoredFromNumbers { get; private set; } = new List<string>();
        public List<string> DependCallGuids { get; private set; } = new List<string>();
        public string CallerFromNumber { get; private set; }
        public string ClientTag { get; private set; }
        public int VolumeIn { get; private set; }
        public int VolumeOut { get; private set; }
        public int EnergyLvl { get; private set; }
        public int CurrentEnergyLvl { get; private set; }

        /// <summary>The member's identity; a_empty=true starts blank, else from the current values (BeginInit).</summary>
        public class InitData
        {
            public InitData(bool a_empty) { }
            public Guid UserId { get; set; }
            public bool IsXPhoneUserGuid { get; set; }
            public Guid DBGuid { get; set; }
            public string DisplayName { get; set; }
            public string DialInId { get; set; }
            public string DnReference { get; set; }
            public string UserXmpp { get; set; }
            public string Pin { get; set; }
            /// <summary>
            /// These lists start empty, unlike the room's Addresses, so a blank InitData still
            /// carries non-null lists.
            /// </summary>
            public List<string> EmailAddresses { get; set; } = new List<string>();
            public List<string> StoredFromNumbers { get; set; } = new List<string>();
            public List<string> DependCallGuids { get; set; } = new List<string>();
        }

        /// <summary>What changes while the member takes part.</summary>
        public class UpdateData
        {
            public string CallerFromNumber { get; set; }
            public string ClientTag { get; set; }
            public int VolumeIn { get; set; }
            public int VolumeOut { get; set; }
            public int EnergyLvl { get; set; }
            public int CurrentEnergyLvl { get; set; }
            public override string ToString() => $"From={CallerFromNumber} Tag={ClientTag} VolIn={VolumeIn} VolOut={VolumeOut} Energy={EnergyLvl}/{CurrentEnergyLvl}";
        }

        /// <summary>
        /// A non-empty copy duplicates each of the three lists, so edits stay local until Apply.
        /// </summary>
        public InitData BeginInit(bool a_empty) => a_empty ? new InitData(true) : new InitData(false)
        {
            UserId = UserId, IsXPhoneUserGuid = IsXPhoneUserGuid, DBGuid = DBGuid, DisplayName = DisplayName, DialInId = DialInId,
            DnReference = DnReference, UserXmpp = UserXmpp, Pin = Pin, EmailAddresses = EmailAddresses.ToList(),
            StoredFromNumbers = StoredFromNumbers.ToList(), DependCallGuids = DependCallGuids.ToList(),
        };

        public UpdateData BeginUpdate() => new UpdateData
        {
            CallerFromNumber = CallerFromNumber, ClientTag = ClientTag, VolumeIn = VolumeIn, VolumeOut = VolumeOut,
            EnergyLvl = EnergyLvl, CurrentEnergyLvl = CurrentEnergyLvl,
        };

        /// <summary>
        /// Overwrites every identity field and copies each list; because Name follows DBGuid, two
        /// members with the same DBGuid get the same Name.
        /// </summary>
        internal void Apply(InitData a)
        {
            UserId = a.UserId; IsXPhoneUserGuid = a.IsXPhoneUserGuid; DBGuid = a.DBGuid; Name = a.DBGuid.ToString(); DisplayName = a.DisplayName;
            DialInId = a.DialInId; DnReference = a.DnReference; UserXmpp = a.UserXmpp; Pin = a.Pin;
            EmailAddresses = a.EmailAddresses?.ToList() ?? new List<string>();
            StoredFromNumbers = a.StoredFromNumbers?.ToList() ?? new List<string>();
            DependCallGuids = a.DependCallGuids?.ToList() ?? new List<string>();
        }

        /// <summary>
        /// Overwrites all six live values, so an UpdateData taken from BeginUpdate keeps whatever
        /// the caller did not change.
        /// </summary>
        internal void Apply(UpdateData a)
        {
            CallerFromNumber = a.CallerFromNumber; ClientTag = a.ClientTag; VolumeIn = a.VolumeIn; VolumeOut = a.VolumeOut;
            EnergyLvl = a.EnergyLvl; CurrentEnergyLvl = a.CurrentEnergyLvl;
        }

        /// <summary>
        /// Multi-line, tab-indented text that forms the first part of the member data event text.
        /// </summary>
        public override string ToString() => $"\r\n\tUserId: {UserId}\r\n\tDBGuid: {DBGuid}\r\n\tDisplayName: {DisplayName}\r\n\tFrom: {CallerFromNumber}";
    }

    /// <summary>
    /// A conference room on a conference line: its data, state and members. The room operations are the plug-in's;
    /// the Fire* methods store and report to the owner.
    /// </summary>
    public abstract class ConferenceRoomCall : Call
    {
        /// <summary>
        /// Same value as the call's Guid.
        /// </summary>
        public Guid ConferenceGuid => Guid;
        /// <summary>The room's name on the switch.</summary>
        public string Name => ConferenceRoomData.Name;
        /// <summary>
        /// Created with the room and never replaced; InitRoom and the FireOnConferenceRoomData
        /// overloads change only its contents.
        /// </summary>
        public ConferenceRoomData ConferenceRoomData { get; } = new ConferenceRoomData();
        public enumConferenceRoomStates ConferenceRoomState { get; private set; }
        public enumConferenceRoomStateFlags ConferenceRoomStateFlags { get; private set; }
        public enumConferenceRoomCaps ConferenceRoomCaps { get; private set; }
        /// <summary>The members in the order they joined (a snapshot).</summary>
        public List<ConferenceMemberCall> ConferenceMembers { get { lock (m_members) return m_members.ToList(); } }
        /// <summary>
        /// The live member list, locked on itself. Reads go through ConferenceMembers, which copies
        /// it, so callers can iterate while members join or leave.
        /// </summary>
        private readonly List<ConferenceMemberCall> m_members = new List<ConferenceMemberCall>();

        /// <summary>
        /// Stores the room data without raising any event.
        /// </summary>
        protected void InitRoom(ConferenceRoomData.InitData a_data) => ConferenceRoomData.Apply(a_data);

        /// <summary>Creates a member call on the room's line, at a_initialSortIndex in the list (else at the end).</summary>
        protected ConferenceMemberCall CreateNewMember(Guid a_guid, ConferenceMemberData.InitData a_data, object a_state, int? a_initialSortIndex)
        {
            // The plug-in's CreateCall receives a_state, or the type ConferenceMemberCall when
            // a_state is null. CreateNewCall has already added the call to the line and reported
            // CallNew before InitMember links it to this room.
            var member = Line.CreateNewCall(a_guid, a_state ?? typeof(ConferenceMemberCall)) as ConferenceMemberCall;
            if (member == null)
                return null;
            member.InitMember(this, a_data);
            lock (m_members)
                m_members.Insert(a_initialSortIndex.HasValue ? Math.Max(0, Math.Min(a_initialSortIndex.Value, m_members.Count)) : m_members.Count, member);
            return member;
        }

        /// <summary>
        /// Called by the member as it closes; removing a member that is not in the list does
        /// nothing.
        /// </summary>
        internal void RemoveMember(ConferenceMemberCall a_member) { lock (m_members) m_members.Remove(a_member); }

        /// <summary>
        /// The Find methods search a snapshot, so a member that closes just afterwards may still be
        /// returned.
        /// </summary>
        public ConferenceMemberCall FindConferenceMember(Guid a_guid) => ConferenceMembers.FirstOrDefault(m => m.Guid == a_guid);
        public ConferenceMemberCall FindConferenceMemberByDBGuid(Guid a_dbGuid) => ConferenceMembers.FirstOrDefault(m => m.ConferenceMemberData.DBGuid == a_dbGuid);
        /// <summary>
        /// A user can have several members, so this returns all of them, possibly none.
        /// </summary>
        public List<ConferenceMemberCall> FindConferenceMemberByUserId(Guid a_userId) => ConferenceMembers.Where(m => m.ConferenceMemberData.UserId == a_userId).ToList();

        protected void FireOnConferenceRoomState(enumConferenceRoomStates a_state, enumConferenceRoomStateFlags a_flags, enumConferenceRoomCaps a_caps)
        {
            lock (SyncRoot)
            {
                // An unchanged triple returns here without touching the call state or raising
                // anything.
                if (a_state == ConferenceRoomState && a_flags == ConferenceRoomStateFlags && a_caps == ConferenceRoomCaps)
                    return;
                ConferenceRoomState = a_state;
                ConferenceRoomStateFlags = a_flags;
                ConferenceRoomCaps = a_caps;
            }
            // Any room state other than Ended, including None or Held, keeps the call Connected.
            // Ended makes it Disconnected, but the room stays on the line until
            // FireOnConferenceRoomClose.
            FireOnCallState(null, a_state == enumConferenceRoomStates.Ended ? enumCallStates.Disconnected : enumCallStates.Connected);
            Raise(TelEventKind.ConferenceRoomState, $"{a_state} flags={a_flags} caps={a_caps}");
        }

        /// <summary>
        /// With a_raise false the data is stored silently, as InitRoom does; otherwise the event
        /// text is the room data's ToString.
        /// </summary>
        protected void FireOnConferenceRoomData(ConferenceRoomData.InitData a_data, object a_reason = null, bool a_raise = true)
        {
            ConferenceRoomData.Apply(a_data);
            if (a_raise)
                Raise(TelEventKind.ConferenceRoomData, ConferenceRoomData.ToString());
        }

        protected void FireOnConferenceRoomData(ConferenceRoomData.UpdateData a_data)
        {
            ConferenceRoomData.Apply(a_data);
            Raise(TelEventKind.ConferenceRoomData, ConferenceRoomData.ToString());
        }

        /// <summary>The room ends: its members close, it is reported and leaves the line.</summary>
        protected void FireOnConferenceRoomClose()
        {
            // Iterates a snapshot because each member's CloseFromRoom removes it from m_members;
            // members close and report before the room's own close event.
            foreach (var m in ConferenceMembers)
                m.CloseFromRoom();
            Raise(TelEventKind.ConferenceRoomClose, Name);
            // Runs last, so the room is still on the line while its members and its close event
            // are reported.
            FireOnCallIdle();
        }

        /// <summary>
        /// Room events carry the room's own guid in Guid and are queued while the line is inside a
        /// state-change bracket.
        /// </summary>
        private void Raise(TelEventKind a_kind, string a_text)
            => Line?.RaiseOrQueue(new TelEventArgs { Kind = a_kind, Line = Line, Call = this, Guid = Guid, Text = a_text });

        /// <summary>
        /// By default grants nothing: returns false with no transfer modes.
        /// </summary>
        public virtual bool GetUserAccess(Guid a_userId, bool a_isXPhoneUserGuid, out enumTransferModes a_caps) { a_caps = enumTransferModes.None; return false; }
        /// <summary>
        /// Room-wide operations throw Line_Not_Supported until the plug-in overrides them.
        /// </summary>
        public virtual void MuteAll(string a_async) => throw NotSupported();
        public virtual void UnmuteAll(string a_async) => throw NotSupported();
        public virtual void DeafAll(string a_async) => throw NotSupported();
        public virtual void UndeafAll(string a_async) => throw NotSupported();
        public virtual void ChangeAllVolumeIn(int a_volume, string a_async) => throw NotSupported();
        public virtual void ChangeAllVolumeOut(int a_volume, string a_async) => throw NotSupported();
        public virtual void ChangeAllEnergy(int a_energy, string a_async) => throw NotSupported();
        public virtual void Lock(string a_async) => throw NotSupported();
        public virtual void Unlock(string a_async) => throw NotSupported();
        public virtual void StartRecord(string a_async) => throw NotSupported();
        public virtual void StopRecord(string a_async) => throw NotSupported();
        public virtual void ResumeRecord(string a_async) => throw NotSupported();
        public virtual void PauseRecord(string a_async) => throw NotSupported();
        public virtual void Close(string a_async) => throw NotSupported();

        private TelException NotSupported() => new TelException(enumTelErrors.Line_Not_Supported, Line?.Pbx);
    }

    /// <summary>A member of a conference room (a call on the room's line); the member operations are the plug-in's.</summary>
    public abstract class ConferenceMemberCall : Call
    {
        /// <summary>
        /// Counts member state reports; it is read and incremented with Interlocked, while
        /// m_waiters is guarded by its own lock.
        /// </summary>
        private long m_stateChangeEventCount;
        /// <summary>
        /// Pending waits, each holding the count it must exceed and the task source to complete.
        /// </summary>
        private readonly List<(long count, TaskCompletionSource<bool> done)> m_waiters = new List<(long, TaskCompletionSource<bool>)>();

        public Guid ConferenceMemberGuid => Guid;
        public ConferenceRoomCall ConferenceRoom { get; private set; }
        public ConferenceMemberData ConferenceMemberData { get; } = new ConferenceMemberData();
        public enumConferenceMemberStates ConferenceMemberState { get; private set; }
        public enumConferenceMemberStateFlags ConferenceMemberStateFlags { get; private set; }
        public enumConferenceMemberCaps ConferenceMemberCaps { get; private set; }
        /// <summary>How many member states have been reported.</summary>
        public long StateChangeEventCount => Interlocked.Read(ref m_stateChangeEventCount);

        /// <summary>
        /// Called by the room right after the member call is created; null data leaves the member
        /// data at its defaults.
        /// </summary>
        internal void InitMember(ConferenceRoomCall a_room, ConferenceMemberData.InitData a_data)
        {
            ConferenceRoom = a_room;
            if (a_data != null)
                ConferenceMemberData.Apply(a_data);
        }

        /// <summary>Completes once a member state after a_count has been reported.</summary>
        public Task WaitOnStateChangeEvent(long a_count)
        {
            // Example: a caller reads StateChangeEventCount as 4 and waits on 4; the next report
            // raises it to 5, which exceeds 4, and completes the task. Waiting on a count that is
            // already passed returns a completed task at once.
            lock (m_waiters)
            {
                if (StateChangeEventCount > a_count)
                    return Task.FromResult(true);
                var tcs = new TaskCompletionSource<bool>();
                m_waiters.Add((a_count, tcs));
                return tcs.Task;
            }
        }

        protected void FireOnConferenceMemberState(enumConferenceMemberStates a_state, enumConferenceMemberStateFlags a_flags, enumConferenceMemberCaps a_caps)
        {
            lock (SyncRoot)
            {
                // Stored on every call with no change check, so each call reports and counts even
                // when nothing differs.
                ConferenceMemberState = a_state;
                ConferenceMemberStateFlags = a_flags;
                ConferenceMemberCaps = a_caps;
            }
            // Compared by equality, so only the exact values Terminated, Held and Connected map to
            // their own call states. None, Connecting, Ringing or a combined value such as
            // Connected|Held all give OnAlerting.
            var callState = a_state == enumConferenceMemberStates.Terminated ? enumCallStates.Disconnected
                : a_state == enumConferenceMemberStates.Held ? enumCallStates.OnHold
                : a_state == enumConferenceMemberStates.Connected ? enumCallStates.Connected : enumCallStates.OnAlerting;
            FireOnCallState(null, callState);
            Raise(TelEventKind.ConferenceMemberState, $"{a_state} flags={a_flags} caps={a_caps}");
            // Counted after the event is reported, so a waiter released here can already see that
            // report.
            long count = Interlocked.Increment(ref m_stateChangeEventCount);
            lock (m_waiters)
            {
                // Completes every waiter whose count is now passed and drops it; ToList copies the
                // matches first, because removing from m_waiters while enumerating it would throw.
                foreach (var w in m_waiters.Where(w => count > w.count).ToList())
                {
                    w.done.TrySetResult(true);
                    m_waiters.Remove(w);
                }
            }
        }

        /// <summary>
        /// Both data overloads store the values, then report the member data together with the
        /// current live values.
        /// </summary>
        protected void FireOnConferenceMemberData(ConferenceMemberData.InitData a_data)
        {
            ConferenceMemberData.Apply(a_data);
            FireOnConferenceMemberData();
        }

        /// <summary>Stores the changes; a_triggerPerformUpdate is the owner's cue to update its copy at once (always reported here).</summary>
        protected void FireOnConferenceMemberData(ConferenceMemberData.UpdateData a_data, bool triggerPerformUpdate = true)
        {
            ConferenceMemberData.Apply(a_data);
            FireOnConferenceMemberData();
        }

        /// <summary>
        /// The event text is the multi-line member data followed by the live values from
        /// BeginUpdate.
        /// </summary>
        protected void FireOnConferenceMemberData() => Raise(TelEventKind.ConferenceMemberData, ConferenceMemberData + " " + ConferenceMemberData.BeginUpdate());

        protected void FireOnConferenceMemberKicked() => Raise(TelEventKind.ConferenceMemberKicked, null);

        /// <summary>The member leaves: reported, taken off the room and the line.</summary>
        protected void FireOnConferenceMemberClose() => CloseFromRoom();

        /// <summary>
        /// Does nothing once the member is idle, so a close from the member and a close from its
        /// room report only once. The order is: close event, removal from the room, then
        /// FireOnCallIdle, which removes the member from the line.
        /// </summary>
        internal void CloseFromRoom()
        {
            if (!IsInitialized)
                return;
            Raise(TelEventKind.ConferenceMemberClose, null);
            ConferenceRoom?.RemoveMember(this);
            FireOnCallIdle();
        }

        /// <summary>The security of the room changed through this member (its identity or secure state).</summary>
        protected void FireOnSecurityChanged(ConferenceMemberCall a_member = null) => Raise(TelEventKind.ConferenceSecurityChanged, (a_member ?? this).Guid.ToString());

        /// <summary>
        /// Member events carry the room's guid, or Guid.Empty when the member has no room.
        /// </summary>
        private void Raise(TelEventKind a_kind, string a_text)
            => Line?.RaiseOrQueue(new TelEventArgs { Kind = a_kind, Line = Line, Call = this, Guid = ConferenceRoom?.Guid ?? Guid.Empty, Text = a_text });

        /// <summary>
        /// By default grants nothing: returns false with no transfer modes.
        /// </summary>
        public virtual bool GetUserAccess(Guid a_userId, bool a_isXPhoneUserGuid, out enumTransferModes a_caps) { a_caps = enumTransferModes.None; return false; }
        /// <summary>
        /// Member operations throw Line_Not_Supported until the plug-in overrides them.
        /// </summary>
        public virtual void Mute(string a_async) => throw NotSupported();
        public virtual void Unmute(string a_async) => throw NotSupported();
        public virtual void Hide(string a_async) => throw NotSupported();
        public virtual void Unhide(string a_async) => throw NotSupported();
        public virtual void Deaf(string a_async) => throw NotSupported();
        public virtual void Undeaf(string a_async) => throw NotSupported();
        public virtual void ChangeVolumeIn(int a_volume, string a_async) => throw NotSupported();
        public virtual void ChangeVolumeOut(int a_volume, string a_async) => throw NotSupported();
        public virtual void ChangeEnergy(int a_energy, string a_async) => throw NotSupported();
        public virtual void Hangup(string a_async) => throw NotSupported();
        public virtual void Kick(string a_async) => throw NotSupported();
        public virtual void ChangeRole(string a_role, string a_async) => throw NotSupported();
        public virtual void DropChannel(string a_async) => throw NotSupported();
        public virtual void Accept(string a_async) => throw NotSupported();
        public virtual void Notice(string a_async) => throw NotSupported();
        public virtual void SetClientTag(string a_tag, string a_async) => throw NotSupported();

        private TelException NotSupported() => new TelException(enumTelErrors.Line_Not_Supported, Line?.Pbx);
    }
}
