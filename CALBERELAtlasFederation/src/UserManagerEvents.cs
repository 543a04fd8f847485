/*
 * Singleton receiver for user-manager notifications that ignores user removal and domain changes
 * and forwards only a change of a user's account address as the OnUserXmppAddressChanged event.
 */
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.Federation
{
    internal class UserManagerEvents : IATUserManagerEvents
    {
        /// <summary>
        /// The private constructor allows no other instances, so subscribers attach their handlers
        /// to this one.
        /// </summary>
        public static readonly UserManagerEvents Instance = new UserManagerEvents();

        private UserManagerEvents() { }

        public void OnUserRemoved(ATGuid a_guidUser) { }

        /// <summary>
        /// Trigger "OnUserXmppAddress..."-event if an Atlas login data changed.
        /// </summary>
        /// <param name="a_guidUser"></param>
        /// <param name="a_xmppAccountChanged"></param>
        /// <param name="a_xmppDomainChanged"></param>
        public void OnUserAtlasLoginChanged(ATGuid a_guidUser, (ATUri newAccount, ATUri oldAccount)? a_xmppAccountChanged, bool a_xmppDomainChanged)
        {
            // The event is raised only when the domain is unchanged and both old and new accounts
            // are present and non-empty. A domain change or a first assignment with an empty old
            // account raises nothing. The handler receives the new account first, then the old.
            if (!a_xmppDomainChanged && a_xmppAccountChanged.HasValue && !a_xmppAccountChanged.Value.oldAccount.IsEmpty && !a_xmppAccountChanged.Value.newAccount.IsEmpty)
            {
                OnUserXmppAddressChanged?.Invoke(a_guidUser, a_xmppAccountChanged.Value.newAccount, a_xmppAccountChanged.Value.oldAccount);
            }
        }

        public void OnXmppDomainChanged(string a_xmppDomainNew, string a_xmppDomainOld) { }

        public event DelegateOnUserXmppAddressChanged OnUserXmppAddressChanged;
    }
}
