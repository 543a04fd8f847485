/*
 * Models a call on a line. ICall lists the operations a server can ask of a call. BaseCall holds
 * the call's state, numbers and infos. Call is the plug-in base, where every operation throws
 * until it is overridden. A plug-in reports changes through the protected Fire* methods: each
 * stores the new value under a lock, then hands a TelEventArgs to the owning Line, which raises it
 * at once or queues it inside a state-change bracket. Init must run before a call counts as live,
 * and FireOnCallIdle ends its life by removing it from the line and clearing IsInitialized.
 */
using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.Telephony.PBX
{
    /// <summary>The operations and state of a call as the server sees them.</summary>
    public interface ICall
    {
        int Handle { get; }
        Guid Guid { get; }
        enumCallStates State { get; }
        enumCallStateFlags Flags { get; }
        enumTransferModes TransferModes { get; }
        BaseCall CallState { get; }
        string GetNumber(enumCallNumbers a_type);
        /// <summary>
        /// Every operation takes a_async, a caller token that the line copies into the Async field
        /// of its Success, LineError and CallNewFailed events, so a reply can be matched to its
        /// request.
        /// </summary>
        void Drop(string a_async);
        void ClearCall(string a_async);
        void Answer(string a_async);
        void Dial(string a_destination, string a_async);
        void DialDigits(string a_digits, string a_async);
        void Hold(string a_async);
        void UnHold(string a_async);
        void SwapHold(ICall a_other, string a_async);
        void Pickup(string a_async);
        void BlindTransfer(string a_destination, string a_async);
        void Redirect(string a_destination, string a_async);
        void Consultation(string a_destination, Guid a_guidConsultationCall, string a_async);
        void Conference(ICall a_other, Guid a_guidConferenceCall, string a_async);
        void ConsultationTransfer(ICall a_other, string a_async);
        void ConferenceConnect(ICall a_other, string a_async);
        void PhoneHandover(object a_destination, string a_async);
        void VoiceMailTransfer(string a_async);
    }

    /// <summary>
    /// State of a call: state, flags, transfer modes, numbers and infos. Each Fire* stores the new value and
    /// reports it through the line; an idle call leaves the line's call list.
    /// </summary>
    public abstract partial class BaseCall
    {
        /// <summary>
        /// Holds the last number and display name reported for each number type; a later report of
        /// the same type replaces both parts. The dictionary itself is the lock object for reads
        /// and writes.
        /// </summary>
        private readonly Dictionary<enumCallNumbers, (string number, string name)> m_numbers = new Dictionary<enumCallNumbers, (string, string)>();
        /// <summary>
        /// Holds the last value reported for each info kind, typed only as object; GetInfo&lt;T&gt;
        /// casts it on the way out.
        /// </summary>
        private readonly Dictionary<enumCallInfo, object> m_infos = new Dictionary<enumCallInfo, object>();

        public Line Line { get; private set; }
        public Guid Guid { get; private set; }
        public int Handle { get; private set; }
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Starts as Undefined and is changed only by FireOnCallState and FireOnCallIdle, each of
        /// which also ORs the new value into StateHistory.
        /// </summary>
        public enumCallStates State { get; private set; } = enumCallStates.Undefined;
        /// <summary>Every state the call has been in.</summary>
        public enumCallStates StateHistory { get; private set; }
        public enumCallStateFlags Flags { get; private set; }
        public enumTransferModes TransferModes { get; private set; }
        /// <summary>
        /// Guards State, StateHistory, Flags, TransferModes and the room and member states of
        /// conference calls while Fire* methods compare and set them; events are raised after the
        /// lock is released.
        /// </summary>
        public object SyncRoot { get; } = new object();

        /// <summary>
        /// Binds the call to its line, guid and handle. FindOrCreateNewCall runs this right after
        /// CreateCall and before adding the call to its list, so OnInit runs before CallNew is
        /// reported.
        /// </summary>
        internal void Init(Line a_line, Guid a_guid, int a_handle)
        {
            Line = a_line;
            Guid = a_guid;
            Handle = a_handle;
            IsInitialized = true;
            OnInit();
        }

        protected virtual void OnInit() { }
        protected virtual void OnDeinit() { }

        /// <summary>
        /// Throws Invalid_Call before Init and after FireOnCallIdle; Line may be null then, so the
        /// pbx passed to the exception can be null.
        /// </summary>
        public void VerifyInitialized()
        {
            if (!IsInitialized)
                throw new TelException(enumTelErrors.Invalid_Call, Line?.Pbx, Handle);
        }

        /// <summary>
        /// Brackets a group of Fire* calls so the line holds their events back and reports them
        /// together; each Begin needs a matching End, or the line keeps queueing.
        /// </summary>
        public void BeginStateChange() => Line?.BeginStateChange();
        public void EndStateChange(bool a_changed = true) => Line?.EndStateChange(a_changed);

        /// <summary>Sets state, flags and transfer modes (null keeps a value) and reports them if any changed.</summary>
        protected bool FireOnCallState(object a_reason = null, enumCallStates? stateNew = null, enumCallStateFlags? flagsNew = null,
            enumTransferModes? transferModesNew = null, TimeSpan? eventTimeout = null)
        {
            // Each of state, flags and transfer modes is written only when a value is passed and
            // differs, so a call with all three null changes nothing and raises no CallState
            // event.
            bool changed = false;
            lock (SyncRoot)
            {
                if (stateNew.HasValue && stateNew.Value != State)
                {
                    State = stateNew.Value;
                    StateHistory |= State;
                    changed = true;
                }
                if (flagsNew.HasValue && flagsNew.Value != Flags)
                {
                    Flags = flagsNew.Value;
                    changed = true;
                }
                if (transferModesNew.HasValue && transferModesNew.Value != TransferModes)
                {
                    TransferModes = transferModesNew.Value;
                    changed = true;
                }
            }
            // The event carries all three current values, not just the one that changed; Call is
            // null for a BaseCall subclass that does not implement ICall.
            if (changed)
                Line?.RaiseOrQueue(new TelEventArgs { Kind = TelEventKind.CallState, Line = Line, Call = this as ICall, CallState = State, CallFlags = Flags, TransferModes = TransferModes, Data = a_reason });
            // The line's hook runs even when nothing changed, and a_changed tells it which case
            // this was.
            Line?.HandleOnCallState(this, changed);
            return changed;
        }

        /// <summary>The call ends: state Idle, reported, and removed from the line.</summary>
        protected void FireOnCallIdle()
        {
            lock (SyncRoot)
            {
                // A repeated close returns here, so a call reports CallIdle at most once per Init.
                if (!IsInitialized)
                    return;
                State = enumCallStates.Idle;
                StateHistory |= State;
            }
            // The order matters: report first, let the line react while the call is still in its
            // list, then remove the call and deinitialize it.
            Line?.RaiseOrQueue(new TelEventArgs { Kind = TelEventKind.CallIdle, Line = Line, Call = this as ICall, CallState = State, CallFlags = Flags });
            Line?.HandleOnCallState(this, true);
            Line?.RemoveCall(this);
            // IsInitialized is cleared even if OnDeinit throws, so later VerifyInitialized calls
            // fail.
            try { OnDeinit(); }
            finally { IsInitialized = false; }
        }

        protected void FireOnCallNumber(enumCallNumbers a_type, string a_number, string a_name = null, enumCallStateFlags a_flags = enumCallStateFlags.None)
        {
            // Reported every time, even when the number and name are unchanged.
            lock (m_numbers) m_numbers[a_type] = (a_number, a_name);
            Line?.RaiseOrQueue(new TelEventArgs { Kind = TelEventKind.CallNumber, Line = Line, Call = this as ICall, NumberType = a_type, Number = a_number, Name = a_name, CallFlags = a_flags });
        }

        protected void FireOnCallInfo(enumCallInfo a_type, object a_value)
        {
            lock (m_infos) m_infos[a_type] = a_value;
            Line?.RaiseOrQueue(new TelEventArgs { Kind = TelEventKind.CallInfo, Line = Line, Call = this as ICall, Info = a_type, Data = a_value });
        }

        public string GetNumber(enumCallNumbers a_type) { lock (m_numbers) return m_numbers.TryGetValue(a_type, out var n) ? n.number : null; }
        public string GetName(enumCallNumbers a_type) { lock (m_numbers) return m_numbers.TryGetValue(a_type, out var n) ? n.name : null; }

        /// <summary>
        /// Returns default(T) both when the info was never reported and when the stored value is
        /// not a T; for example, GetInfo&lt;int&gt; on a stored string gives 0.
        /// </summary>
        public T GetInfo<T>(enumCallInfo a_type)
        {
            lock (m_infos)
                return m_infos.TryGetValue(a_type, out var v) && v is T t ? t : default(T);
        }

        /// <summary>
        /// These forwarders do nothing when the call has no line.
        /// </summary>
        protected void FireOnSuccess(string a_async, Guid? a_guid = null) => Line?.FireOnSuccess(a_async, a_guid);
        protected void FireOnSuccess(object a_data, string a_async) => Line?.FireOnSuccess(a_data, a_async);
        protected void FireOnLineError(enumTelErrors a_error, string a_message = null, string a_async = null) => Line?.FireOnLineError(a_error, a_message, a_async);
        protected void FireOnCallNewFailed(Guid a_guidCall, enumTelErrors a_error, string a_message = null, string a_async = null) => Line?.FireOnCallNewFailed(a_guidCall, a_error, a_message, a_async);

        public override string ToString() => $"Call({Handle},{State})";
    }

    /// <summary>Base of the calls of a plug-in; an operation the plug-in does not offer throws Line_Not_Supported.</summary>
    public abstract class Call : BaseCall, ICall
    {
        /// <summary>
        /// Builds a new exception for each throw, tagged with the line's pbx.
        /// </summary>
        private TelException NotSupported() => new TelException(enumTelErrors.Line_Not_Supported, Line?.Pbx);

        /// <summary>
        /// Each operation below throws Line_Not_Supported until a plug-in overrides it.
        /// </summary>
        public virtual void Drop(string a_async) => throw NotSupported();
        public virtual void ClearCall(string a_async) => throw NotSupported();
        public virtual void Answer(string a_async) => throw NotSupported();
        public virtual void Dial(string a_destination, string a_async) => throw NotSupported();
        public virtual void DialDigits(string a_digits, string a_async) => throw NotSupported();
        public virtual void Hold(string a_async) => throw NotSupported();
        public virtual void UnHold(string a_async) => throw NotSupported();
        public virtual void SwapHold(ICall a_other, string a_async) => throw NotSupported();

        /// <summary>Takes the call: answers an alerting call, retrieves a held one.</summary>
        public virtual void Pickup(string a_async)
        {
            // Pickup needs no override of its own. An alerting call goes to Answer and a held call
            // to UnHold; any other state, such as Connected, throws Call_HasNot_Desired_State with
            // the current state. If Answer or UnHold is not overridden, it still throws
            // Line_Not_Supported.
            if (State == enumCallStates.OnAlerting)
                Answer(a_async);
            else if (State == enumCallStates.OnHold)
                UnHold(a_async);
            else
                throw new TelException(enumTelErrors.Call_HasNot_Desired_State, Line?.Pbx, State);
        }

        public virtual void BlindTransfer(string a_destination, string a_async) => throw NotSupported();
        public virtual void Redirect(string a_destination, string a_async) => throw NotSupported();
        public virtual void Consultation(string a_destination, Guid a_guidConsultationCall, string a_async) => throw NotSupported();
        public virtual void Conference(ICall a_other, Guid a_guidConferenceCall, string a_async) => throw NotSupported();
        public virtual void ConsultationTransfer(ICall a_other, string a_async) => throw NotSupported();
        public virtual void ConferenceConnect(ICall a_other, string a_async) => throw NotSupported();
        public virtual void PhoneHandover(object a_destination, string a_async) => throw NotSupported();
        public virtual void VoiceMailTransfer(string a_async) => throw NotSupported();
    }
}
