/*
 * Plays the server's side for FederationModuleInfo in a console session. Server implements the
 * user, template, language, mail, client configuration and user service interfaces. It keeps local
 * users, partner users, presence, subscriptions and IM sessions in collections guarded by m_lock.
 * Register has to put it into the loader and the object factory before the module's Init runs.
 * Each command raises one of Server's events or calls the module's event proxy, user manager
 * events, client contract or IM callback, and whatever the module calls back is printed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Federation;
using CALBEREL.Atlas.Federation.FederationEvent;
using CALBEREL.Atlas.IM;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.MessageStore;
using CALBEREL.Atlas.MessageStore.MailTemplates;
using CALBEREL.Atlas.Template;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.User.Language;
using CALBEREL.Atlas.UserPresence;
using CALBEREL.Atlas.UserService;
using CALBEREL.Atlas.UserService.Search;
using CALBEREL.Atlas.Visualization.Config;
using Unity;
using Unity.Resolution;

namespace AtlasHost
{
    /// <summary>
    /// `AtlasHost federation --sql CONNECTIONSTRING --domain DOMAIN --user NAME... [--activated false]
    /// [--bypass-certificates]`: does the
    /// server's part for the federation module (its settings, the server objects it asks the loader for, each a plain
    /// implementation here), creates FederationModuleInfo, runs Init and Start, then reads one command a line (see Help)
    /// and prints what the module hands back to the server.
    /// </summary>
    public static class FederationVerb
    {
        /// <summary>
        /// Printed after start and as the reply to any unknown command.
        /// </summary>
        private const string Help = @"commands (U = local user name, P = partner address user@domain, S = session number):
  state | settings THUMBPRINT IP PORT [PARTNERDOMAIN=IP:PORT]... | off | quit
  presence U on|off|away|booked
  watch U P | unwatch ID
  im U P TEXT | say S TEXT | typing S | close S
  requests U [ID accepted|declined|deleted] | template FUNCTION | usertemplate U add|remove|delete | xmpp U NEWADDRESS";

        public static int Run(string[] args)
        {
            // Only the settings dictionary is used; any --line entries are dropped.
            var opt = BroadsoftVerb.Options(args.Skip(1).ToArray(), out _);
            // Users are read straight from args because Options keeps one value per name. E.g.
            // --user bob --user carol gives the users bob and carol, while opt holds only carol.
            // Without --domain the users get the domain local.example.
            var server = new Server(opt.TryGetValue("domain", out var d) ? d : "local.example",
                args.Where((a, i) => i > 0 && args[i - 1] == "--user" && !a.StartsWith("--")));
            var module = new FederationModuleInfo();
            try
            {
                // Registration comes before Init and Start, so the objects are in place when the
                // module asks the loader and the factory for them.
                server.Register(opt);
                Console.WriteLine("init: " + module.Init());
                module.Start();
                Console.WriteLine("started; " + server.State());
                Console.WriteLine(Help);
                string command;
                while ((command = Console.ReadLine()) != null && command.Trim() != "quit")
                {
                    // A failing command prints its innermost message and the loop goes on; setting
                    // HOST_TRACE also prints the whole exception.
                    try { Console.WriteLine(server.Execute(command)); }
                    catch (Exception ex) { Console.WriteLine("ERROR " + ex.GetBaseException().Message); if (Environment.GetEnvironmentVariable("HOST_TRACE") != null) Console.WriteLine(ex); }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR " + ex.GetBaseException().Message);
                // A failure in Register, Init or Start ends the run with exit code 1.
                return 1;
            }
            finally
            {
                // Stop runs even when Init or Start threw.
                module.Stop();
            }
            return 0;
        }

        /// <summary>The server's objects the module pulls from the loader and the object factory, each printing what it gets.</summary>
        public sealed class Server : IATUserManager, IATBranchManager, IATFederationExtUserManager, IATWorkstationManager,
            IATTemplateManager, IATUserLanguageManager, IMessageStoreMailSender, IATCCSrvManager, IUSMEventProxy, IUSMUserSearchService
        {
            /// <summary>
            /// Guards the user, partner, presence, subscription and session collections, which both
            /// the console commands and the module's calls use.
            /// </summary>
            private readonly object m_lock = new object();
            private readonly string m_domain;
            /// <summary>
            /// Local users, mapping each id to an address of the form name@domain; commands accept
            /// either the full address or the part before @.
            /// </summary>
            private readonly Dictionary<ATGuid, string> m_users = new Dictionary<ATGuid, string>();
            /// <summary>
            /// Partner users the module creates through FedExtUserCreate, mapping each id to the
            /// partner's address.
            /// </summary>
            private readonly Dictionary<ATGuid, string> m_partners = new Dictionary<ATGuid, string>();
            /// <summary>
            /// Presence status id of each local user, which GetData reports.
            /// </summary>
            private readonly Dictionary<ATGuid, ATGuid> m_presence = new Dictionary<ATGuid, ATGuid>();
            /// <summary>
            /// User service subscriptions made by the module, keyed by the id Register hands out.
            /// </summary>
            private readonly Dictionary<ulong, USMSubscription> m_subscriptions = new Dictionary<ulong, USMSubscription>();
            /// <summary>
            /// Sessions started with im: the list index is the session number S, Id is the session
            /// key given to the callback, and User is the local sender.
            /// </summary>
            private readonly List<(DateTime Id, ATUri User)> m_sessions = new List<(DateTime Id, ATUri User)>();
            private readonly AUPUserPresenceServices m_states = new AUPUserPresenceServices();
            /// <summary>
            /// Fetched from the loader on the first watch and reused afterwards, so its
            /// OnDataChanged printer is attached only once.
            /// </summary>
            private IFederationEventProxy m_federationProxy;
            /// <summary>
            /// The last subscription id handed out; the first id is 1.
            /// </summary>
            private ulong m_nextId;

            public Server(string a_domain, IEnumerable<string> a_users)
            {
                m_domain = a_domain;
                // With no --user there is a single user, alice; every user starts signed on.
                foreach (var name in a_users.DefaultIfEmpty("alice"))
                {
                    var user = ATGuid.NewGuid();
                    m_users[user] = name + "@" + a_domain;
                    m_presence[user] = m_states.StdSignedOnStatusGuid;
                }
            }

            /// <summary>The server's settings and objects as the loader offers them to the modules.</summary>
            public void Register(IDictionary<string, string> a_opt)
            {
                if (a_opt.TryGetValue("sql", out var sql))
                {
                    ATDataServices.SetConnectionString("Main", sql);
                }
                ATGeneralSettingsManager.Instance.XmppDomain = m_domain;
                // Federation counts as activated unless --activated is given; its value must parse
                // as a bool, e.g. false, or Register throws.
                AtlasConfig.IsFederationActivated = !a_opt.TryGetValue("activated", out var on) || bool.Parse(on);
                // The server's settings for partners whose certificates don't chain to a trusted root (e.g. test certificates).
                AtlasConfig.BypassInboundCertificate = AtlasConfig.BypassOutboundCertificate = a_opt.ContainsKey("bypass-certificates");
                // This one object answers for all four server objects, and also for the client
                // configuration, mail sender and user service proxy names below.
                foreach (var name in new[] { ATLoaderServices.ObjectNameUserManager, ATLoaderServices.ObjectNameWorkstationManager,
                    ATLoaderServices.ObjectNameTemplateManager, ATLoaderServices.ObjectNameUserLanguageManager })
                {
                    ATLoaderServices.RegisterObject(ATLoaderServices.ModuleIdAtlas, name, this);
                }
                ATLoaderServices.RegisterObject("ClientConfig", "ClientConfig.Manager", this);
                ATLoaderServices.RegisterObject("MessageStore", "MessageStoreMailSender", this);
                ATLoaderServices.RegisterObject("UserService", "CreateUSMEventProxy", this);
                // The search service is registered as this instance, while the factory builds
                // ImService itself, and its constructor keeps the callback it receives.
                ATObjectFactory.Instance.ServerObjectConfiguration.RegisterInstance<IUSMUserSearchService>(this);
                ATObjectFactory.Instance.ServerObjectConfiguration.RegisterType<IIMClientSrvContract, ImService>();
                // Static, because the ImService instances come from the factory rather than from
                // this code.
                ImService.Server = this;
            }

            public string State()
            {
                var state = FederationSettingsManager.Instance.State;
                // Shows the three parts of the settings manager's state; the third is shown only
                // when it isn't null, with its entries joined by semicolons.
                return "state " + state.Item1 + " " + state.Item2 + (state.Item3 == null ? "" : " " + string.Join("; ", state.Item3.Select(e => e.ToString())));
            }

            public string Execute(string a_command)
            {
                // A missing argument causes an index error, which Run prints as ERROR.
                var p = a_command.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (p.Length > 0 ? p[0] : "")
                {
                    case "state": return State();
                    case "settings": return Settings(p, true);
                    case "off": return Settings(p, false);
                    case "presence":
                        {
                            var user = User(p[1]);
                            // Unknown words, on among them, map to signed on (see Status).
                            lock (m_lock) { m_presence[user] = Status(p[2]); }
                            // Every subscription observing the user is named in DataChanged; the
                            // event is raised even when none match, and the printed count is how
                            // many matched.
                            var ids = m_subscriptions.Where(s => s.Value.ObservedUser.Contains(user)).Select(s => s.Key).ToList();
                            DataChanged?.Invoke(this, new DataChangedEventArgs(user, ids));
                            return "presence of " + p[1] + " sent to " + ids.Count + " subscription(s)";
                        }
                    case "watch":
                        {
                            if (m_federationProxy == null)
                            {
                                m_federationProxy = (IFederationEventProxy)ATLoaderServices.GetObject("Federation", "FederationEventProxy");
                                m_federationProxy.OnDataChanged += (s, e) => Console.WriteLine("PRESENCE " + e.ObservedUser + " subscriptions " +
                                    string.Join(",", e.SubscriptionIds) + ": " + Describe(e.Data));
                            }
                            // P is taken as an XMPP address and U as the local user who observes;
                            // the printed id is what unwatch takes.
                            var id = m_federationProxy.Register(new FederationSubscription(new ATUri(p[2], ATUri.UriKind.XMPP),
                                new[] { FederationSubscriptionDataType.Presence }, User(p[1])));
                            return "subscription " + id;
                        }
                    case "unwatch": m_federationProxy.Unregister(ulong.Parse(p[1])); return "unsubscribed " + p[1];
                    case "im":
                        {
                            // The current UTC time is the session key; commands refer to the
                            // session by its index in m_sessions instead.
                            var session = DateTime.UtcNow;
                            var from = new ATUri(m_users[User(p[1])], ATUri.UriKind.XMPP);
                            // The session is stored before NewSession is called, so its number
                            // stays the last index even when the call fails.
                            lock (m_lock) { m_sessions.Add((session, from)); }
                            // The IM service's session: XMPP channel, the sender and the partner as members in their XMPP user form.
                            var info = ImService.Callback.NewSession(session, Tuple.Create(from, p[1]), new List<ATUri> { from.ToXMPPUser(), new ATUri(p[2], ATUri.UriKind.XMPP).ToXMPPUser() },
                                new IMSessionInfo { Channel = IMChannels.XMPP }, Message(from, string.Join(" ", p.Skip(3))), null, from).Result;
                            return "session " + (m_sessions.Count - 1) + ": " + Describe(info);
                        }
                    case "say":
                        {
                            // The stored key and sender carry the new message into the same
                            // session; all words after S form the text.
                            var session = m_sessions[int.Parse(p[1])];
                            var info = ImService.Callback.NewMessage(session.Id, new List<IMMessage> { Message(session.User, string.Join(" ", p.Skip(2))) }).Result;
                            return "sent: " + Describe(info);
                        }
                    case "typing":
                        {
                            var session = m_sessions[int.Parse(p[1])];
                            // Reports the sender as composing, in the same XMPP user form the im
                            // command used for the members.
                            ImService.Callback.MemberStateChanged(session.Id, new Dictionary<ATUri, IMChatState> { [session.User.ToXMPPUser()] = IMChatState.Composing });
                            return "typing sent";
                        }
                    case "close":
                        {
                            var session = m_sessions[int.Parse(p[1])];
                            ImService.Callback.CloseSession(session.Id, session.User.ToXMPPUser());
                            return "closed";
                        }
                    case "requests":
                        {
                            var client = Client(User(p[1]));
                            // All requests are read before any change is made, so the printed list
                            // shows their states from before the change.
                            var requests = client.GetContactRequestsAsync(20, long.MaxValue, FederationContactRequestState.ALL).Result.Item1;
                            if (p.Length > 3)
                            {
                                // When an ID and a state are given, that one request is set to the
                                // state, parsed case-insensitively; e.g. requests bob 7 accepted.
                                client.SetContactRequestsStateAsync(new List<long> { long.Parse(p[2]) },
                                    (FederationContactRequestState)Enum.Parse(typeof(FederationContactRequestState), p[3], true)).Wait();
                            }
                            return string.Join(Environment.NewLine, requests.Select(r => "request " + r.Id + " from " + r.SenderId + " " + r.State).DefaultIfEmpty("no requests"));
                        }
                    case "template":
                        // FUNCTION is passed as the changed template's function, with an empty id
                        // list.
                        OnTemplateChanged?.Invoke(this, new ATOnTemplateChangedEventArgs(p[1], new List<ATGuid>()));
                        return "template change sent";
                    case "usertemplate":
                        // The action word is parsed case-insensitively as add, remove or delete.
                        OnUserTemplateChanged?.Invoke(this, new ATOnUserTemplateChangedEventArgs(User(p[1]),
                            (ATOnUserTemplateChangedEventArgs.EnAction)Enum.Parse(typeof(ATOnUserTemplateChangedEventArgs.EnAction), p[2], true)));
                        return "user template change sent";
                    case "xmpp":
                        {
                            var user = User(p[1]);
                            var old = new ATUri(m_users[user], ATUri.UriKind.XMPP);
                            // The address is replaced first, so later commands find the user only
                            // under the new name; the module gets the new and the old address as a
                            // pair.
                            m_users[user] = p[2];
                            var events = (IATUserManagerEvents)ATLoaderServices.GetObject("Federation", "UserManagerEvents");
                            events.OnUserAtlasLoginChanged(user, (new ATUri(p[2], ATUri.UriKind.XMPP), old), false);
                            return "xmpp address change sent";
                        }
                    default: return Help;
                }
            }

            private string Settings(string[] a_p, bool a_on)
            {
                // Starts from the stored settings, or from empty ones when none are stored.
                var settings = FederationSettingsManager.Instance.Load() ?? new CFGFederationSettings();
                // off only clears the activation flag; everything else stored stays as it was.
                settings.FederationActivation = a_on;
                if (a_on)
                {
                    settings.CertificateThumbprint = a_p[1];
                    settings.LocalhostAddress = a_p[2];
                    settings.LocalhostPort = int.Parse(a_p[3]);
                    settings.LocalFQDN = m_domain;
                    // Static routes are switched on exactly when at least one route is typed.
                    settings.StaticRouteActivation = a_p.Length > 4;
                    // The routes given replace the stored ones (row status 3 deletes, 1 inserts, as the settings page marks them).
                    settings.RemoteAddressList.ForEach(r => r.RowStatus = 3);
                    settings.RemoteAddressList.AddRange(a_p.Skip(4).Select(r =>
                    {
                        var hp = r.Split('=', ':');
                        return new CFGEndPoint { RemoteHostName = hp[0], RemoteHostAddress = hp[1], RemoteHostPort = int.Parse(hp[2]), IsActive = true, RowStatus = 1 };
                    }));
                }
                FederationSettingsManager.Instance.Save(settings);
                return "saved; " + State();
            }

            /// <summary>A client of a_user connected to the module's client contract, as the server's connection layer makes one.</summary>
            private IFederationClientContract Client(ATGuid a_user)
            {
                // One Connection object acts as the connection control, the connected user and the
                // callback, so the contact request changes the module pushes get printed; OnInit
                // hands the connection to the resolved client before it is returned.
                var connection = new Connection { UserGuid = a_user };
                var client = ATObjectFactory.Instance.ServerObjectConfiguration.Resolve<IFederationClientContract>(
                    new DependencyOverride<IATConnectionClientControl>(connection),
                    new DependencyOverride<ATCallbackContractWrapper<IFederationClientCallbackContract>>(new ATCallbackContractWrapper<IFederationClientCallbackContract>(connection)));
                ((IATConnectionServerControlEvents)client).OnInit(connection);
                return client;
            }

            private sealed class Connection : IATConnectionClientControl, IATConnectedUser, IFederationClientCallbackContract
            {
                public ATGuid UserGuid { get; set; }
                public IATConnectedUser User => this;
                public bool IsConnected => true;
                public void ContactRequestChanged(List<FederationContactRequest> a_requests) =>
                    Console.WriteLine("CONTACT REQUESTS " + string.Join("; ", a_requests.Select(r => r.Id + " from " + r.SenderId + " " + r.State)));
            }

            /// <summary>
            /// Searches local users first, then partners, matching either the full address or the
            /// name before @; the first match wins, and no match throws.
            /// </summary>
            private ATGuid User(string a_name) =>
                m_users.Concat(m_partners).First(u => u.Value == a_name || u.Value.StartsWith(a_name + "@")).Key;

            private ATGuid Status(string a_name)
            {
                switch (a_name)
                {
                    case "off": return m_states.StdSignedOffStatusGuid;
                    case "away": return m_states.StdAwayStatusGuid;
                    case "booked": return m_states.StdBookedStatusGuid;
                    default: return m_states.StdSignedOnStatusGuid;
                }
            }

            private static IMMessage Message(ATUri a_sender, string a_text) =>
                new IMMessage { MessageId = Guid.NewGuid().ToString("N"), Sender = a_sender, RawMessage = a_text };

            private static string Describe(object a_data)
            {
                switch (a_data)
                {
                    case null: return "<none>";
                    case IMSendMessageInfo info: return info.State + " " + info.Protocol + " " + info.ErrorCode + " " + info.ErrorMessage;
                    // A presence without appointment fields is shown with its display name alone.
                    case FederationDataPresenceState state: return state.DisplayName + " " + string.Join(", ",
                        (state.Appointment?.Fields ?? new Hashtable()).Cast<DictionaryEntry>().Select(f => f.Key + "=" + f.Value));
                    // Strings are excluded because they are enumerable too; other lists are
                    // described item by item, recursively.
                    case IEnumerable list when !(a_data is string): return string.Join("; ", list.Cast<object>().Select(Describe));
                    default: return a_data.ToString();
                }
            }

            // user manager, branch manager and the user manager's federation part
            public event EventHandler<ATOnUserTemplateChangedEventArgs> OnUserTemplateChanged;
            public event EventHandler<ATOnTemplateChangedEventArgs> OnTemplateChanged;
            public void AddUserManagerEvents(string a_moduleId) => Console.WriteLine("user manager: events of " + a_moduleId);
            /// <summary>
            /// Returns a single administrator: the first local user, with the mail address admin@
            /// plus the domain.
            /// </summary>
            public List<ATAdministrator> AdminQueryAll() =>
                new List<ATAdministrator> { new ATAdministrator { ObjectGuid = m_users.Keys.First(), EMail = "admin@" + m_domain, AdminRole = ATAdministratorRole.AtAdminRealm } };
            /// <summary>
            /// Only local users have access, whoever the other user is and whatever the right.
            /// </summary>
            public bool HasAccess(ATGuid a_user, ATGuid a_otherUser, string a_right) => m_users.ContainsKey(a_user);
            public bool IsNormalUserCreated(ATGuid a_user) => m_users.ContainsKey(a_user);
            public (ATUserRelationshipType, List<ATUserRelationshipType>, object) RelationshipUserGetContactV6(ATGuid a_user, ATUri a_contact) =>
                (ATUserRelationshipType.None, new List<ATUserRelationshipType>(), null);
            /// <summary>
            /// Never converts: the address comes back null and the result is false.
            /// </summary>
            public bool? UserConvertToXmppAddress(ATUri a_uri, out ATUri a_xmppAddress, ATUserIncludeFlag a_flags, bool a_throw)
            {
                a_xmppAddress = null;
                return false;
            }
            /// <summary>
            /// The account name also serves as the last name.
            /// </summary>
            public ATUser UserGet(ATGuid a_user, ATUserIncludeFlag a_flags, bool a_throw) =>
                new ATUser { UserGuid = a_user, AccountName = UserGetAccountName(a_user), LastName = UserGetAccountName(a_user) };
            /// <summary>
            /// Looks up local users first, then partners, and returns null for unknown ids.
            /// </summary>
            public string UserGetAccountName(ATGuid a_user)
            {
                lock (m_lock) { return m_users.TryGetValue(a_user, out var name) || m_partners.TryGetValue(a_user, out name) ? name : null; }
            }
            /// <summary>
            /// Ignores the groups and returns every local user.
            /// </summary>
            public List<ATGuid> UserGetByConfigGroup(List<ATGuid> a_configGroups) => m_users.Keys.ToList();
            public string UserGetCompanyName(ATGuid a_user, bool a_throw) => m_domain;
            /// <summary>
            /// Null for unknown users; otherwise the part of the address before @.
            /// </summary>
            public string UserGetDisplayName(ATGuid a_user, ATUserIncludeFlag a_flags, bool a_throw) => UserGetAccountName(a_user)?.Split('@')[0];
            public string UserGetEmailAddress(ATGuid a_user, bool a_throw) => UserGetAccountName(a_user);
            /// <summary>
            /// Only local users are searched, ignoring case; an unknown address gives the default
            /// key.
            /// </summary>
            public ATGuid UserGetGuid(string a_address, ATUserIncludeFlag a_flags)
            {
                lock (m_lock) { return m_users.FirstOrDefault(u => string.Equals(u.Value, a_address, StringComparison.OrdinalIgnoreCase)).Key; }
            }
            public void LicenseReload() => Console.WriteLine("branch manager: licence reload");
            public bool IsFedExtUserCreated(string a_address, ref ATGuid a_user)
            {
                lock (m_lock)
                {
                    var found = m_partners.FirstOrDefault(u => u.Value == a_address);
                    // a_user stays as passed when the address isn't a partner's; addresses must
                    // match exactly.
                    a_user = found.Value == null ? a_user : found.Key;
                    return found.Value != null;
                }
            }
            public ATGuid FedExtUserCreate(string a_firstName, string a_lastName, string a_address)
            {
                // Each call makes a new id, so an address created twice gets two entries, and
                // lookups take the first one found.
                var user = ATGuid.NewGuid();
                lock (m_lock) { m_partners[user] = a_address; }
                Console.WriteLine("user manager: partner user " + a_address + " created");
                return user;
            }
            public void FedExtUserSetActivity(ATGuid a_user) { }

            // workstation functions, templates, languages, mail, client configuration
            public List<string> GetFunctionsForUser(ATGuid a_user) =>
                m_users.ContainsKey(a_user) ? new List<string> { "Federation", "Presence", "InstantMessaging" } : new List<string>();
            public ATGuid TemplateCreate(ATTemplate a_template) => TemplateCreate(a_template, ATGuid.Empty);
            public ATGuid TemplateCreate(ATTemplate a_template, ATGuid a_container)
            {
                Console.WriteLine("template manager: template created");
                // Nothing is stored; each call returns a fresh id.
                return ATGuid.NewGuid();
            }
            public string GetUserLanguage(ATGuid a_user) => "en";
            public Task SendEmailAsync(MailItem a_mail)
            {
                Console.WriteLine("MAIL to " + a_mail.To + ": " + a_mail.Subject + Environment.NewLine + a_mail.Body);
                return Task.CompletedTask;
            }
            public void FireOnSectionChanged(CCServerSectionType a_section) => Console.WriteLine("client configuration: section " + a_section + " changed");

            // user service: the local users' presence
            public event EventHandler<DataChangedEventArgs> DataChanged;
            public ulong Register(USMSubscription a_subscription)
            {
                lock (m_lock)
                {
                    // Ids start at 1 and are never reused; only the first observed user is printed
                    // and later reported on.
                    m_subscriptions[++m_nextId] = a_subscription;
                    Console.WriteLine("user service: subscription " + m_nextId + " to " + UserGetAccountName(a_subscription.ObservedUser[0]));
                    return m_nextId;
                }
            }
            public void Unregister(ulong a_subscriptionId)
            {
                lock (m_lock) { m_subscriptions.Remove(a_subscriptionId); }
                Console.WriteLine("user service: subscription " + a_subscriptionId + " ended");
            }
            public object GetData(ulong a_subscriptionId)
            {
                lock (m_lock)
                {
                    // Reports the first observed user's presence as a one-item list with the
                    // client flag. An unknown subscription, or a user with no presence entry such
                    // as a partner, gives an empty list.
                    return m_subscriptions.TryGetValue(a_subscriptionId, out var s) && m_presence.TryGetValue(s.ObservedUser[0], out var state)
                        ? new ArrayList { new USMDataPresenceState { StateGuid = state, StateFlag = USMPresenceState.ClientFlag } }
                        : new ArrayList();
                }
            }
            /// <summary>
            /// Looks only at the first address: a host equal to the domain, ignoring case, means a
            /// local user, and any other host a federation partner.
            /// </summary>
            public USMUserInfo FindOneUserInfo(ATUri[] a_uris, USMOneUserSearchType a_type) => new USMUserInfo
            {
                XmppAccount = a_uris[0],
                UserStatus = string.Equals(a_uris[0].Host, m_domain, StringComparison.OrdinalIgnoreCase) ? USMUserStatusFlags.None : USMUserStatusFlags.FederationPartner
            };
        }

        /// <summary>The server's IM service: prints what the module hands to local users.</summary>
        public sealed class ImService : IIMClientSrvContract
        {
            /// <summary>
            /// Static because the factory creates the instances; each new instance replaces
            /// Callback, which the im, say, typing and close commands use.
            /// </summary>
            public static Server Server;
            public static IIMClientSrvCallbackContract Callback;

            public ImService(IIMClientSrvCallbackContract a_callback) { Callback = a_callback; }

            public void SrvRegister(IMChannels a_channel) => Console.WriteLine("IM service: module registered for " + a_channel);
            public void SrvUnregister() => Console.WriteLine("IM service: module unregistered");
            public Task<Tuple<DateTime, IMSendMessageInfo>> CreateSessionAsync(ATUri a_sender, List<ATUri> a_members, IMChannels a_channel, string a_subject,
                string a_message, IMMessageFlags a_messageFlags, IMSessionFlags a_sessionFlags, string a_tag, object a_data1, object a_data2, object a_data3, object a_data4)
            {
                // Returns a new session key and a successful send result for every request;
                // nothing goes further than the console.
                var session = DateTime.UtcNow;
                Console.WriteLine("IM from " + a_sender + " to " + string.Join(",", a_members) + ": " + a_message);
                return Task.FromResult(Tuple.Create(session, new IMSendMessageInfo(Guid.NewGuid().ToString("N"), IMMessageState.Success, IMSendMessageProtocol.Sip, 0, null)));
            }
            public Task AcceptSessionAsync(ATUri a_user, DateTime a_sessionId) => Print("accepted by " + a_user);
            public Task<IMSendMessageInfo> SendMessageAsync(ATUri a_sender, DateTime a_sessionId, string a_message)
            {
                Console.WriteLine("IM from " + a_sender + ": " + a_message);
                return Task.FromResult(new IMSendMessageInfo(Guid.NewGuid().ToString("N"), IMMessageState.Success, IMSendMessageProtocol.Sip, 0, null));
            }
            public Task SetSessionStateAsync(ATUri a_user, DateTime a_sessionId, IMChatState a_state) => Print(a_user + " is " + a_state);
            public Task CloseSessionAsync(ATUri a_user, DateTime a_sessionId) => Print("session closed by " + a_user);
            public Task SrvDetachSessionAsync(DateTime a_sessionId, bool a_close, string a_reason = null) => Print("session detached (" + a_reason + ")");

            /// <summary>
            /// Prints the text with an IM prefix and completes at once.
            /// </summary>
            private static Task Print(string a_text)
            {
                Console.WriteLine("IM " + a_text);
                return Task.CompletedTask;
            }
        }
    }
}
