/*
 * Stands in for the server around the federation module. Set registers a user search, a user
 * manager, a presence event proxy and a mail sender with the object factory and the loader, and
 * only its first call does any work. The user search marks every address on the partner domain as
 * a federation partner and everything else as an ordinary user. The user manager knows only Alice,
 * creates partner users on demand and throws NotSupportedException for calls the jobs do not make.
 * Tests drive local presence through Presence.Change and read the module's mails from Mail.Sent.
 */
using System;
using System.Collections.Generic;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.UserService;
using CALBEREL.Atlas.UserService.Search;
using CALBEREL.Atlas.Visualization.Config;
using Unity;

namespace Tests.Federation
{
    /// <summary>
    /// The federation tests run one after the other and apart from the other collections: Mono (6.8) crashed the test host
    /// now and then when they started beside the SIP tests (while loading assemblies).
    /// </summary>
    [Xunit.CollectionDefinition("Federation", DisableParallelization = true)]
    public class FederationCollection { }

    /// <summary>The server's part the presence checks ask for: the XMPP domain and the user search that tells partners from local users.</summary>
    internal static class FederationHost
    {
        /// <summary>
        /// Set makes this the XMPP domain, and alice is the only user the user manager knows on it.
        /// </summary>
        public const string LocalDomain = "local.example";
        public const string PartnerDomain = "partner.example";

        private sealed class UserSearch : IUSMUserSearchService
        {
            /// <summary>
            /// Reads only the first URI, so an empty array would throw. The returned account is the
            /// searched URI itself. The host is compared with ==, so it must equal PartnerDomain
            /// exactly as Host returns it.
            /// </summary>
            public USMUserInfo FindOneUserInfo(ATUri[] a_uris, USMOneUserSearchType a_type)
            {
                ATUri uri = a_uris[0];
                return new USMUserInfo
                {
                    XmppAccount = uri,
                    UserStatus = uri.Host == PartnerDomain ? USMUserStatusFlags.FederationPartner : USMUserStatusFlags.None
                };
            }
        }

        /// <summary>The local user of the tests: alice@local.example.</summary>
        public static readonly ATGuid Alice = new ATGuid("{0B7E3C1D-5A6F-4E2B-9C8D-1A2B3C4D5E6F}");

        /// <summary>The functions alice's templates grant (none unless a test sets them).</summary>
        public static List<string> Functions = new List<string>();

