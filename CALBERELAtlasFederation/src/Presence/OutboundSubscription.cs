using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Log;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Presence
{
    /// <summary>
    /// A local user's subscription to the presence of a partner user, as the user service registered it
    /// (through one or more event proxies). Its SIP side, when attached, is an <see cref="OutboundSubscriptionSip"/>
    /// whose Call-ID is the <see cref="TransportId"/>.
    /// </summary>
    internal class OutboundSubscription
    {
        private static long s_lastSubscriptionId;

        /// <summary>One SIPURI instance per address, so that <see cref="UriKey"/> compares equal for the same pair of users.</summary>
        private static readonly ConcurrentDictionary<string, SIPURI> s_uris = new ConcurrentDictionary<string, SIPURI>();

        private readonly OutboundSubscriptionsManager m_manager;
        private readonly List<UserServiceConnector.Proxy> m_proxies = new List<UserServiceConnector.Proxy>();

        private OutboundSubscription(SIPURI a_observedUser, ATGuid a_observingUser, OutboundSubscriptionsManager a_manager, FederationSubscription a_data)
        {
            SubscriptionId = (ulong)Interlocked.Increment(ref s_lastSubscriptionId);
            ObservedUser = a_observedUser;
            XPhoneUserGuid = a_observingUser;
            FederationSubscription = a_data;
            UriKey = Tuple.Create(a_observingUser, a_observedUser);
            m_manager = a_manager;
        }

        /// <summary>Null when the observed address has no SIP form or the observing user is not set.</summary>
        internal static OutboundSubscription Create(ATUri a_observedUser, ATGuid a_observingUser, OutboundSubscriptionsManager a_manager, FederationSubscription a_data)
        {
            SIPURI sipUri = a_observedUser?.ToSipUri();
            if (sipUri == null || a_observingUser.IsEmptyGuid)
            {
                Log.Presence.TRACE(() => $"OutboundSubscription for '{a_observedUser}' of '{a_observingUser}' not possible.");
                return null;
            }
            sipUri = s_uris.GetOrAdd(sipUri.ToParameterlessString().ToLowerInvariant(), sipUri);
            return new OutboundSubscription(sipUri, a_observingUser, a_manager, a_data);
        }

        public ulong SubscriptionId { get; }
        public ATGuid XPhoneUserGuid { get; }
        public SIPURI ObservedUser { get; }
        public Tuple<ATGuid, SIPURI> UriKey { get; }
        public FederationSubscription FederationSubscription { get; }

        /// <summary>The Call-ID of the SIP subscription while one is attached.</summary>
        public string TransportId { get; set; }

        public void AddFederationEventProxy(UserServiceConnector.Proxy a_proxy)
        {
            lock (m_proxies)
            {
                if (!m_proxies.Contains(a_proxy))
                {
                    m_proxies.Add(a_proxy);
                }
            }
        }

        /// <summary>True when no proxy is left, so the subscription can go.</summary>
        public bool RemoveFederationEventProxy(UserServiceConnector.Proxy a_proxy)
        {
            lock (m_proxies)
            {
                m_proxies.Remove(a_proxy);
                return m_proxies.Count == 0;
            }
        }

        /// <summary>Hands the partner user's new presence to every proxy.</summary>
        public void RaiseNotification(FederationDataPresenceState a_state)
        {
            Raise(a_state);
        }

        /// <summary>Tells every proxy that no presence is known any more (data null).</summary>
        public void RaiseEventDeactivated()
        {
            Raise(null);
        }

        private void Raise(FederationDataPresenceState a_state)
        {
            UserServiceConnector.Proxy[] proxies;
            lock (m_proxies)
            {
                proxies = m_proxies.ToArray();
            }

            var args = new OnDataChangedEventArgs(ObservedUser.ToXmppUri(), new[] { SubscriptionId }, a_state);
            foreach (var proxy in proxies)
            {
                proxy.RaiseEvents(args);
            }
        }

        public void Destroy()
        {
            lock (m_proxies)
            {
                m_proxies.Clear();
            }
        }
    }
}
