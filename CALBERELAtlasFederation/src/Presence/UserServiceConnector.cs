/*
 * Hands out Proxy objects implementing IFederationEventProxy. Each proxy forwards Register,
 * Unregister and GetSubscription to the one shared OutboundSubscriptionsManager and passes itself
 * along on Register and Unregister. Change notifications reach proxy subscribers through
 * RaiseEvents. Initialize and Deinitialize do nothing here.
 */
using System;
using CALBEREL.Atlas.Federation.FederationEvent;

namespace CALBEREL.Atlas.Federation.Presence
{
    internal sealed class UserServiceConnector
    {
        internal class Proxy : IFederationEventProxy, IDisposable
        {
            private readonly UserServiceConnector         m_connector;
            private readonly OutboundSubscriptionsManager m_outboundSubscriptionsManager;
            private          bool                         m_disposed;

            internal Proxy(UserServiceConnector a_connector, OutboundSubscriptionsManager a_outboundSubscriptionsManager)
            {
                m_connector                   = a_connector;
                m_outboundSubscriptionsManager = a_outboundSubscriptionsManager;
            }

            public ulong Register(FederationSubscription a_data)
            {
                return m_outboundSubscriptionsManager.Register(a_data, this);
            }

            public void Unregister(ulong a_subscriptionId)
            {
                m_outboundSubscriptionsManager.UnRegister(a_subscriptionId, this);
            }

            public FederationSubscription GetSubscription(ulong a_subscriptionId)
            {
                return m_outboundSubscriptionsManager.GetSubscription(a_subscriptionId);
            }

            public event EventHandler<OnDataChangedEventArgs> OnDataChanged;

            /// <summary>
            /// Returns false once disposed or when a handler throws; handler exceptions are
            /// swallowed. A null argument raises nothing but still returns true.
            /// </summary>
            internal bool RaiseEvents(OnDataChangedEventArgs a_eventArgs)
            {
                if(m_disposed)
                {
                    return false;
                }

                try
                {
                    if(a_eventArgs != null)
                    {
                        OnDataChanged?.Invoke(this, a_eventArgs);
                    }
                    return true;
                }
                catch { }

                return false;
            }

            ~Proxy()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Only sets the disposed flag, which makes later RaiseEvents calls return false;
            /// Dispose and the finalizer reach the same end state.
            /// </summary>
            private void Dispose(bool a_disposing)
            {
                if(!m_disposed)
                {
                    m_disposed = true;
                }
            }
        }

        private readonly OutboundSubscriptionsManager m_outboundSubscriptionsManager;

        public UserServiceConnector(OutboundSubscriptionsManager a_outboundSubscriptionsManager)
        {
            m_outboundSubscriptionsManager = a_outboundSubscriptionsManager;
        }

        /// <summary>
        /// Each call creates a new proxy sharing the connector's manager.
        /// </summary>
        internal IFederationEventProxy CreateProxy()
        {
            return new Proxy(this, m_outboundSubscriptionsManager);
        }

        internal void Initialize()
        {
        }

        internal void Deinitialize()
        {
        }
    }
}
