/*
 * Manages one server-side event subscription over the connection owned by a root object.
 * SubscribeAsync posts the subscription, registers it with the connection, takes over any events
 * queued before registration and starts a background keep-alive loop that renews the subscription
 * with PUT requests. UnsubscribeAsync sends DELETE and waits briefly for the server's termination
 * event. Incoming events enter through RaiseEvent, are queued under the m_eventQueue lock and are
 * drained by RaiseEvents on the root's event action queue, where collector events can absorb later
 * events and fire again when finished or timed out. Every state change goes through SetState,
 * which moves only from listed current states and also drives the task that ends the keep-alive
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CALBEREL.Atlas.Telephony.PBX.Extensions;
using CALBEREL.Atlas.Telephony.PBX.Tasks.Extensions;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    internal sealed class BSSubscription : IDisposable
    {
        /// <summary>
        /// Requested lifetime of the subscription; keep-alive renews at half the granted lifetime,
        /// so 3600 s gives a first renewal after 1800 s.
        /// </summary>
        private static readonly TimeSpan SubscriptionExpiresDefault = TimeSpan.FromSeconds(3600);
        /// <summary>
        /// Wait before the next renewal attempt after UpdateAsync returned null.
        /// </summary>
        private static readonly TimeSpan KeepAliveFailedRetry = TimeSpan.FromSeconds(30);
        /// <summary>
        /// How long UnsubscribeAsync waits for a termination event after a successful DELETE before
        /// logging success by timeout.
        /// </summary>
        private static readonly TimeSpan UnsubscribeTimeout = TimeSpan.FromMilliseconds(900);

        internal readonly BSSubscriptionRoot Root;
        private readonly ITelTrace Trace;
        private bool m_disposed;
        /// <summary>
        /// Holds incoming events until RaiseEvents fires them, so handlers see events in arrival
        /// order.
        /// </summary>
        private readonly Queue<EventArgs<BSEvent>> m_eventQueue = new Queue<EventArgs<BSEvent>>();  // locked by itself
        /// <summary>
        /// Events that fired with their collector enabled; each later event is offered to every
        /// entry until it reports Finish or its timeout fires.
        /// </summary>
        private readonly List<BSEvent> m_eventCollector = new List<BSEvent>();                      // locked by m_eventQueue
        private readonly object m_lockSetState = new Object();
        /// <summary>
        /// Signals the keep-alive loop: created on entering Connecting or Connected, completed with
        /// false on leaving them, canceled by Dispose.
        /// </summary>
        private TaskCompletionSource<bool> m_taskActive;
        /// <summary>
        /// Created by UnsubscribeAsync before DELETE when not disposed; RaiseEvent completes it
        /// when the termination event arrives.
        /// </summary>
        private TaskCompletionSource<bool> m_taskShutdown;

        /// <summary>
        /// The object adds itself to the root at once, so it stays registered there until Dispose
        /// removes it.
        /// </summary>
        public BSSubscription(BSSubscriptionRoot a_root, BS.EventPackage a_eventPackage, BS.EntityType a_targetIdType, String a_targetId = null, ITelTrace a_trace = null)
        {
            Root = a_root ?? throw new ArgumentNullException(nameof(a_root));
            Trace = (a_trace ?? Root.Trace).Verify();
            Id = Root.Connection.SubscriptionIdFactory.NextId;
            EventPackage = a_eventPackage;
            TargetIdType = a_targetIdType;
            TargetId = a_targetId;
            Root.Add(this);
        }

        /// <summary>
        /// The m_disposed flag makes repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!m_disposed)
            {
                m_disposed = true;
                // Completing the active task lets a waiting KeepAlive loop exit at its next
                // wake-up instead of after the full cycle.
                m_taskActive?.TrySetCanceled();
                // The false argument lets the DELETE go out although m_disposed is already set; no
                // shutdown task is created, so success is logged as unknown.
                UnsubscribeAsync(false).Forget();
                Root.Remove(this);
                StateChanged = null;
                EventReceived = null;
            }
        }

        /// <summary>
        /// False for null, for a disposed object, or for one the root no longer contains.
        /// </summary>
        public static Boolean IsValid(BSSubscription a_subscription)
        {
            if (a_subscription == null)
            {
                return false;
            }
            return !a_subscription.m_disposed && a_subscription.Root.Contains(a_subscription);
        }

        public event EventHandler<EventArgs<(BSConnectionState newState, BSConnectionState oldState)>> StateChanged;

        public event EventHandler<EventArgs<BSEvent>> EventReceived;

        public Int64 Id { get; private set; }

        public BS.EventPackage EventPackage { get; private set; }

        public BS.EntityType TargetIdType { get; private set; }

        public String TargetId { get; private set; }

        /// <summary>
        /// Assigned from the server response in SubscribeAsync; while null, UnsubscribeAsync has
        /// nothing to delete.
        /// </summary>
        public String SubscriptionId { get; private set; }

        public BSConnectionState State { get; private set; }

        /// <summary>
        /// Turned on only after SubscribeAsync has prepared the queue; until then RaiseEvent queues
        /// events without scheduling dispatch.
        /// </summary>
        public Boolean EventsEnabled { get; private set; }

        /// <summary>
        /// Only the two checks before the try throw; every later failure is logged and yields
        /// false, with the finally block undoing the state change.
        /// </summary>
        public async Task<Boolean> SubscribeAsync(String a_targetId = null)
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException(GetType().ToString());
            }
            // A non-null argument replaces the stored TargetId; when both are null or whitespace
            // the call throws.
            if (String.IsNullOrWhiteSpace(a_targetId ?? TargetId))
            {
                throw new ArgumentNullException(nameof(a_targetId));
            }
            var setDisconnected = false;
            try
            {
                var uri = (String)null;
                var xparams = (BSParams)null;
                // Only the User target type builds a URI; others throw NotImplementedException,
                // which the catch below turns into false with no state change yet made.
                switch (TargetIdType)
                {
                    case BS.EntityType.User:
                        uri = Root.Connection.GetEventUri($"user/{BSParamName.userid.ToWildcard()}/subscription");
                        xparams = new BSParams(BSParamName.userid, a_targetId ?? TargetId);
                        break;
                }
                if (uri == null)
                {
                    throw new NotImplementedException($"TargetType {TargetIdType} not supported");
                }
                // Starting is allowed only from Disconnected or Failed, so a concurrent second
                // call sees Connecting, throws inside the try and returns false.
                if (!SetState(BSConnectionState.Connecting, BSConnectionState.Disconnected, BSConnectionState.Failed))
                {
                    throw new InvalidOperationException("Subcription already active");
                }
                // From here on any early return or exception makes the finally block reset the
                // state to Disconnected and unregister from the connection.
                setDisconnected = true;
                SubscriptionId = null;
                EventsEnabled = false;
                TargetId = a_targetId ?? TargetId;
                var request = Root.Connection.PrepareSubscription();
                // Appending Id gives each subscription object its own application id.
                request.applicationId += $"_{Id}";
                request.targetIdType = TargetIdType;
                request.targetIdTypeSpecified = true;
                request.expires = (Int32)SubscriptionExpiresDefault.TotalSeconds;
                request.expiresSpecified = true;
                request.@event = EventPackage;
                request.eventSpecified = true;
                var op = new BSOperation<BS.Subscription, BS.Subscription>(Root.Connection, BSMethod.POST, uri, xparams, request);
                if (!await Root.Connection.ExecuteAsync(op).ConfigureAwait(false))
                {
                    Trace.TRACE_Error(() => $"{this} {op} failed");
                    return false;
                }
                SubscriptionId = op.Response.subscriptionId;
                var queued = Root.Connection.AddSubscription(this);  // can raise events directly
                // A termination already among the pre-registration events means the server ended
                // it; the finally block rolls back.
                if (queued != null && queued.Any(e => e.Value.Event is BS.SubscriptionTerminatedEvent))
                {
                    Trace.TRACE_Error(() => $"{this} {op} terminated");
                    return false;
                }
                lock (m_eventQueue) // events could have been raised directly or are still active
                {
                    // Anything RaiseEvent queued during registration is dropped here and replaced
                    // by the events AddSubscription returned.
                    m_eventQueue.Clear();
                    if (queued != null && queued.Count > 0)
                    {
                        // Events already received prove the subscription live; otherwise it stays
                        // Connecting until RaiseEvent sees the first event.
                        SetState(BSConnectionState.Connected, BSConnectionState.Connecting);
                        foreach (var e in queued)
                        {
                            m_eventQueue.Enqueue(e);
                            e.Value.TrySetResponse(HttpStatusCode.OK, null);
                        }
                    }
                }
                EventsEnabled = true;
                // Because EventsEnabled was false until now, this single scheduled drain fires all
                // events queued so far.
                Root.EnqueueEventAction(() => RaiseEvents(null), true);
                // Clearing the flag before the last steps keeps the finally block from rolling
                // back a successful subscription.
                setDisconnected = false;
                // The server may grant another lifetime; without one the default of 3600 s is
                // assumed.
                var expires = op.Response.expiresSpecified ? TimeSpan.FromSeconds(op.Response.expires) : SubscriptionExpiresDefault;
                Trace.TRACE_Information(() => $"{this} {op} succeeded: SubscriptionId={SubscriptionId}, expires={expires.TotalSeconds} s, events={queued?.Count}");
                // KeepAlive is async void, so it runs on in the background and this method returns
                // immediately.
                KeepAlive(expires);
                return true;
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(() => $"{this} failed: {ex}");
            }
            finally
            {
                if (setDisconnected)
                {
                    SetState(BSConnectionState.Disconnected, BSConnectionState.Connecting, BSConnectionState.Connected);
                    Root.Connection.RemoveSubscription(this);
                }
            }
            return false;
        }

        public Task UnsubscribeAsync()
        {
            return UnsubscribeAsync(true);
        }

        /// <summary>
        /// Dispose passes false so the DELETE still runs after m_disposed is set.
        /// </summary>
        private async Task UnsubscribeAsync(Boolean a_checkDisposed)
        {
            if (m_disposed && a_checkDisposed)
            {
                return;
            }
            try
            {
                if (SubscriptionId == null)
                {
                    return;
                }
                // A Failed subscription was already ended by the server, so it is only marked
                // Disconnected and unregistered without DELETE; one already Disconnected returns
                // without unregistering.
                if (!SetState(BSConnectionState.Disconnected, BSConnectionState.Failed))
                {
                    if (!SetState(BSConnectionState.Disconnected, BSConnectionState.Connecting, BSConnectionState.Connected))
                    {
                        return;
                    }
                    if (!m_disposed)
                    {
                        m_taskShutdown = new TaskCompletionSource<bool>();
                    }
                    var uri = Root.Connection.GetEventUri($"subscription/{BSParamName.subscriptionid.ToWildcard()}");
                    var xparams = new BSParams(BSParamName.subscriptionid, SubscriptionId);
                    var op = new BSOperationEmpty(Root.Connection, BSMethod.DELETE, uri, xparams);
                    if (!await Root.Connection.ExecuteChannelAsync(op).ConfigureAwait(false))
                    {
                        Trace.TRACE_Error(() => $"{this} {op} failed");
                    }
                    else
                    {
                        var bta = m_taskShutdown?.Task;
                        if (bta != null)
                        {
                            // Whichever finishes first wins: the termination event completing the
                            // shutdown task, or the 900 ms delay.
                            var btd = await Task.WhenAny(bta, Task.Delay(UnsubscribeTimeout)).ConfigureAwait(false);
                            if (btd == bta)
                            {
                                // server shutdown response received
                                Trace.TRACE_Information(() => $"{this} {op} succeeded");
                            }
                            else
                            {
                                // timeout because server has deleted subscription directly without response
                                Trace.TRACE_Information(() => $"{this} {op} succeeded (timeout)");
                            }
                        }
                        else
                        {
                            // not disposeable
                            Trace.TRACE_Information(() => $"{this} {op} succeeded (unknown)");
                        }
                    }
                }
                // Reached after the Failed shortcut and after DELETE whether or not the request
                // succeeded.
                Root.Connection.RemoveSubscription(this);
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(() => $"{this} failed: {ex}");
            }
        }

        public override String ToString()
        {
            return $"BSSubscription({Id},{TargetId},{EventPackage},state={State})";
        }

        /// <summary>
        /// Called by the connection for each incoming event; true means the event was accepted and
        /// acknowledged.
        /// </summary>
        internal Boolean RaiseEvent(EventArgs<BSEvent> a_event)
        {
            if (a_event == null)
            {
                throw new ArgumentNullException(nameof(a_event));
            }
            try
            {
                // A termination is handled before the disposed and state checks, so it is
                // acknowledged and completes a pending unsubscribe in every state.
                if (a_event.Value.Event is BS.SubscriptionTerminatedEvent)
                {
                    a_event.Value.TrySetResponse(HttpStatusCode.OK);
                    // When UnsubscribeAsync has already set Disconnected this returns false,
                    // leaving the state unchanged and the connection untouched.
                    if (SetState(BSConnectionState.Failed, BSConnectionState.Connecting, BSConnectionState.Connected))
                    {
                        Root.Connection.RemoveSubscription(this);
                        Trace.TRACE_Error(() => $"{this} terminated: {a_event.Value}");
                    }
                    m_taskShutdown?.SetResult(true); // no else, because this then sets State from Disconnected to Failed wrongly
                    return true;
                }
                // Events after Dispose, or while Disconnected or Failed, are rejected without
                // acknowledgment.
                if (m_disposed || !State.IsConnectedOrConnecting())
                {
                    return false;
                }
                lock (m_eventQueue)
                {
                    m_eventQueue.Enqueue(a_event);
                }
                a_event.Value.TrySetResponse(HttpStatusCode.OK);
                // The first accepted event confirms a subscription that was still Connecting.
                if (State.IsConnecting())
                {
                    SetState(BSConnectionState.Connected, BSConnectionState.Connecting);
                }
                if (EventsEnabled)
                {
                    Root.EnqueueEventAction(() => RaiseEvents(), true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(() => $"{this} failed: {ex}");
            }
            return false;
        }

        /// <summary>
        /// Runs on the root's event action queue; a_collectorTimeout is set only when a collector's
        /// timeout timer scheduled this call.
        /// </summary>
        private void RaiseEvents(BSEvent a_collectorTimeout = null)
        {
            if (m_disposed || !EventsEnabled)
            {
                return;
            }
            var onEventCollectorTimeout = (Action<BSEvent>)null;
            // Finished collectors and the event that finished them wait here and are taken before
            // m_eventQueue, so they fire ahead of newer events.
            var eventCollectorQueue = (Queue<EventArgs<BSEvent>>)null;
            while (true)
            {
                var e = (EventArgs<BSEvent>)null;
                lock (m_eventQueue)
                {
                    // dequeue
                    if (eventCollectorQueue?.Count > 0)
                    {
                        e = eventCollectorQueue.Dequeue();
                    }
                    else
                    {
                        if (m_eventQueue.Count > 0)
                        {
                            e = m_eventQueue.Dequeue();
                        }
                        // timeout
                        if (e == null)
                        {
                            // Runs only once both queues are empty. If the timed-out collector is
                            // still listed it is removed, disabled and fired as an event; if it
                            // already finished, or no collector was passed, Remove returns false
                            // and the loop ends.
                            if (m_eventCollector.Remove(a_collectorTimeout))
                            {
                                a_collectorTimeout.DisableEventCollector();
                                e = new EventArgs<BSEvent>(a_collectorTimeout);
                                Trace.TRACE_Information(() => $"{this} EventCollector {a_collectorTimeout} timeout");
                            }
                            else // no events enqueued anymore
                            {
                                break;
                            }
                        }
                        // step
                        else if (m_eventCollector.Count > 0)
                        {
                            var isCollected = false;
                            // The results are materialised first because Finish removes entries
                            // from m_eventCollector inside the loop.
                            var cress = m_eventCollector.Select(x => Tuple.Create(x.TryCollectEvent(e.Value), x)).ToList();
                            foreach (var cres in cress)
                            {
                                if (cres.Item1.HasFlag(BSEvent.CollectorResult.Collect))
                                {
                                    Trace.TRACE_Information(() => $"{this} EventCollector {cres.Item2} collected: {e.Value}");   // collected event will be excluded from passing around
                                    e = null;
                                }
                                if (cres.Item1.HasFlag(BSEvent.CollectorResult.Finish))
                                {
                                    isCollected = true;
                                    if (eventCollectorQueue == null)
                                    {
                                        eventCollectorQueue = new Queue<EventArgs<BSEvent>>();
                                    }
                                    eventCollectorQueue.Enqueue(new EventArgs<BSEvent>(cres.Item2));
                                    m_eventCollector.Remove(cres.Item2);
                                    Trace.TRACE_Information(() => $"{this} EventCollector {cres.Item2} disabled");
                                }
                            }
                            // Example: a collector returns Finish without Collect for event E, so
                            // the local queue receives the collector and then E, and the collector
                            // fires before E; with Collect and Finish, only the collector is
                            // queued.
                            if (isCollected && e != null)
                            {
                                eventCollectorQueue.Enqueue(e);
                                e = null;
                            }
                        }
                    }
                }
                while (e != null)   // raise back events which where converted to other events
                {
                    // Handlers run without m_eventQueue held; only collector bookkeeping below
                    // takes the lock again.
                    Trace.TRACE_Information(() => $"{this} fired: {e.Value}");
                    EventReceived?.SafeInvoke(this, e); // art einer Event-Schleife

                    // An event with its collector enabled fires once, then becomes an active
                    // collector and gets a timer that schedules RaiseEvents with it after
                    // EventCollectorTimeout.
                    if (e.Value.IsEventCollectorEnabled)
                    {
                        lock (m_eventQueue)
                        {
                            m_eventCollector.Add(e.Value);
                            (onEventCollectorTimeout ?? (onEventCollectorTimeout = (ct) =>
                            {
                                Task.Delay(ct.EventCollectorTimeout).ContinueWith(t => Root.EnqueueEventAction(() => RaiseEvents(ct), true));
                            })).Invoke(e.Value);
                            Trace.TRACE_Information(() => $"{this} EventCollector {e.Value} added, timeout={e.Value.EventCollectorTimeout.TotalMilliseconds} ms");
                        }
                        e = null;
                    }
                    else if (e.Value.NextCollectedEvent != null)
                    {
                        // Events linked through NextCollectedEvent fire one after another in chain
                        // order.
                        e = new EventArgs<BSEvent>(e.Value.NextCollectedEvent);
                    }
                    else
                    {
                        e = null;
                    }
                }
            }
        }

        /// <summary>
        /// a_forceCurrentStates lists the states the change may start from; listing the target
        /// state throws. Example: SetState(Connected, Connecting) while Disconnected returns false
        /// and raises no StateChanged.
        /// </summary>
        private Boolean SetState(BSConnectionState a_newState, params BSConnectionState[] a_forceCurrentStates)
        {
            var oldState = default(BSConnectionState);
            lock (m_lockSetState)
            {
                if (a_forceCurrentStates.Any(x => x == a_newState))
                {
                    throw new ArgumentOutOfRangeException(nameof(a_forceCurrentStates));
                }
                if (!a_forceCurrentStates.Any(x => x == State))
                {
                    return false;
                }
                oldState = State;
                State = a_newState;
                if (State.IsConnectedOrConnecting())
                {
                    // A new active task is made only if none exists or the last one completed, so
                    // Connecting to Connected keeps the task a running KeepAlive holds.
                    if (m_taskActive?.Task.IsCompleted ?? true)
                    {
                        m_taskActive = new TaskCompletionSource<bool>();
                    }
                }
                else
                {
                    // Leaving Connecting or Connected completes the task, which wakes KeepAlive
                    // and ends its loop.
                    m_taskActive?.TrySetResult(false);
                }
                // Queued inside the lock, so notifications are queued in the same order as the
                // transitions.
                Root.EnqueueEventAction(() => StateChanged?.SafeInvoke(this, new EventArgs<(BSConnectionState newState, BSConnectionState oldState)>((newState: a_newState, oldState: oldState))), false);
            }
            return true;
        }

        /// <summary>
        /// Renews only while Connected; returns the lifetime the server granted, or null after any
        /// failure or exception.
        /// </summary>
        private async Task<TimeSpan?> UpdateAsync()
        {
            if (m_disposed || !State.IsConnected())
            {
                return null;
            }
            try
            {
                var request = new BS.Subscription();
                request.expires = (Int32)SubscriptionExpiresDefault.TotalSeconds;
                request.expiresSpecified = true;
                var op = new BSOperation<BS.Subscription, BS.Subscription>(Root.Connection, BSMethod.PUT, Root.Connection.GetEventUri($"subscription/{BSParamName.subscriptionid.ToWildcard()}"), new BSParams(BSParamName.subscriptionid, SubscriptionId), request);
                if (!await Root.Connection.ExecuteChannelAsync(op).ConfigureAwait(false))
                {
                    Trace.TRACE_Error(() => $"{this} {op} failed");
                    return null;
                }
                var expires = op.Response.expiresSpecified ? TimeSpan.FromSeconds(op.Response.expires) : SubscriptionExpiresDefault;
                Trace.TRACE_Information(() => $"{this} {op} succeeded: expires={expires.TotalSeconds} s");
                return expires;
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(() => $"{this} failed: {ex}");
            }
            return null;
        }

        private async void KeepAlive(TimeSpan a_expires)
        {
            Trace.TRACE_Information(() => $"{this} started with cycle-time {a_expires.TotalSeconds / 2} s");
            // Example: a granted lifetime of 3600 s gives a first renewal after 1800 s.
            var cycle = TimeSpan.FromSeconds(a_expires.TotalSeconds * 0.5);
            var failed = 0;
            try
            {
                // The task is captured once, so a later replacement in SetState is not seen; the
                // loop ends when this one completes.
                var ta = m_taskActive;
                while (State.IsConnectedOrConnecting() && !m_disposed && ta?.Task.IsCompleted == false)
                {
                    var btask = ta.Task;
                    var task = await Task.WhenAny(Task.Delay(cycle), ta.Task).ConfigureAwait(false);
                    // The active task finished first, meaning the state left Connecting or
                    // Connected or Dispose canceled it.
                    if (btask == task) // complete if SetResult has been called
                    {
                        break;
                    }
                    var expires = await UpdateAsync().ConfigureAwait(false);
                    if (expires == null)
                    {
                        failed += 1;
                        // The first three failures each retry after KeepAliveFailedRetry (30 s).
                        // The fourth failure in a row marks the subscription Failed, but only if
                        // it is still Connected.
                        if (failed <= 3)
                        {
                            Trace.TRACE_Warning(() => $"{this} failed retry={failed}");
                            cycle = KeepAliveFailedRetry;
                            continue;
                        }
                        Trace.TRACE_Error(() => $"{this} terminated");
                        // Changes state only from Connected; otherwise SetState returns false and
                        // the loop simply ends.
                        SetState(BSConnectionState.Failed, BSConnectionState.Connected);
                        break;
                    }
                    else
                    {
                        failed = 0;
                        // A successful renewal clears the failure count and waits half the new
                        // lifetime, such as 900 s for a grant of 1800 s.
                        cycle = TimeSpan.FromSeconds(expires.Value.TotalSeconds * 0.5);
                        Trace.TRACE_Information(() => $"{this} continue with cycle-time {cycle.TotalSeconds} s");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TRACE_Error(() => $"{this} failed: {ex}");
            }
            Trace.TRACE_Information(() => $"{this} finished");
        }
    }
}
