/*
 * Base for presence subscriptions tied to a user-service registration. SubscriptionId reads 0
 * until UserServiceSubscription is set, and Destroy unregisters with whatever id it currently
 * reads.
 */
using CALBEREL.Atlas.UserService;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Presence
{
    internal abstract class Subscription
    {
        protected   UserServiceSubscription UserServiceSubscription { get; set; }
        public      ATGuid                  XPhoneUserGuid          { get; protected set; }
        public      SIPURI                  ObservedUser            { get; protected set; }
        public      SIPURI                  ObservingUser           { get; protected set; }
        public      ulong                   SubscriptionId          => UserServiceSubscription?.Id ?? 0;
        public void Destroy() { UserServiceRegistrar.Instance.UnRegister(this.SubscriptionId); }
        public abstract void OnDataChanged(DataChangedEventArgs a_args);
    }
}
