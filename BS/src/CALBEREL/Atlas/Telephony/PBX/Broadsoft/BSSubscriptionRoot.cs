/*
 * Tracks one subscription per event package and folds their states into a single connection state.
 * Add and Remove update the map and hook or unhook each subscription's StateChanged. Every hooked
 * change, add or remove ends in RefreshState, which recomputes the combined state under a lock.
 * SetState publishes each change as StateChanged through the internal task queue. Actions given to
 * EnqueueEventAction are held until the combined state first becomes Connected, then passed to
 * that queue in arrival order. Holding is switched back on only when no subscriptions remain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.Telephony.PBX.Extensions;
using CALBEREL.Atlas.Telephony.PBX.Tasks;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    internal class BSSubscriptionRoot
    {
        internal readonly ITelTrace Trace;

        /// <summary>
        /// Held actions. Null until the first one arrives, and reset to null when they are
        /// released. Guarded by m_lockQueueWhenConnected.
        /// </summary>
        List<Action> m_actionsQueueWhenConnected;


        /// <summary>
        /// Keyed by event package. Remove stores null rather than deleting the key, so values may
        /// be null and readers skip them.
        /// </summary>
        readonly ConcurrentDictionary<BS.EventPackage, BSSubscription> m_subscriptions =
            new ConcurrentDictionary<BS.EventPackage, BSSubscription>();


        readonly TelTaskQueue m_queueEvents = new TelTaskQueue();
        /// <summary>
        /// Boxed BSConnectionState, kept as an object so Interlocked.Exchange can swap it
        /// atomically in SetState.
        /// </summary>
        volatile Object m_state = BSConnectionState.Disconnected;
        /// <summary>
        /// True while actions are held for Connected. SetState clears it on Connected, and it is
        /// set again only when the map has no live subscriptions.
        /// </summary>
        volatile bool m_enableQueueWhenConnected = true;
        readonly Object m_lockQueueWhenConnected = new Object();
        readonly Object m_lockRefreshState = new Object();

        public BSSubscriptionRoot(BSConnection a_connection, ITelTrace a_trace = null)
        {
            Connection = a_connection ?? throw new ArgumentNullException(nameof(a_connection));
            Trace = a_trace.Verify();
        }

        public event EventHandler<EventArgs<(BSConnectionState NewState, BSConnectionState OldState)>> StateChanged;

        public BSConnection Connection { get; private set; }

        internal void EnqueueEventAction(Action a_action, bool a_queueWhenConnected = true)
        {
            // The flag is read once without the lock as a fast path, then again under it, because
            // SetState may clear it and drain the list in between. An action arriving after the
            // drain goes straight to the queue instead of being stranded in the list.
            if (a_queueWhenConnected && m_enableQueueWhenConnected)
            {
                lock (m_lockQueueWhenConnected)
                {
                    if (m_enableQueueWhenConnected)
                    {
                        if (m_actionsQueueWhenConnected == null)
                            m_actionsQueueWhenConnected = new List<Action> { a_action };
                        else
                            m_actionsQueueWhenConnected.Add(a_action);
                        return;
                    }
                }
            }

            m_queueEvents.EnqueueAction(a_action);
        }

        public BSConnectionState State => (BSConnectionState)m_state;

        public bool Contains(BSSubscription a_subscription)
        {
            // A subscription owned by another root, or a null one, is never contained.
            if (a_subscription?.Root != this)
                return false;

            return m_subscriptions.TryGetValue(a_subscription.EventPackage, out var current) &&
                   ReferenceEquals(current, a_subscription);
        }

        public void Add(BSSubscription a_subscription)
        {
            if (a_subscription == null)
                throw new ArgumentNullException(nameof(a_subscription));

            if (!ReferenceEquals(a_subscription.Root, this))
                throw new ArgumentOutOfRangeException(nameof(a_subscription));

            // The add path hooks the new entry. The update path accepts a key whose value is null
            // (left by Remove) or is this same instance, and throws when a different subscription
            // already holds the package.
            m_subscriptions.AddOrUpdate(
                a_subscription.EventPackage,
                k =>
                {
                    a_subscription.StateChanged += HandleStateChanged;
                    return a_subscription;
                },
                (k, v) =>
                {
                    if (v != null && !ReferenceEquals(v, a_subscription))
                        throw new ArgumentOutOfRangeException(
                            nameof(a_subscription),
                            $"EventPackage {a_subscription.EventPackage} already used");

                    a_subscription.StateChanged += HandleStateChanged;
                    return a_subscription;
                });

            RefreshState();
        }

        public void Remove(BSSubscription a_subscription)
        {
            if (a_subscription == null)
                return;

            var refreshState = false;

            // If the package was never added, this stores null under it, which readers ignore. The
            // state is refreshed only when this exact instance was found and unhooked.
            m_subscriptions.AddOrUpdate(
                a_subscription.EventPackage,
                (BSSubscription)null,
                (k, v) =>
                {
                    if (!ReferenceEquals(v, a_subscription)) return v;

                    v.StateChanged -= HandleStateChanged;
                    refreshState = true;

                    return null;
                });

            if (refreshState)
                RefreshState();
        }

        void HandleStateChanged(object sender, EventArgs<(BSConnectionState NewState, BSConnectionState OldState)> e)
        {
            if (e.Value.NewState.IsFailed())
                Trace.TRACE_Error(() => $"Subcription failed: {sender}");

            RefreshState();
        }

        void RefreshState()
        {
            // Refreshes run one at a time, so the snapshot and the state it sets stay together.
            lock (m_lockRefreshState)
                RefreshStateCore();
        }

        void RefreshStateCore()
        {
            // Failed outranks Connecting. With one failed and one connecting state, and not all
            // connected, the result is Failed. If no rule matches, the current state is kept.
            var states = m_subscriptions.Values.Where(x => x != null).Select(x => x.State).ToList();
            if (states.Count == 0)
            {
                // With nothing subscribed, holding is re-enabled so new actions wait for the next
                // Connected.
                m_enableQueueWhenConnected = true;
                SetState(BSConnectionState.Disconnected);
                return;
            }

            if (states.All(s => s.IsConnected()))
            {
                SetState(BSConnectionState.Connected);
                return;
            }

            if (states.Any(s => s.IsFailed()))
            {
                SetState(BSConnectionState.Failed);
                return;
            }

            if (states.Any(s => s.IsConnecting()))
                SetState(BSConnectionState.Connecting);
        }

        void SetState(BSConnectionState a_newState)
        {
            // The swap returns the previous state, so only one call sees a given transition and
            // the event is queued once per change.
            var oldState = (BSConnectionState)Interlocked.Exchange(ref m_state, a_newState);
            if (oldState == a_newState)
                return;

            // Queued rather than invoked directly. The event carries both the new and the previous
            // state.
            m_queueEvents.EnqueueAction(() =>
                StateChanged.SafeInvoke(this, new EventArgs<(BSConnectionState NewState, BSConnectionState OldState)>((a_newState, oldState))));

            if (a_newState == BSConnectionState.Connected)
            {
                List<Action> actions;

                lock (m_lockQueueWhenConnected)
                {
                    // Clearing the flag and taking the list happen in one locked step.
                    // EnqueueEventAction therefore either adds to this list before it is taken, or
                    // sees the flag already cleared.
                    m_enableQueueWhenConnected = false;

                    actions = m_actionsQueueWhenConnected;

                    m_actionsQueueWhenConnected = null;
                }
                // With the flag now false, each held action passes through to m_queueEvents in the
                // order it was held.
                actions?.ForEach(x => EnqueueEventAction(x));
            }
        }
    }
}
