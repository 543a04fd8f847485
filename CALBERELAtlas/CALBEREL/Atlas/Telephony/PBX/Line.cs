/*
 * Represents a pbx line that owns its calls, its properties, its feature state and the queue of
 * events it reports to the pbx. Calls are created only through FindOrCreateNewCall, which asks the
 * plug-in's CreateCall, initializes the call and adds it under the m_calls lock; calls leave
 * through RemoveCall when they go idle. Every event of the line and its calls passes through
 * RaiseOrQueue: outside a BeginStateChange/EndStateChange bracket it goes straight to the pbx, and
 * inside one it waits for the outermost EndStateChange. Line state merges the pbx's availability
 * bits into the line's own reports, and the Adapt* helpers mask capability values with optional
 * Mask* properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CALBEREL.Atlas.Telephony.PBX
{
    /// <summary>
    /// A line of a pbx: its properties, calls, state and features. State and call events fired between
    /// BeginStateChange and the matching EndStateChange are held back and reported together at the end.
    /// </summary>
    public abstract partial class Line
    {
        [Flags]
        public enum LineState
        {
            /// <summary>
            /// Open and Inservice share the Open bit, so testing (value &amp; Open) is true for
            /// both; the monitor bits can be combined with either.
            /// </summary>
            Closed = 0,
            Open = 0x1,
            Inservice = Open | 0x2,
            MonitorActive = 0x10,
            MonitorFailed = 0x20,
            /// <summary>
            /// Aliases of the values above.
            /// </summary>
            LSS_OPENED = Open, LSS_INSERVICE = Inservice, Active = Open,
        }

        public class LineStateObject
        {
            /// <summary>
            /// SimpleState here is the raw State, unlike Line.SimpleState, which reduces it to a
            /// LineState.
            /// </summary>
            public enumLineStates State { get; internal set; } = enumLineStates.Idle;
            public enumLineStates SimpleState => State;
            public enumPhoneStates PhoneState { get; internal set; }
        }

        /// <summary>
        /// Process-wide counters shared by all lines: IDs start at 0, call handles start at 1, and
        /// handles are never reused across lines.
        /// </summary>
        private static int s_lineIds;
        private static int s_callHandles;
        private readonly List<BaseCall> m_calls = new List<BaseCall>();
        private readonly Dictionary<enumFeatures, FwdItems> m_features = new Dictionary<enumFeatures, FwdItems>();
        /// <summary>
        /// Events held while m_stateChangeDepth is above zero; both fields are guarded by locking
        /// m_pending.
        /// </summary>
        private readonly List<TelEventArgs> m_pending = new List<TelEventArgs>();
        private int m_stateChangeDepth;

        public event PropertyChangeHandler OnPropertyChange;

        public TelPbx Pbx { get; private set; }
        public Guid LineGuid { get; private set; }
        public int ID { get; private set; }
        public bool IsInitialized { get; private set; }
        public PropertyCollection Properties { get; private set; }
        public TelTraceClient Trace { get; private set; } = TelTraceClient.Null;
        public object SyncRoot { get; } = new object();
        public LineStateObject StateObject { get; } = new LineStateObject();
        public CnoServiceClass CnoService { get; set; }
        /// <summary>The line hosts conference rooms (set by the plug-in when it opens such a line).</summary>
        public bool IsConferenceLine { get; private set; }
        protected void EnableConferenceLine() => IsConferenceLine = true;
        public string LineName => Properties?[Prop.LineName].GetValue<string>();

        /// <summary>Open once access is enabled; in service while available and not out of service.</summary>
        public LineState SimpleState
        {
            // Example: AccessEnabled with LineAvailable gives Inservice; adding PhoneSvcDown drops
            // it to Open; any state with ClosedAccess, or without AccessEnabled, is Closed.
            get
            {
                var s = StateObject.State;
                if ((s & enumLineStates.AccessEnabled) == 0 || (s & enumLineStates.ClosedAccess) != 0)
                    return LineState.Closed;
                if ((s & enumLineStates.LineAvailable) != 0 && (s & (enumLineStates.LineOutOfService | enumLineStates.PhoneSvcDown)) == 0)
                    return LineState.Inservice;
                return LineState.Open;
            }
        }

        internal void Init(TelPbx a_pbx, Guid a_guid, string a_name, IEnumerable<Property> a_defaults)
        {
            Pbx = a_pbx;
            LineGuid = a_guid;
            // Increment returns the new value, so the first line gets ID 0.
            ID = Interlocked.Increment(ref s_lineIds) - 1;
            var props = new PropertyCollection(a_defaults);
            // Outside changes are allowed while the line is closed; handlers may allow more.
            props.AllowChange = p => SimpleState == LineState.Closed;
            // Forwards property changes to this line's OnPropertyChange event and passes the allow
            // flag by reference, so a handler can change it.
            props.OnPropertyChange += (Property p, object o, ref bool a) => OnPropertyChange?.Invoke(p, o, ref a);
            Properties = props;
            // The name and the guid are written internally without a change report, and only when
            // the default set contains those properties.
            if (props.Contains(Prop.LineName))
                props[Prop.LineName].SetInternal(a_name ?? string.Empty, false);
            if (props.Contains("LineGUID"))
                props["LineGUID"].SetInternal(a_guid, false);
            Trace = new TelTraceClient(a_pbx.Trace) { MessagePrefix = $"Line({ID})." };
            IsInitialized = true;
            OnInit();
        }

        /// <summary>
        /// Calls still in the list are dropped without any idle event; the list is cleared even if
        /// OnDeinit throws.
        /// </summary>
        internal void Deinit()
        {
            if (!IsInitialized)
                return;
            try { OnDeinit(); }
            finally
            {
                IsInitialized = false;
                lock (m_calls) m_calls.Clear();
            }
        }

        public void VerifyInitialized()
        {
            if (!IsInitialized)
                throw new TelException(enumTelErrors.Not_Initialized, Pbx);
        }

        public void SetProperty(string a_name, object a_value, bool a_raise = true) => Properties[a_name].SetInternal(a_value, a_raise);

        #region virtuals
        protected virtual void OnInit() { }
        protected virtual void OnDeinit() { }
        protected virtual void OnInitDefaultProperties() { }
        internal void InitDefaultProperties() => OnInitDefaultProperties();
        /// <summary>
        /// Plug-in duties: open and close the line, and create the call objects that
        /// FindOrCreateNewCall then initializes.
        /// </summary>
        public abstract void Open(bool a_async);
        public abstract void Close();
        public virtual void UpdateCaps() { }
        protected abstract ICall CreateCall(object a_state);
        /// <summary>
        /// These line operations throw Line_Not_Supported until the plug-in overrides them.
        /// </summary>
        public virtual void MakeCall(string a_destination, Guid a_guidCall, string a_async) => throw new TelException(enumTelErrors.Line_Not_Supported, Pbx);
        public virtual void MakeVoiceMailCall(Guid a_guidCall, string a_async) => throw new TelException(enumTelErrors.Line_Not_Supported, Pbx);
        public virtual void LinePickupCall(string a_targetAddressOrGroupID, bool a_isAddress, Guid a_guidCall, string a_async) => throw new TelException(enumTelErrors.Line_Not_Supported, Pbx);
        public virtual void GetFeature(enumFeatures a_type, out enumFeatureStates a_state, out object a_data) => throw new TelException(enumTelErrors.Line_Not_Supported, Pbx);
        public virtual void SetFeature(enumFeatures a_type, enumFeatureStates a_state, object a_data, string a_async) => throw new TelException(enumTelErrors.Line_Not_Supported, Pbx);
        public virtual void MakeAssistedCall(string a_callingDestination, string a_calledDestination, Guid a_guidCall, TimeSpan a_timeout, string a_async) => throw new TelException(enumTelErrors.Line_Not_Supported, Pbx);
        /// <summary>Called after a call fired its state.</summary>
        protected internal virtual void HandleOnCallState(BaseCall a_call, bool a_changed) { }
        #endregion

        #region calls
        /// <summary>
        /// Copies the list under the lock; the Find* and SnapshotCallsWithFilter helpers search
        /// this copy, so they never hold the lock while running caller filters.
        /// </summary>
        public List<ICall> SnapshotCalls { get { lock (m_calls) return m_calls.Cast<ICall>().ToList(); } }
        public int CountCalls { get { lock (m_calls) return m_calls.Count; } }

        /// <summary>
        /// Searches the live list by guid; returns null when no call matches or when the match does
        /// not implement ICall.
        /// </summary>
        public ICall FindCall(Guid a_guid) { lock (m_calls) return m_calls.FirstOrDefault(c => c.Guid == a_guid) as ICall; }

        /// <summary>The call matching a_match, or a new one made by CreateCall(a_state).</summary>
        protected (T call, bool isNew) FindOrCreateNewCall<T>(Func<T, bool> a_match, Guid? a_guid = null, object a_state = null) where T : BaseCall
        {
            // The whole search-or-create runs under the m_calls lock, so two threads looking for
            // the same call cannot both create it. CreateCall, Init with its OnInit, and the
            // CallNew report all run inside the lock.
            lock (m_calls)
            {
                var found = m_calls.OfType<T>().FirstOrDefault(a_match);
                if (found != null)
                    return (found, false);
                // The cast throws if CreateCall returns an object that is not a T.
                var call = (T)CreateCall(a_state);
                // A null or empty a_guid gets a fresh guid; the handle comes from the process-wide
                // counter.
                call.Init(this, a_guid.GetValueOrDefault() == Guid.Empty ? Guid.NewGuid() : a_guid.Value, Interlocked.Increment(ref s_callHandles));
                m_calls.Add(call);
                RaiseOrQueue(new TelEventArgs { Kind = TelEventKind.CallNew, Line = this, Call = call as ICall, Guid = call.Guid });
                return (call, true);
            }
        }

        /// <summary>A new call made by CreateCall(a_state) under a_guid (a new guid when empty).</summary>
        protected internal ICall CreateNewCall(Guid a_guid, object a_state) => FindOrCreateNewCall<BaseCall>(c => false, a_guid, a_state).call as ICall;

        /// <summary>The conference members of a user in the rooms of this line.</summary>
        public List<ConferenceMemberCall> FindConferenceMembers(Guid a_userId)
            => SnapshotCalls.OfType<ConferenceMemberCall>().Where(m => m.ConferenceMemberData.UserId == a_userId).ToList();

        /// <summary>
        /// Called by FireOnCallIdle; removing a call that is not in the list does nothing.
        /// </summary>
        internal void RemoveCall(BaseCall a_call) { lock (m_calls) m_calls.Remove(a_call); }

        /// <summary>
        /// except is compared by reference, so only that very object is left out; a null filter
        /// keeps all calls of type T.
        /// </summary>
        public List<T> SnapshotCallsWithFilter<T>(Func<T, bool> a_filter = null, ICall except = null) where T : class, ICall
            => SnapshotCalls.OfType<T>().Where(c => !ReferenceEquals(c, except)).Where(c => a_filter == null || a_filter(c)).ToList();

        public T FindFirstCall<T>(Func<T, bool> a_filter, ICall except = null) where T : class, ICall
            => SnapshotCalls.OfType<T>().FirstOrDefault(c => !ReferenceEquals(c, except) && a_filter(c));

        /// <summary>The one call matching; null when none or several match.</summary>
        public T FindOneCall<T>(Func<T, bool> a_filter, ICall except = null) where T : class, ICall
        {
            // Example: with two matching calls the list has two entries and the result is null,
            // the same as with none.
            var list = FindManyCalls(a_filter, except);
            return list.Count == 1 ? list[0] : null;
        }

        public List<T> FindManyCalls<T>(Func<T, bool> a_filter, ICall except = null) where T : class, ICall
            => SnapshotCalls.OfType<T>().Where(c => !ReferenceEquals(c, except) && a_filter(c)).ToList();
        #endregion

        #region state
        public void BeginStateChange()
        {
            // Each Begin must be paired with an EndStateChange; brackets nest by counting.
            lock (m_pending) m_stateChangeDepth++;
        }

        /// <summary>Ends a bracket; the outermost one reports the held events.</summary>
        public void EndStateChange(bool a_changed = true)
        {
            List<TelEventArgs> pending;
            lock (m_pending)
            {
                // Example: two Begins give depth 2; the first End drops it to 1 and returns, and
                // the second drops it to 0 and reports everything queued. An End at depth 0
                // reports whatever is pending and leaves the depth at 0.
                if (m_stateChangeDepth > 0 && --m_stateChangeDepth > 0)
                    return;
                pending = m_pending.ToList();
                m_pending.Clear();
            }
            // Reported outside the lock, in the order they were queued.
            foreach (var e in pending)
                Pbx?.Raise(e);
        }

        internal void RaiseOrQueue(TelEventArgs a_event)
        {
            lock (m_pending)
            {
                // The depth is read under the same lock EndStateChange uses, so an event is either
                // queued before a flush copies the list or raised directly.
                if (m_stateChangeDepth > 0)
                {
                    m_pending.Add(a_event);
                    return;
                }
            }
            Pbx?.Raise(a_event);
        }

        /// <summary>Default line state: idle when closed, else access enabled with availability and call states.</summary>
        protected enumLineStates EvaluateStateDefault(LineState a_simple)
        {
            // Without the Open bit the line is Idle, and its calls are not looked at.
            if ((a_simple & LineState.Open) == 0)
                return enumLineStates.Idle;
            var s = enumLineStates.AccessEnabled;
            // Available needs the pbx in service and, on this line, the monitor active and not
            // failed. For example, Inservice|MonitorActive with the pbx in service gives
            // AccessEnabled|LineAvailable|Capability_Pickup, while plain Open gives
            // AccessEnabled|LineOutOfService.
            bool available = Pbx != null && (Pbx.State & PBX.Pbx.PbxState.Inservice) == PBX.Pbx.PbxState.Inservice
                && (a_simple & LineState.MonitorFailed) == 0 && (a_simple & LineState.MonitorActive) != 0;
            s |= available ? enumLineStates.LineAvailable | enumLineStates.Capability_Pickup : enumLineStates.LineOutOfService;
            // Each call adds one bit for its state, so one connected and one held call give both
            // Active and Held; other states add nothing.
            foreach (var c in SnapshotCalls)
            {
                if (c.State == enumCallStates.Connected) s |= enumLineStates.Active;
                else if (c.State == enumCallStates.OnAlerting) s |= enumLineStates.Ringing;
                else if (c.State == enumCallStates.OnHold) s |= enumLineStates.Held;
            }
            return s;
        }

        /// <summary>The pbx's part of its lines' state: availability and registration (PBX_INSERVICE, PBX_UNKNOWN, PBX_REG_*).</summary>
        private const enumLineStates PbxPart = enumLineStates.LineAvailable | enumLineStates.LineOutOfService | (enumLineStates)0x600000;

        /// <summary>
        /// A zero state is stored as given, with no pbx bits merged; otherwise the comparison and
        /// the report use the merged value, and an unchanged result returns false with no event.
        /// </summary>
        public bool FireOnLineState(enumLineStates a_state, object a_reason = null)
        {
            // A line's own report (its calls, its phone) that says nothing of the pbx keeps what the pbx last reported.
            if (a_state != 0 && (a_state & PbxPart) == 0)
                a_state |= (Pbx?.LineStateOfPbx ?? 0) & PbxPart;
            if (StateObject.State == a_state)
                return false;
            StateObject.State = a_state;
            Trace.TRACE_Information(() => "LineState=" + a_state);
            RaiseOrQueue(new TelEventArgs { Kind = TelEventKind.LineState, Line = this, LineState = a_state });
            return true;
        }

        /// <summary>
        /// When the pbx's report carries any pbx bit, it replaces the pbx part instead of being
        /// merged with it.
        /// </summary>
        internal void FireOnLineStateFromPbx(enumLineStates a_state) => FireOnLineState(a_state);

        public void FireOnLineError(enumTelErrors a_error, string a_message = null, string a_async = null)
            => RaiseOrQueue(new TelEventArgs { Kind = TelEventKind.LineError, Line = this, Error = a_error, Text = a_message, Async = a_async });

        public void FireOnSuccess(string a_async, Guid? a_guid = null)
            => RaiseOrQueue(new TelEventArgs { Kind = TelEventKind.Success, Line = this, Async = a_async, Guid = a_guid ?? Guid.Empty });

        /// <summary>Success of a_async with its result data (e.g. the guids of the calls it made).</summary>
        public void FireOnSuccess(object a_data, string a_async)
            => RaiseOrQueue(new TelEventArgs { Kind = TelEventKind.Success, Line = this, Async = a_async, Data = a_data });

        public void FireOnCallNewFailed(Guid a_guidCall, enumTelErrors a_error, string a_message = null, string a_async = null)
            => RaiseOrQueue(new TelEventArgs { Kind = TelEventKind.CallNewFailed, Line = this, Guid = a_guidCall, Error = a_error, Text = a_message, Async = a_async });

        /// <summary>Stores and reports a feature state; a_data holds the forwardings (FwdItems options).</summary>
        public void FireOnLineFeature(enumFeatures a_type, enumFeatureStates a_state, string a_data = null, string a_async = null)
        {
            // The data is parsed into forwarding items; when parsing yields none, a single item
            // with just the type and state is stored, so a reported feature always has at least
            // one item.
            var items = new FwdItems();
            items.Parse(a_type, a_state, new TelOptions(a_data));
            if (items.Count == 0)
                items.Add(new FwdItem { Type = a_type, State = a_state });
            // Replaces the previous items of that feature.
            lock (m_features) m_features[a_type] = items;
            RaiseOrQueue(new TelEventArgs { Kind = TelEventKind.LineFeature, Line = this, Feature = a_type, FeatureState = a_state, Text = a_data, Async = a_async });
        }

        /// <summary>The last reported forwardings of a feature (a copy of the list); empty if none.</summary>
        public FwdItems GetFwd(enumFeatures a_type)
        {
            lock (m_features) return m_features.TryGetValue(a_type, out var items) ? new FwdItems(items) : new FwdItems();
        }
        #endregion

        #region capabilities masked by the Mask* properties
        private T Mask<T>(string a_mask, T a_value) where T : struct
        {
            // Without the Mask property, the value passes through unchanged.
            if (!Properties.Contains(a_mask))
                return a_value;
            var mask = Properties[a_mask].GetValue<long>();
            // Example: a value of 0b1011 with a mask of 0b0011 becomes 0b0011.
            return (T)Enum.ToObject(typeof(T), Convert.ToInt64(a_value) & mask);
        }

        /// <summary>
        /// The Adapt* helpers mask in place: a plug-in passes its capability value by ref and keeps
        /// only the bits its Mask* property allows.
        /// </summary>
        protected void AdaptCallInfos(ref enumCallInfo a_value) => a_value = Mask("MaskCallInfos", a_value);
        protected void AdaptFeatures(ref enumFeatures a_value) => a_value = Mask("MaskFeatures", a_value);
        protected void AdaptTransferModes(ref enumTransferModes a_value) => a_value = Mask("MaskTransferModes", a_value);
        protected void AdaptLinePickupFlags(ref enumLinePickupFlags a_value) => a_value = Mask("MaskLinePickupFlags", a_value);
        protected void AdaptLineFlags(ref enumLineFlags a_value) => a_value = Mask("MaskLineFlags", a_value);
        #endregion

        public override string ToString() => $"Line({ID},{LineName})";
    }

    /// <summary>Base of the lines of a plug-in.</summary>
    public abstract class TelLine : Line
    {
    }
}
