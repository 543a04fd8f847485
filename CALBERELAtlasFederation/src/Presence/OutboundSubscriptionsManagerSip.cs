/*
 * Keeps the SIP side of each outbound presence subscription in two maps under one lock, so attach
 * and detach find it by subscription id and incoming NOTIFYs find it by Call-ID. AttachTransport
 * adds an entry only between Start and Stop and only if the subscription is not attached yet, then
 * subscribes after a delay on the low-priority federation scheduler. DetachTransport and Stop take
 * entries out under the lock and unsubscribe outside it. Stop empties both maps at once, so
 * NOTIFYs that arrive while the unsubscribes run are answered 481. A performance counter follows
 * the number of attached subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas.Log;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Presence
{
    /// <summary>
    /// The SIP sides of the outbound presence subscriptions (mirror of <see cref="InboundSubscriptionManagerSip"/>):
    /// attaches and detaches them and routes the partners' NOTIFYs to them by Call-ID.
    /// </summary>
    internal class OutboundSubscriptionsManagerSip
    {
        /// <summary>
        /// Stop waits at most this long for the partners' answers before it closes the
        /// subscriptions anyway.
        /// </summary>
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(10);

        private readonly PresenceManager m_presenceManager;
        private readonly object m_sync = new object();
        /// <summary>
        /// This map and m_idToSubscription always hold the same entries, because every add and
        /// remove changes both inside m_sync.
        /// </summary>
        private readonly Dictionary<string, OutboundSubscriptionSip> m_callIdToSubscription = new Dictionary<string, OutboundSubscriptionSip>();
        private readonly Dictionary<ulong, OutboundSubscriptionSip> m_idToSubscription = new Dictionary<ulong, OutboundSubscriptionSip>();
        /// <summary>
        /// Attach gate: false before Start and after Stop, so AttachTransport adds nothing in those
        /// phases.
        /// </summary>
        private bool m_started;

        public OutboundSubscriptionsManagerSip(PresenceManager a_presenceManager)
        {
            m_presenceManager = a_presenceManager;
        }

        public void Start()
        {
            lock (m_sync)
            {
                m_started = true;
            }
        }

        /// <summary>Unsubscribes every subscription; ends when all partners answered or after a time-out.</summary>
        public Task Stop()
        {
            List<OutboundSubscriptionSip> subscriptions;
            lock (m_sync)
            {
                m_started = false;
                // A snapshot is taken under the lock so the unsubscribes and the closes run
                // without holding it.
                subscriptions = m_callIdToSubscription.Values.ToList();
                m_callIdToSubscription.Clear();
                m_idToSubscription.Clear();
            }
            foreach (var subscription in subscriptions)
            {
                // Clearing the transport id means no subscription still points to a Call-ID that
                // has left the maps.
                subscription.Subscription.TransportId = null;
            }
            // Lowers the counter by the number removed, which balances the +1 of each attach.
            PerformanceCounterServices.Instance.IncOutboundPresenceSipSubscriptionsTotal(-subscriptions.Count);
            var all = Task.WhenAll(subscriptions.Select(s => s.Unsubscribe()));
            Log.Presence.TRACE(() => $"OutboundSubscriptionsManagerSip stopping {subscriptions.Count} subscriptions.");
            // The delay never faults, so the continuation runs after whichever finishes first, all
            // unsubscribes or 10 s, and then closes every subscription. The returned task ends
            // only after these closes.
            return Task.WhenAny(all, Task.Delay(StopTimeout)).ContinueWith(a_t => subscriptions.ForEach(s => s.Close()));
        }

        /// <summary>
        /// Closes every subscription without sending unsubscribes and empties both maps; m_started
        /// is left unchanged.
        /// </summary>
        public void Clear()
        {
            lock (m_sync)
            {
                foreach (var subscription in m_callIdToSubscription.Values)
                {
                    subscription.Close();
                }
                m_callIdToSubscription.Clear();
                m_idToSubscription.Clear();
            }
        }

        /// <summary>Starts the SIP subscription of a_subscription after a_delayMs (once; an attached one is left as it is).</summary>
        public void AttachTransport(OutboundSubscription a_subscription, int a_delayMs)
        {
            // Without a SIP URI for the observing user nothing is attached, and neither the maps
            // nor the counter change.
            SIPURI observingUser = UserManagerServices.GetSipUriByUserGuid(a_subscription.XPhoneUserGuid);
            if (observingUser == null)
            {
                PresenceManager.Trace(a_subscription, () => "No SIP address for the observing user; not subscribed.");
                return;
            }

            OutboundSubscriptionSip subscriptionSip;
            lock (m_sync)
            {
                // A second attach of the same subscription returns here: the existing SIP side
                // stays and its delay is not restarted.
                if (!m_started || m_idToSubscription.ContainsKey(a_subscription.SubscriptionId))
                {
                    return;
                }
                subscriptionSip = new OutboundSubscriptionSip(a_subscription, observingUser, m_presenceManager);
                m_callIdToSubscription.Add(subscriptionSip.CallId, subscriptionSip);
                m_idToSubscription.Add(a_subscription.SubscriptionId, subscriptionSip);
                // The Call-ID becomes the subscription's transport id, which is the key
                // HandleNotification uses.
                a_subscription.TransportId = subscriptionSip.CallId;
            }
            PerformanceCounterServices.Instance.IncOutboundPresenceSipSubscriptionsTotal(1);

            PresenceManager.Trace(subscriptionSip, () => $"Attached, subscribing in {a_delayMs} ms.", ATLogLevel.DEBUG);
            // Math.Max turns a negative delay into 0. For example, -1 would otherwise make
            // Task.Delay wait forever and the subscription would never be sent.
            Task.Delay(Math.Max(0, a_delayMs)).ContinueWith(a_t => subscriptionSip.Subscribe(), FederationTaskScheduler.Instance.LowPrio);
        }

        /// <summary>Ends the SIP subscription of a_subscription; false when it had none.</summary>
        public bool DetachTransport(OutboundSubscription a_subscription)
        {
            OutboundSubscriptionSip subscriptionSip;
            lock (m_sync)
            {
                // Returns false when the subscription is not attached, including after Stop or
                // Clear has emptied the maps.
                if (!m_idToSubscription.TryGetValue(a_subscription.SubscriptionId, out subscriptionSip))
                {
                    return false;
                }
                m_idToSubscription.Remove(a_subscription.SubscriptionId);
                m_callIdToSubscription.Remove(subscriptionSip.CallId);
                a_subscription.TransportId = null;
            }
            PerformanceCounterServices.Instance.IncOutboundPresenceSipSubscriptionsTotal(-1);
            // The unsubscribe task is not awaited, so the method returns as soon as the entry is
            // removed.
            subscriptionSip.Unsubscribe();
            return true;
        }

        /// <summary>Passes a NOTIFY to its subscription; one of no known subscription is answered 481.</summary>
        public void HandleNotification(SIPRequest a_request)
        {
            OutboundSubscriptionSip subscriptionSip;
            lock (m_sync)
            {
                // A missing Call-ID is looked up as an empty string because a null key would make
                // the dictionary throw.
                m_callIdToSubscription.TryGetValue(a_request.Header.CallId ?? string.Empty, out subscriptionSip);
            }
            if (subscriptionSip == null)
            {
                // 481 tells the partner that no subscription matches this dialogue.
                m_presenceManager.SipTransport.SendResponse(SIPTransport.GetResponse(a_request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null));
                return;
            }
            // The counter tracks NOTIFYs in progress: +1 before handling and -1 in the finally. An
            // exception from HandleNotify still propagates to the caller.
            PerformanceCounterServices.Instance.IncOutboundSubscriptionNotifications(1);
            try
            {
                subscriptionSip.HandleNotify(a_request);
            }
            finally
            {
                PerformanceCounterServices.Instance.IncOutboundSubscriptionNotifications(-1);
            }
        }
    }
}
