/*
 * Tracks inbound presence subscriptions, keyed by subscription id, and tears them down one at a
 * time or all at once. Register builds a subscription from a SIP subscription and stores it, while
 * StopSubscription finds one by the same id, destroys it and removes it. Both run their work under
 * a system authentication token that they push and then pop. Stop destroys every stored
 * subscription and then empties the map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Security;

namespace CALBEREL.Atlas.Federation.Presence {
    class InboundSubscriptionsManager {
        private readonly PresenceManager m_stateMachine;

        /// <summary>
        /// Enumerating a ConcurrentDictionary does not throw if entries are added or removed
        /// meanwhile, so Stop can walk it while Register or StopSubscription change it.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, InboundSubscription> m_subscriptions = new ConcurrentDictionary<ulong, InboundSubscription>();

        public InboundSubscriptionsManager(PresenceManager a_stateMachine) {
            m_stateMachine = a_stateMachine;
        }

        public void Start() {
        }

        public void Stop() {
            UnRegisterSubscriptionsInUserServiceModule();
        }

        void UnRegisterSubscriptionsInUserServiceModule() {
            // Each Destroy has its own try, so one failing subscription is logged and the loop
            // still destroys the rest.
            foreach (KeyValuePair<ulong, InboundSubscription> inboundSubscriptionPair in m_subscriptions) {
                try {
                    inboundSubscriptionPair.Value.Destroy();
                } catch (Exception e) {
                    Log.Presence.ERROR(e);
                }
            }

            // Clear runs only after every entry has had its Destroy attempted.
            m_subscriptions.Clear();
        }

        public bool Register(InboundSubscriptionSip a_subscriptionSip) {
            // The token is popped in the finally block, so the push and pop stay balanced on the
            // early false return and on exceptions.
            ATAuthenticationServices.PushSystemToken();
            try {
                InboundSubscription rSubscription = InboundSubscription.Create(a_subscriptionSip.XPhoneUserId, a_subscriptionSip.SubscriberId, a_subscriptionSip);
                if (rSubscription == null) {
                    return false;
                }

                // On a duplicate id the stored entry is kept, the new one is not stored, and the
                // method still returns true.
                if (false == m_subscriptions.TryAdd(rSubscription.SubscriptionId, rSubscription)) {
                    PresenceManager.Trace(rSubscription, () => a_subscriptionSip.SubscriberUri.ToParameterlessString() + ": This presence subscription already exists to " + a_subscriptionSip.ResourceUri.ToParameterlessString() + ".");
                }
                
                return true;    
            }
            finally {
                ATAuthenticationServices.PopAuthenticationToken();
            }
        }

        internal void StopSubscription(InboundSubscriptionSip a_subscriptionSip) {
            // A null input returns before any token is pushed, so there is nothing to pop.
            if (a_subscriptionSip == null) {
                return;
            }

            ATAuthenticationServices.PushSystemToken();
            try {
                PresenceManager.Trace(a_subscriptionSip, () => $"{a_subscriptionSip.SubscriberUri.ToParameterlessString()}: Stopping subscription for {a_subscriptionSip.SubscriptionEventPackage} {a_subscriptionSip.ResourceUri.ToParameterlessString()}.");

                if (m_subscriptions.TryGetValue(a_subscriptionSip.SubscriptionId, out InboundSubscription subscription)) {
                    // The subscription is destroyed before its entry is removed from the map.
                    subscription?.Destroy();
                    m_subscriptions.TryRemove(a_subscriptionSip.SubscriptionId, out _);
                    PresenceManager.Trace(a_subscriptionSip, () => $"{a_subscriptionSip.SubscriberUri.ToParameterlessString()}: Subscription {a_subscriptionSip.SubscriptionId} for {a_subscriptionSip.SubscriptionEventPackage} {a_subscriptionSip.ResourceUri.ToParameterlessString()} stopped.");
                }
                else {
                    PresenceManager.Trace(a_subscriptionSip, () => $"{a_subscriptionSip.SubscriberUri.ToParameterlessString()}: Subscription {a_subscriptionSip.SubscriptionId} for {a_subscriptionSip.SubscriptionEventPackage} {a_subscriptionSip.ResourceUri.ToParameterlessString()} was not found.");
                }
            }
            catch (Exception exc) {
                // Exceptions are only logged, so the caller gets no sign that stopping failed.
                Log.Presence.ERROR(() => $"Exception in StopSubscription\r\nException: {exc}");
            }
            finally {
                ATAuthenticationServices.PopAuthenticationToken();
            }
        }
    }
}
