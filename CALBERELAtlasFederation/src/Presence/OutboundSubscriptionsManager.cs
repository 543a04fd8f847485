/*
 * Keeps the registry of outbound presence subscriptions and indexes each one four ways: by
 * subscription id, by observer/observed URI pair, by id to user guid, and by user guid to its ids.
 * Register creates or reuses a subscription for a Presence request, adds the caller's proxy, and
 * queues the transport attach on the federation low-priority scheduler. UnRegister removes a proxy
 * and, when that call returns true, destroys the subscription, drops it from every index and
 * queues the detach. After construction, every read and write of the four dictionaries happens
 * under m_sync, while proxy addition, transport calls and deactivation events run outside it.
 * Localized presence state texts are cached per resource key and language.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Resource;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Presence
{
    internal class OutboundSubscriptionsManager
    {
        // Stores the OutboundSubscriptions indexed by their ids
        readonly Dictionary<ulong, OutboundSubscription> m_subscriptionIdToSubscription;
        // Stores the OutboundSubscriptions indexed by a tuple made of Observer and Observed SIP URI
        readonly Dictionary<Tuple<ATGuid, SIPURI>, OutboundSubscription> m_urisToSubscription;
        
        /// <summary>
        /// Reverse index from subscription id to the owning user guid, used to find the user's
        /// entry in m_userIdToSubscriptionIds when a subscription is removed.
        /// </summary>
        readonly Dictionary<ulong, ATGuid> m_subscriptionIdToUserId;
        /// <summary>
        /// Per-user list of subscription ids; a user's entry is removed once its list becomes
        /// empty, so a present key always has at least one id.
        /// </summary>
        readonly Dictionary<ATGuid, List<ulong>> m_userIdToSubscriptionIds;
        
        readonly PresenceManager m_presenceManager;
        /// <summary>
        /// Guards all four dictionaries so that the entries for one subscription are added or
        /// removed together.
        /// </summary>
        readonly object m_sync = new object();
        readonly object m_messageIdLock = new object();

        /// <summary>
        /// Cache of localized texts keyed by (resource ShortKey, two-letter language); it is
        /// concurrent because GetPresenceStateText takes no lock.
        /// </summary>
        readonly ConcurrentDictionary<Tuple<string,string>, string> m_presenceStateTextLookup = new ConcurrentDictionary<Tuple<string, string>, string>();
        
        public OutboundSubscriptionsManager(PresenceManager a_presenceManager)
        {
            m_presenceManager = a_presenceManager;
            
            m_subscriptionIdToSubscription = new Dictionary<ulong, OutboundSubscription>();
            m_urisToSubscription = new Dictionary<Tuple<ATGuid, SIPURI>, OutboundSubscription>();
            
            m_subscriptionIdToUserId = new Dictionary<ulong, ATGuid>();
            m_userIdToSubscriptionIds = new Dictionary<ATGuid, List<ulong>>();
        }

        /// <summary>
        /// Only raises deactivation on each current subscription; the indexes and counters are left
        /// as they are.
        /// </summary>
        public void Stop()
        {
            RaiseEventDeactivatedForAll();
        }

        public void AttachOutboundSubscription(OutboundSubscription a_outboundSubscription)
        {
            // HideScheduler keeps tasks started inside the attach call from seeing the
            // low-priority scheduler as TaskScheduler.Current; the attach runs asynchronously, so
            // Register returns before it completes.
            Task.Factory.StartNew(
                () => m_presenceManager.OutboundSubscriptionAttachTransport(a_outboundSubscription),
                CancellationToken.None,
                TaskCreationOptions.HideScheduler,
                FederationTaskScheduler.Instance.LowPrio);
        }

        public void DettachOutboundSubscription(OutboundSubscription a_outboundSubscription)
        {
            Task.Factory.StartNew(
                () => m_presenceManager.OutboundSubscriptionDetachTransport(a_outboundSubscription),
                CancellationToken.None,
                TaskCreationOptions.HideScheduler,
                FederationTaskScheduler.Instance.LowPrio);
        }

        /// <summary>
        /// Returns the subscription id, or 0 for every failure: no Presence data type, Create
        /// returning null, or any exception, which is logged rather than thrown.
        /// </summary>
        public ulong Register(FederationSubscription a_data, UserServiceConnector.Proxy a_proxy)
        {
            if (!a_data.DataType.Any(t => t == FederationSubscriptionDataType.Presence))
            {
                // a_data "DataType" not contain type that is used
                return 0;
            }

            try
            {
                PresenceManager.Trace(a_data.ObservingUser, () => $"Registering: {a_data}", ATLogLevel.INFO);

                OutboundSubscription subscription;
                
                // Keep atomic the try-adds and their fallback operations
                lock (m_sync)
                {
                    // The object is created before the lookup because its UriKey is needed as the
                    // key; if a subscription with that key already exists, this new object is not
                    // stored.
                    var temporaryOutboundSubscription = OutboundSubscription.Create(a_data.ObservedUser, a_data.ObservingUser, this, a_data);
                    if (temporaryOutboundSubscription == null)
                    {
                        // Failure in retrieving users
                        return 0;
                    }

                    // An existing subscription for the same observer/observed pair is reused, so
                    // two Register calls for one pair return the same id and differ only in the
                    // proxy each adds.
                    if (!m_urisToSubscription.TryGetValue(temporaryOutboundSubscription.UriKey, out subscription))
                    {
                        subscription = temporaryOutboundSubscription;
                        
                        m_urisToSubscription.Add(subscription.UriKey, subscription);
                        m_subscriptionIdToSubscription.Add(subscription.SubscriptionId, subscription);
                        
                        // Adds the id to both user indexes, starting a one-element list if the
                        // user has none yet.
                        m_subscriptionIdToUserId.Add(subscription.SubscriptionId, subscription.XPhoneUserGuid);
                        
                        if (m_userIdToSubscriptionIds.ContainsKey(subscription.XPhoneUserGuid))
                        {
                            m_userIdToSubscriptionIds[subscription.XPhoneUserGuid].Add(subscription.SubscriptionId);
                        }
                        else
                        {
                            m_userIdToSubscriptionIds.Add(subscription.XPhoneUserGuid, new List<ulong>() { subscription.SubscriptionId });
                        }
                        
                        // The counter is incremented only when a new subscription is stored, not
                        // when an existing one is reused.
                        PerformanceCounterServices.Instance.IncOutboundPresenceRegistrations(1);

                        PresenceManager.Trace(subscription, () => "Subscription added successfully", ATLogLevel.DEBUG2);
                   }
                }

                // Runs after the lock is released and for both new and reused subscriptions, so
                // each Register call also queues another attach.
                subscription.AddFederationEventProxy(a_proxy);
                AttachOutboundSubscription(subscription);

                return subscription.SubscriptionId;
            }
            catch(Exception e)
            {
                Log.Presence.ERROR(e);
            }
            return 0;
        }

        /// <summary>
        /// Does nothing for an unknown id. Otherwise the subscription is destroyed and removed only
        /// when RemoveFederationEventProxy returns true; the trace and detach below run whenever
        /// the id was found.
        /// </summary>
        public void UnRegister(ulong a_subscriptionId, UserServiceConnector.Proxy a_proxy)
        {
            try
            {
                OutboundSubscription outboundSubscription;
                lock (m_sync)
                {
                    if(!m_subscriptionIdToSubscription.TryGetValue(a_subscriptionId, out outboundSubscription))
                    {
                        // If there is no outbound subscription with this id, return
                        return;
                    }

                    if (outboundSubscription.RemoveFederationEventProxy(a_proxy))
                    {
                        outboundSubscription.Destroy();
                        
                        m_subscriptionIdToSubscription.Remove(a_subscriptionId);
                        m_urisToSubscription.Remove(outboundSubscription.UriKey);

                        // The user guid is read from the reverse index before that entry itself is
                        // removed, since the lookup needs it.
                        if (m_subscriptionIdToUserId.TryGetValue(a_subscriptionId, out var atGuid))
                        {
                            if (m_userIdToSubscriptionIds.TryGetValue(atGuid, out var subscriptionIds))
                            {
                                subscriptionIds.Remove(a_subscriptionId);
                                if (subscriptionIds.Count == 0)
                                {
                                    m_userIdToSubscriptionIds.Remove(atGuid);
                                }
                            }
                        }
                        m_subscriptionIdToUserId.Remove(a_subscriptionId);
                        PerformanceCounterServices.Instance.IncOutboundPresenceRegistrations(-1);
                    }
                }

                PresenceManager.Trace(outboundSubscription, () =>
                    $"Subscription '{UserManagerServices.GetSipUriByUserGuid(outboundSubscription.XPhoneUserGuid)?.ToParameterlessString()}' to '{outboundSubscription.ObservedUser.ToParameterlessString()}' with Id: '{outboundSubscription.SubscriptionId}' removed", ATLogLevel.DEBUG2);
                // This runs even when the proxy removal returned false and the subscription stays
                // registered.
                DettachOutboundSubscription(outboundSubscription);
            }
            catch (Exception e)
            {
                Log.Presence.ERROR(e);
            }
        }

        /// <summary>
        /// Removes the subscription from all four indexes without calling Destroy or decrementing
        /// the registration counter, then detaches its transport synchronously on the calling
        /// thread.
        /// </summary>
        internal void RemoveSubscription(OutboundSubscription a_outboundSubscription)
        {
            lock (m_sync)
            {
                m_subscriptionIdToSubscription.Remove(a_outboundSubscription.SubscriptionId);
                m_urisToSubscription.Remove(a_outboundSubscription.UriKey);
                if (m_subscriptionIdToUserId.TryGetValue(a_outboundSubscription.SubscriptionId, out var atGuid))
                {
                    if (m_userIdToSubscriptionIds.TryGetValue(atGuid, out var subscriptionIds))
                    {
                        subscriptionIds.Remove(a_outboundSubscription.SubscriptionId);
                        if (subscriptionIds.Count == 0)
                        {
                            m_userIdToSubscriptionIds.Remove(atGuid);
                        }
                    }
                }
                m_subscriptionIdToUserId.Remove(a_outboundSubscription.SubscriptionId);
            }

            m_presenceManager.OutboundSubscriptionDetachTransport(a_outboundSubscription);
        }
        
        /// <summary>
        /// Returns a new FederationSubscription built from the stored one's three fields, so
        /// callers do not receive the stored instance; returns null when the id is unknown or an
        /// exception is logged.
        /// </summary>
        public FederationSubscription GetSubscription(ulong a_subscriptionId)
        {
            try
            {
                lock(m_sync)
                {
                    if(m_subscriptionIdToSubscription.TryGetValue(a_subscriptionId, out OutboundSubscription subscription))
                    {
                        PresenceManager.Trace(subscription, () => $"Getting subscription: {a_subscriptionId} ", ATLogLevel.INFO);

                        FederationSubscription r_sub = subscription.FederationSubscription;
                        return new FederationSubscription(r_sub.ObservedUser, r_sub.DataType, r_sub.ObservingUser);
                    }
                    else
                    {
                        Log.Presence.TRACEHIGH(() => $"Subscription: {a_subscriptionId} not found");
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Presence.ERROR(e);
            }
            return null;
        }

        /// <summary>
        /// The list is a snapshot taken under the lock, so callers can enumerate it while
        /// registrations change.
        /// </summary>
        public List<OutboundSubscription> GetAllSubscriptions()
        {
            List<OutboundSubscription> res = new List<OutboundSubscription>();
            
            lock (m_sync)
            {
                foreach (var subscription in m_subscriptionIdToSubscription.Values)
                    res.Add(subscription);
            }

            return res;
        }
        
        public int GetSubscriptionCount()
        {
            lock (m_sync)
                return m_subscriptionIdToSubscription.Count;
        }

        /// <summary>
        /// Ids in a user's list that have no subscription are skipped. Repeated guids in the input
        /// add that user's subscriptions again, e.g. [A, A] with two subscriptions for A yields
        /// four entries.
        /// </summary>
        public List<OutboundSubscription> GetSubscriptionsByUserGuids(List<ATGuid> a_userGuids)
        {
            var res = new List<OutboundSubscription>();

            lock (m_sync)
            {
                foreach (var userGuid in a_userGuids)
                {
                    if (m_userIdToSubscriptionIds.TryGetValue(userGuid, out var ids))
                    {
                        foreach (var id in ids)
                        {
                            if (m_subscriptionIdToSubscription.TryGetValue(id, out OutboundSubscription sub))
                            {
                                res.Add(sub);
                            }
                        }
                    }
                }
            }
            return res;
        }

        void RaiseEventDeactivatedForAll()
        {
            List<OutboundSubscription> outboundSubscriptions;
            lock (m_sync)
            {
                // The values are copied under the lock and the events are raised after it is
                // released, so m_sync is not held while handlers run and the dictionary is not
                // enumerated while it may change.
                outboundSubscriptions = m_subscriptionIdToSubscription.Values.ToList();
            }
            
            foreach (var outboundSubscription in outboundSubscriptions)
            {
                outboundSubscription.RaiseEventDeactivated();
            }
        }
        
        /// <summary>
        /// Returns an empty string when either argument is null.
        /// </summary>
        internal string GetPresenceStateText(ATResourceString a_resource, CultureInfo a_culture)
        {
            if (a_resource == null || a_culture == null)
            {
                return string.Empty;
            }
            
            // Because only the two-letter language is used, "de-DE" and "de-AT" share one cached
            // entry under "de", whichever text was stored first.
            var key = Tuple.Create(a_resource.ShortKey, a_culture.TwoLetterISOLanguageName);
            
            // The factory uses the captured resource and culture rather than the key; under
            // concurrent calls it may run more than once, but only one value is kept.
            return m_presenceStateTextLookup.GetOrAdd(key, a_key => a_resource.GetInUserLanguage(a_culture));
        }
    }
}