        /// <summary>The user manager with one local user and the partner users it creates; what the jobs do not ask for is not supported.</summary>
        private sealed class UserManager : IATUserManager, IATFederationExtUserManager, IATBranchManager, IATWorkstationManager
        {
            public event EventHandler<ATOnTemplateChangedEventArgs> OnTemplateChanged { add { } remove { } }
            public void LicenseReload() { }
            /// <summary>
            /// Partner users by address. Because of GetOrAdd, repeated creates for one address
            /// return the guid stored first, and IsFedExtUserCreated reports only addresses created
            /// this way.
            /// </summary>
            private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ATGuid> m_partners = new System.Collections.Concurrent.ConcurrentDictionary<string, ATGuid>();
            public bool IsFedExtUserCreated(string a_address, ref ATGuid a_user) => m_partners.TryGetValue(a_address, out a_user);
            public ATGuid FedExtUserCreate(string a_firstName, string a_lastName, string a_address) => m_partners.GetOrAdd(a_address, a => ATGuid.NewGuid());
            public void FedExtUserSetActivity(ATGuid a_user) { }
            public event EventHandler<ATOnUserTemplateChangedEventArgs> OnUserTemplateChanged { add { } remove { } }
            /// <summary>
            /// Alice is the only local user: any other guid gets a null name, and any other address
            /// gets ATGuid.Empty.
            /// </summary>
            public string UserGetAccountName(ATGuid a_user) => a_user == Alice ? "alice@" + LocalDomain : null;
            public ATGuid UserGetGuid(string a_address, ATUserIncludeFlag a_flags) => a_address == "alice@" + LocalDomain ? Alice : ATGuid.Empty;
            public string UserGetDisplayName(ATGuid a_user, ATUserIncludeFlag a_flags, bool a_throw) => a_user == Alice ? "Alice" : null;
            public void AddUserManagerEvents(string a_moduleId) { }
            /// <summary>
            /// Two realm administrators. The second has a fresh guid and an empty e-mail address,
            /// so code that reads this list meets both a usable and an empty address.
            /// </summary>
            public List<ATAdministrator> AdminQueryAll() => new List<ATAdministrator>
            {
                new ATAdministrator { ObjectGuid = Alice, EMail = "admin@" + LocalDomain, AdminRole = ATAdministratorRole.AtAdminRealm },
                new ATAdministrator { ObjectGuid = ATGuid.NewGuid(), EMail = "", AdminRole = ATAdministratorRole.AtAdminRealm }
            };
            /// <summary>
            /// Calls the jobs do not make throw NotSupportedException, so a test fails at once if
            /// the module starts using one.
            /// </summary>
            public bool HasAccess(ATGuid a_user, ATGuid a_otherUser, string a_right) => throw new NotSupportedException();
            public bool IsNormalUserCreated(ATGuid a_user) => throw new NotSupportedException();
            public (ATUserRelationshipType, List<ATUserRelationshipType>, object) RelationshipUserGetContactV6(ATGuid a_user, ATUri a_contact) => throw new NotSupportedException();
            public bool? UserConvertToXmppAddress(ATUri a_uri, out ATUri a_xmppAddress, ATUserIncludeFlag a_flags, bool a_throw) => throw new NotSupportedException();
            public ATUser UserGet(ATGuid a_user, ATUserIncludeFlag a_flags, bool a_throw) => throw new NotSupportedException();
            /// <summary>
            /// Every set of configuration groups maps to Alice, even an empty list.
            /// </summary>
            public List<ATGuid> UserGetByConfigGroup(List<ATGuid> a_configGroups) => new List<ATGuid> { Alice };
            /// <summary>
            /// Returns a copy of Functions, so the caller cannot change the shared list. A test
            /// must set Functions before the module asks for them.
            /// </summary>
            public List<string> GetFunctionsForUser(ATGuid a_user) => new List<string>(Functions);
            public string UserGetCompanyName(ATGuid a_user, bool a_throw) => throw new NotSupportedException();
            public string UserGetEmailAddress(ATGuid a_user, bool a_throw) => throw new NotSupportedException();
        }

        /// <summary>The server's user service: the local users' presence the module subscribes to, changed by the tests.</summary>
        public sealed class UserService : IUSMEventProxy
        {
            /// <summary>
            /// Subscriptions by the id Register hands out. m_states holds each observed user's
            /// current presence state.
            /// </summary>
            private readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, USMSubscription> m_subscriptions = new System.Collections.Concurrent.ConcurrentDictionary<ulong, USMSubscription>();
            private readonly System.Collections.Concurrent.ConcurrentDictionary<ATGuid, ATGuid> m_states = new System.Collections.Concurrent.ConcurrentDictionary<ATGuid, ATGuid>();
            /// <summary>
            /// Incremented with Interlocked, so ids start at 1 and stay unique when several threads
            /// register.
            /// </summary>
            private long m_nextId;

            public event EventHandler<DataChangedEventArgs> DataChanged;

            public ulong Register(USMSubscription a_subscription)
            {
                ulong id = (ulong)System.Threading.Interlocked.Increment(ref m_nextId);
                m_subscriptions[id] = a_subscription;
                return id;
            }

            public void Unregister(ulong a_subscriptionId) => m_subscriptions.TryRemove(a_subscriptionId, out _);

            /// <summary>
            /// An unknown id gives an empty list. Otherwise the list holds one entry with the state
            /// of the first observed user only. A user whose state was never changed reads as
            /// signed on, and GetOrAdd stores that default.
            /// </summary>
            public object GetData(ulong a_subscriptionId) =>
                m_subscriptions.TryGetValue(a_subscriptionId, out USMSubscription s)
                    ? new System.Collections.ArrayList { new USMDataPresenceState { StateGuid = m_states.GetOrAdd(s.ObservedUser[0], CALBEREL.Atlas.Federation.UserPresenceServices.StdSignedOnStatusGuid), StateFlag = USMPresenceState.ClientFlag } }
                    : new System.Collections.ArrayList();

