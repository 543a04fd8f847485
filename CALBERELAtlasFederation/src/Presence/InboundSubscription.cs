/*
 * Bridges an incoming SIP presence subscription to the user service. Create registers a
 * USMSubscription for the observed and observing ids with OnDataChanged as its change callback,
 * then gives the SIP object a function that reads the cached status. Each data change turns the
 * current presence and telephone data into one status guid, and queues a SIP event only when that
 * guid differs from the cached one. The cached guid is read by the SIP side and written from the
 * user-service callback, so m_actStateLock guards it. Create returns null when registration fails.
 */
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.UserService;
using System;
using System.Collections;

namespace CALBEREL.Atlas.Federation.Presence
{
    internal class InboundSubscription : Subscription
    {
        private readonly InboundSubscriptionSip m_subscriptionSip;
        /// <summary>
        /// Cached status guid; Empty means not yet computed and is read as the standard signed-off
        /// status through ActualPresenceState.
        /// </summary>
        private ATGuid                          m_actualPresenceState = ATGuid.Empty;
        private readonly   object               m_actStateLock        = new object();

        /// <summary>
        /// Private, so instances come only from Create, which also does the registration; the
        /// identity properties are copied from the SIP object here.
        /// </summary>
        private InboundSubscription(InboundSubscriptionSip a_subscriptionSip)
        {
            m_subscriptionSip = a_subscriptionSip;
            this.XPhoneUserGuid = a_subscriptionSip.XPhoneUserId;
            this.ObservedUser   = m_subscriptionSip.ResourceUri;
            this.ObservingUser  = m_subscriptionSip.SubscriberUri;
        }

        /// <summary>
        /// Order matters: the instance must exist before Register so its OnDataChanged can be
        /// passed in; SubscriptionId is known only after registration and is then copied to the SIP
        /// object; the initial state is computed before the state function is installed, so the
        /// first read sees a real value.
        /// </summary>
        internal static InboundSubscription Create(ATGuid a_observedId, ATGuid a_observingId, InboundSubscriptionSip a_subscriptionSip)
        {
            InboundSubscription ret      = new InboundSubscription(a_subscriptionSip);
            USMSubscription     serSub   = new USMSubscription(a_observedId, DataTypesToRegister, a_observingId, true);
            UserServiceSubscription usSub = UserServiceRegistrar.Instance.Register(serSub, ret.OnDataChanged);
            // On failure no SubscriptionId or state function is set on the SIP object, and the new
            // instance is dropped.
            if(usSub == null)
            {
                PresenceManager.Trace(ret, () => $"Registering in User Service Module failed. InboundSubscription { a_subscriptionSip.SubscriberUri.ToParameterlessString() }: to { a_subscriptionSip.ResourceUri.ToParameterlessString() }.");
                return null;
            }
            ret.UserServiceSubscription      = usSub;
            a_subscriptionSip.SubscriptionId = ret.SubscriptionId;

            ret.UpdateActualPresenceState(ret.CreateActualPresenceState());
            a_subscriptionSip.SetActualPresenceStateFunc(() => ret.ActualPresenceState);

            return ret;
        }

        public SIPSorcery.SIP.SIPURI     ResourceUri          => m_subscriptionSip.ResourceUri;
        public SIPSorcery.SIP.SIPURI     SubscriberUri        => m_subscriptionSip.SubscriberUri;
        public InboundSubscriptionSip    SubscriptionSip      => m_subscriptionSip;
        /// <summary>
        /// Reads under the lock and maps Empty to the standard signed-off guid.
        /// </summary>
        private ATGuid                   ActualPresenceState  { get { lock(m_actStateLock) { return m_actualPresenceState.IsEmptyGuid ? UserPresenceServices.StdSignedOffStatusGuid : m_actualPresenceState; } } }
        public static USMDataType[]      DataTypesToRegister  { get; private set; }

        /// <summary>
        /// Stores the value unconditionally and reports whether it changed. Example: cache X, new X
        /// gives false and no event; new Y gives true.
        /// </summary>
        private bool UpdateActualPresenceState(ATGuid a_actualPresenceState) { lock(m_actStateLock) { bool ret = m_actualPresenceState != a_actualPresenceState; m_actualPresenceState = a_actualPresenceState; return ret; } }

        /// <summary>
        /// Priority: a line in use gives booked; otherwise presence with ClientFlag gives its own
        /// guid; everything else gives signed off, including missing data, a non-ArrayList result
        /// and exceptions. A system token is pushed for the call and popped in finally, even on
        /// early return.
        /// </summary>
        private ATGuid CreateActualPresenceState()
        {
            ATAuthenticationServices.PushSystemToken();
            try
            {
                // Also covers a null UserServiceSubscription, since the null-conditional yields
                // null and the pattern fails.
                if(!(this.UserServiceSubscription?.GetActualState() is ArrayList data))
                {
                    PresenceManager.Trace(this, () => $"{ SubscriberUri.ToParameterlessString() }: No state available for { ResourceUri.ToParameterlessString() }.");
                    return UserPresenceServices.StdSignedOffStatusGuid;
                }

                USMDataPresenceState   presenceState   = null;
                USMDataTelephoneState  telephoneState  = default;
                // Later items of the same type overwrite earlier ones, so the last presence and
                // last telephone entry win.
                foreach(object o in data)
                {
                    if(o is USMDataPresenceState)       { presenceState  = o as USMDataPresenceState; }
                    else if(o is USMDataTelephoneState) { telephoneState = (USMDataTelephoneState)o;  }
                }
                PresenceManager.Trace(this, () => $"{ SubscriberUri }: Actual State for {ResourceUri}:\nPresence {presenceState?.StateFlag} - { UserPresenceServices.StatusNameForLog(presenceState?.StateGuid) } - { (presenceState == null ? "" : UserPresenceServices.GetStatusIcon(presenceState.StateGuid).ToString()) }\nTelephony {telephoneState}");
                // Example: telephone state with LineInUseFlag set gives booked even if presence
                // says available.
                if((telephoneState & USMDataTelephoneState.LineInUseFlag) != 0)
                {
                    return UserPresenceServices.StdBookedStatusGuid;
                }
                // Presence without ClientFlag falls through to signed off.
                if(presenceState != null && presenceState.StateFlag.HasFlag(USMPresenceState.ClientFlag))
                {
                    return presenceState.StateGuid;
                }
            }
            catch(Exception exc) { Log.Presence.ERROR(() => $"Exception in CreateActualPresenceState\r\nException: {exc}"); }
            finally { ATAuthenticationServices.PopAuthenticationToken(); }
            return UserPresenceServices.StdSignedOffStatusGuid;
        }

        public override void OnDataChanged(DataChangedEventArgs a_args)
        {
            try
            {
                PresenceManager.Trace(this, () => $"{SubscriberUri.ToParameterlessString()}: New OnDataChanged for {ResourceUri.ToParameterlessString()}({a_args.ObservedUser}).");

                // Exceptions are logged and swallowed, so none reach the user-service caller;
                // DontTerminate keeps the SIP subscription open.
                ATGuid actualPresenceState = CreateActualPresenceState();
                if(UpdateActualPresenceState(actualPresenceState))
                {
                    m_subscriptionSip.AddEvent(ActualPresenceState, InboundSubscriptionSip.TerminationReason.DontTerminate);
                }
            }
            catch(Exception exc) { Log.Presence.ERROR(() => $"Exception in OnDataChanged\r\nException: {exc}"); }
        }
    }
}