            /// <summary>
            /// The number of live subscriptions, which a test can compare before and after the
            /// module unregisters.
            /// </summary>
            public int Subscriptions => m_subscriptions.Count;

            /// <summary>A local user's presence changes: the subscriptions to the user hear of it.</summary>
            public void Change(ATGuid a_user, ATGuid a_state)
            {
                // The state is stored before the event, so a handler that calls GetData in
                // response already reads the new state.
                m_states[a_user] = a_state;
                var ids = new List<ulong>();
                // Collects every subscription that observes a_user. The event is raised even when
                // none does, with an empty id list.
                foreach (var s in m_subscriptions) { if (s.Value.ObservedUser.Contains(a_user)) { ids.Add(s.Key); } }
                DataChanged?.Invoke(this, new DataChangedEventArgs(a_user, ids));
            }
        }

        /// <summary>
        /// The one user service Set registers; tests change presence through it.
        /// </summary>
        public static readonly UserService Presence = new UserService();

        /// <summary>The server's mail sender: the mails the module sends.</summary>
        public sealed class MailSender : CALBEREL.Atlas.MessageStore.IMessageStoreMailSender
        {
            /// <summary>
            /// A BlockingCollection, so a test can wait with Take or TryTake for a mail sent on
            /// another thread.
            /// </summary>
            public System.Collections.Concurrent.BlockingCollection<CALBEREL.Atlas.MessageStore.MailTemplates.MailItem> Sent { get; } =
                new System.Collections.Concurrent.BlockingCollection<CALBEREL.Atlas.MessageStore.MailTemplates.MailItem>();

            /// <summary>
            /// Records the mail and completes at once; no mail leaves the process.
            /// </summary>
            public System.Threading.Tasks.Task SendEmailAsync(CALBEREL.Atlas.MessageStore.MailTemplates.MailItem a_mail)
            {
                Sent.Add(a_mail);
                return System.Threading.Tasks.Task.CompletedTask;
            }
        }

        public static readonly MailSender Mail = new MailSender();

        /// <summary>
        /// s_lock and s_done let every test call Set. Only the first call registers anything, and
        /// concurrent callers wait for it to finish.
        /// </summary>
        private static readonly object s_lock = new object();
        private static bool s_done;

        public static void Set()
        {
            lock (s_lock)
            {
                if (s_done) { return; }
                ATGeneralSettingsManager.Instance.XmppDomain = LocalDomain;
                // The module's texts and mail templates in the output folder (the runner loads the assemblies from a shadow copy).
                CALBEREL.Atlas.Resource.ATResourceServices.ResourceDirectory = AppDomain.CurrentDomain.BaseDirectory;
                CALBEREL.Atlas.MessageStore.MailTemplates.MailTemplateLoader.TemplateDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MailTemplates");
                // Registered as an instance, so every resolve of the user search gets this one
                // object.
                ATObjectFactory.Instance.ServerObjectConfiguration.RegisterInstance<IUSMUserSearchService>(new UserSearch());
                var users = new UserManager();
                // The same UserManager object is registered under both the user manager and the
                // workstation manager names, since it implements both interfaces.
                ATLoaderServices.RegisterObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager, users);
                ATLoaderServices.RegisterObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameWorkstationManager, users);
                // The module's event proxy and mail sender are the static Presence and Mail, which
                // is how tests see what it subscribes to and sends.
                ATLoaderServices.RegisterObject("UserService", "CreateUSMEventProxy", Presence);
                ATLoaderServices.RegisterObject("MessageStore", "MessageStoreMailSender", Mail);
                ATObjectFactory.Instance.ServerObjectConfiguration.RegisterType<CALBEREL.Atlas.IM.IIMClientSrvContract, TlsPartnerTests.ImService>();
                // s_done is set only after every registration, so an exception part way leaves it
                // false and the next call tries again.
                s_done = true;
            }
        }

        /// <summary>Settings with one active static route to the partner domain (open federation off).</summary>
        public static CFGFederationSettings Settings() => new CFGFederationSettings
        {
            OpenFederationActivation = false,
            RemoteAddressList = new List<CFGEndPoint> { new CFGEndPoint { RemoteHostName = PartnerDomain, RemoteHostAddress = "127.0.0.1", RemoteHostPort = 5061, IsActive = true } }
        };
    }
}
