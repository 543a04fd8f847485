using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Federation;
using CALBEREL.Atlas.Federation.Presence;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.Visualization.Config;
using FederationPartnerStandIn;
using SIPSorcery.SIP;
using Xunit;

namespace Tests.Federation
{
    /// <summary>
    /// The module's own certificate in the machine's personal store, its key where the platform keeps it: Mono keeps
    /// a store certificate's key apart, in the machine key store under the certificate's thumbprint.
    /// </summary>
    internal sealed class StoredCertificate : IDisposable
    {
        public StoredCertificate(X509Certificate2 a_certificate)
        {
            Certificate = a_certificate;
            var key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = a_certificate.Thumbprint, Flags = CspProviderFlags.UseMachineKeyStore });
            key.ImportParameters(a_certificate.GetRSAPrivateKey().ExportParameters(true));
            key.PersistKeyInCsp = true;
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(a_certificate);
            }
        }

        public X509Certificate2 Certificate { get; }

        public void Dispose()
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(Certificate);
            }
            new RSACryptoServiceProvider(new CspParameters { KeyContainerName = Certificate.Thumbprint, Flags = CspProviderFlags.UseMachineKeyStore }) { PersistKeyInCsp = false }.Clear();
        }
    }

    [Collection("Federation")]
    public class TlsPartnerTests
    {
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static X509Certificate2 Certificate() => CertificateInspectorTests.Create(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30),
            CertificateInspectorTests.ServerAuth, CertificateInspectorTests.ClientAuth);

        [Fact]
        public void ActivatedTransportCarriesPresenceBothWaysWithAPartnerOverTls()
        {
            // The activation: the certificate check and the TLS transport the activation opens (SipTransportProxy.Open, as
            // StateWaitingForActive does after ValidateConfig); publishing and subscribing presence behind the licence check (the licence client
            // refuses): the subscriptions as InboundSubscriptionManagerSip.Subscribe and PresenceManager create them after it.
            Activated((a_settings, a_proxy, a_requests, a_partner) =>
            {
                var manager = new PresenceManager { SipTransport = a_proxy.Transport, Configuration = a_settings };

                // A partner user subscribes to alice, over TLS, and gets the 200 OK back on its connection.
                string callId = a_partner.Subscribe("carol@" + FederationHost.PartnerDomain, "alice@" + FederationHost.LocalDomain);
                Assert.True(a_requests.TryTake(out SIPRequest subscribe, TimeSpan.FromSeconds(10)));
                Assert.Equal(SIPMethodsEnum.SUBSCRIBE, subscribe.Method);
                Assert.Equal(callId, subscribe.Header.CallId);
                var inbound = new InboundSubscriptionSip(ATGuid.NewGuid(), FederationHost.Alice, subscribe, new InboundSubscriptionManagerSip(manager, null), manager);
                inbound.SendSubscribeOkResponse(subscribe, false);
                var ok = Next<SIPResponse>(a_partner, SIPMethodsEnum.SUBSCRIBE);
                Assert.Equal(200, ok.StatusCode);
                Assert.Equal(callId, ok.Header.CallId);

                // Alice subscribes to a partner user; the module connects out to the partner by its static route.
                var subscriptions = new OutboundSubscriptionsManager(manager);
                var subscriptionsSip = new OutboundSubscriptionsManagerSip(manager);
                a_proxy.RequestReceived += (a_local, a_remote, a_request) => { if (a_request.Method == SIPMethodsEnum.NOTIFY) { subscriptionsSip.HandleNotification(a_request); } };
                var eventProxy = (UserServiceConnector.Proxy)new UserServiceConnector(subscriptions).CreateProxy();
                var changes = new BlockingCollection<OnDataChangedEventArgs>();
                eventProxy.OnDataChanged += (a_sender, a_args) => changes.Add(a_args);
                var dave = new ATUri("dave@" + FederationHost.PartnerDomain, ATUri.UriKind.OriginatingFederationUser);
                var outbound = OutboundSubscription.Create(dave, FederationHost.Alice, subscriptions,
                    new FederationSubscription(dave, new[] { FederationSubscriptionDataType.Presence }, FederationHost.Alice));
                outbound.AddFederationEventProxy(eventProxy);
                subscriptionsSip.Start();
                subscriptionsSip.AttachTransport(outbound, 0);

                Assert.Equal(SIPMethodsEnum.SUBSCRIBE, Next<SIPRequest>(a_partner).Method);
                Assert.Equal(UserPresenceServices.StdSignedOnStatusGuid, NextStatus(changes));
                a_partner.SetPresence("dave@" + FederationHost.PartnerDomain, "open", "away");
                Assert.Equal(UserPresenceServices.StdAwayStatusGuid, NextStatus(changes));

                Assert.True(subscriptionsSip.DetachTransport(outbound));
                var unsubscribe = Next<SIPRequest>(a_partner);
                Assert.Equal(SIPMethodsEnum.SUBSCRIBE, unsubscribe.Method);
                Assert.Equal(0, unsubscribe.Header.Expires);
            });
        }

        [Fact]
        public void PartnerGetsNotifiesOfALocalUsersPresenceRefreshesAndEnds()
        {
            // Publishing a local user's presence behind the licence check of InboundSubscriptionManagerSip.Subscribe (the licence client refuses): the steps after
            // it (the subscription, its registration with the user service, AddSubscriptionToContainersSync, Accept); the refresh
            // and the end take the module's own way (a SUBSCRIBE in the dialogue is not gated).
            Activated((a_settings, a_proxy, a_requests, a_partner) =>
            {
                int before = FederationHost.Presence.Subscriptions;
                string callId = SubscribedByPartner(a_settings, a_proxy, a_requests, a_partner, out _);
                Assert.Equal(before + 1, FederationHost.Presence.Subscriptions);

                FederationHost.Presence.Change(FederationHost.Alice, UserPresenceServices.StdAwayStatusGuid);
                Assert.Contains(">away<", Next<SIPRequest>(a_partner, SIPMethodsEnum.NOTIFY).Body);

                a_partner.Refresh(callId, 600);
                Assert.Equal(200, Next<SIPResponse>(a_partner, SIPMethodsEnum.SUBSCRIBE).StatusCode);

                // Expires 0 ends the dialogue with a 200 OK and takes the subscription off the user service.
                a_partner.Refresh(callId, 0);
                Assert.Equal(200, Next<SIPResponse>(a_partner, SIPMethodsEnum.SUBSCRIBE).StatusCode);
                for (int i = 0; i < 50 && FederationHost.Presence.Subscriptions != before; i++) { System.Threading.Thread.Sleep(100); }
                Assert.Equal(before, FederationHost.Presence.Subscriptions);
            });
        }

        /// <summary>
        /// carol (partner) subscribed to alice as InboundSubscriptionManagerSip.Subscribe does it after the licence check, with the
        /// presence manager's own subscription managers; the partner got the 200 OK and the first NOTIFY (alice signed on).
        /// </summary>
        private static string SubscribedByPartner(CFGFederationSettings a_settings, SipTransportProxy a_proxy, BlockingCollection<SIPRequest> a_requests,
            Partner a_partner, out PresenceManager a_manager)
        {
            UserServiceRegistrar.Instance.AttachUserServiceProxy();
            var manager = a_manager = new PresenceManager { SipTransport = a_proxy.Transport, Configuration = a_settings };
            const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;
            var registrations = (InboundSubscriptionsManager)typeof(PresenceManager).GetField("m_inboundSubscriptionsManager", Own).GetValue(manager);
            var subscriptions = (InboundSubscriptionManagerSip)typeof(PresenceManager).GetField("m_inboundSubscriptionManagerSip", Own).GetValue(manager);
            subscriptions.Start();
            SIPEndPoint local = a_proxy.Transport.GetSIPChannels()[0].ListeningSIPEndPoint;

            string callId = a_partner.Subscribe("carol@" + FederationHost.PartnerDomain, "alice@" + FederationHost.LocalDomain);
            Assert.True(a_requests.TryTake(out SIPRequest subscribe, TimeSpan.FromSeconds(10)));
            a_proxy.RequestReceived += (a_local, a_remote, a_request) => subscriptions.AddSubscribeRequest(a_local, a_remote, a_request);
            var inbound = new InboundSubscriptionSip(ATGuid.NewGuid(), FederationHost.Alice, subscribe, subscriptions, manager);
            Assert.True(registrations.Register(inbound));
            typeof(InboundSubscriptionManagerSip).GetMethod("AddSubscriptionToContainersSync", Own).Invoke(subscriptions, new object[] { inbound });
            inbound.Accept(subscribe, subscribe.RemoteSIPEndPoint, local);

            Assert.Equal(200, Next<SIPResponse>(a_partner, SIPMethodsEnum.SUBSCRIBE).StatusCode);
            var notify = Next<SIPRequest>(a_partner, SIPMethodsEnum.NOTIFY);
            Assert.StartsWith("active", notify.Header.SubscriptionState);
            Assert.Contains("<basic>open</basic>", notify.Body);
            return callId;
        }

        [Fact]
        public void RemovedUserTemplateEndsThePartnersSubscription() =>
            EndsThePartnersSubscription(a_manager => a_manager.HandleUserTemplateChanged(null, new ATOnUserTemplateChangedEventArgs(FederationHost.Alice, ATOnUserTemplateChangedEventArgs.EnAction.Remove)));

        [Fact]
        public void BranchTemplateWithoutPresenceEndsThePartnersSubscription() =>
            // alice's branch template no longer grants "Federation"/"Presence" (FederationHost.Functions is empty).
            EndsThePartnersSubscription(a_manager => a_manager.HandleBranchTemplateChanged(null, new ATOnTemplateChangedEventArgs("Presence", new System.Collections.Generic.List<ATGuid> { ATGuid.NewGuid() })));

        [Fact]
        public void RemovedLicenceEndsThePartnersSubscription() =>
            // The licence change as FederationLicenseManager hands it on (PresenceManager.HandleUserLicenseChanged).
            EndsThePartnersSubscription(a_manager => a_manager.HandleUserLicenseChanged(CALBEREL.Atlas.License.ATLicenseServices.LicenseChangeFlags.LicenseRemoved,
                CALBEREL.Atlas.License.ATSingleLicenseClient.enumLicenseState.NotAvailable, FederationHost.Alice));

        [Fact]
        public void ChangedXmppAddressEndsThePartnersSubscription() =>
            // The old address's subscriptions end; the new outbound ones start behind the licence check (none here).
            EndsThePartnersSubscription(a_manager => a_manager.HandleUserXmppAddressChanged(FederationHost.Alice,
                new ATUri("alice2@" + FederationHost.LocalDomain, ATUri.UriKind.XMPP), new ATUri("alice@" + FederationHost.LocalDomain, ATUri.UriKind.XMPP)));

        /// <summary>
        /// The reaction to host changes (template, licence and XMPP address changes) on a subscription made behind the licence check as above: the reaction
        /// sends the partner a terminated NOTIFY and takes the subscription off the user service.
        /// </summary>
        private static void EndsThePartnersSubscription(Action<PresenceManager> a_change)
        {
            Activated((a_settings, a_proxy, a_requests, a_partner) =>
            {
                int before = FederationHost.Presence.Subscriptions;
                SubscribedByPartner(a_settings, a_proxy, a_requests, a_partner, out PresenceManager manager);

                a_change(manager);

                Assert.StartsWith("terminated", Next<SIPRequest>(a_partner, SIPMethodsEnum.NOTIFY).Header.SubscriptionState);
                for (int i = 0; i < 50 && FederationHost.Presence.Subscriptions != before; i++) { System.Threading.Thread.Sleep(100); }
                Assert.Equal(before, FederationHost.Presence.Subscriptions);
            });
        }

        [Fact]
        public async System.Threading.Tasks.Task LocalUsersImEndsAtTheLicenceCheckWithTheModulesText()
        {
            // The gates of sending an IM to a partner: the session as the server's IM service hands it over (XMPP channel, sender and partner as members in
            // their XMPP user form) runs to FederationLicenseManager.HasValidLicense, which refuses; the sender gets the shipped text.
            FederationHost.Set();
            var context = new CALBEREL.Atlas.Federation.Chat.ChatManager();
            var sessions = new CALBEREL.Atlas.Federation.Chat.SessionManager(context, new CALBEREL.Atlas.Federation.Chat.SessionManagerSip(context));
            var alice = new ATUri("alice@" + FederationHost.LocalDomain, ATUri.UriKind.XMPP);
            var members = new System.Collections.Generic.List<ATUri> { alice.ToXMPPUser(), new ATUri("dave@" + FederationHost.PartnerDomain, ATUri.UriKind.XMPP).ToXMPPUser() };

            var info = await sessions.NewSession(DateTime.UtcNow, Tuple.Create(alice, "alice"), members, new CALBEREL.Atlas.IM.IMSessionInfo { Channel = CALBEREL.Atlas.IM.IMChannels.XMPP },
                new CALBEREL.Atlas.IM.IMMessage { MessageId = "m1", Sender = alice, RawMessage = "hello" }, null, alice, false);

            Assert.Equal(CALBEREL.Atlas.IM.IMMessageState.RcvError, info.State);
            Assert.Equal("You don't have a license for federation.", info.ErrorMessage);
        }

        [Fact]
        public void LocalUsersImReachesThePartnerAsInviteMessageTypingAndBye()
        {
            // Sending an IM to a partner behind the gates of SessionManager.NewSession (licence client refuses): the SIP side as it is driven after them.
            Activated((a_settings, a_proxy, a_requests, a_partner) =>
            {
                var context = new CALBEREL.Atlas.Federation.Chat.ChatManager { SipTransport = a_proxy.Transport, Configuration = a_settings, OwnRoute = a_settings.GetSIPRoute() };
                var sessions = new CALBEREL.Atlas.Federation.Chat.SessionManagerSip(context);
                a_proxy.RequestReceived += (a_local, a_remote, a_request) => sessions.SipTransportRequestReceived(a_local, a_remote, a_request);
                var session = DateTime.UtcNow;
                var alice = new ATUri("alice@" + FederationHost.LocalDomain, ATUri.UriKind.XMPP);
                sessions.AddSession(session, alice, new ATUri("carol@" + FederationHost.PartnerDomain, ATUri.UriKind.XMPP), Tuple.Create(alice, "Alice"), FederationHost.Alice);

                var first = sessions.HandleNewMessage(session, new CALBEREL.Atlas.IM.IMMessage { MessageId = "m1", Sender = alice, RawMessage = "hello carol" });
                var invite = Next<SIPRequest>(a_partner);
                Assert.Equal(SIPMethodsEnum.INVITE, invite.Method);
                Assert.Equal("carol@partner.example", invite.URI.ToAOR());
                Assert.Contains("m=message", invite.Body);
                string embedded = invite.Header.UnknownHeaders.Single(h => h.StartsWith("ms-text-format", StringComparison.OrdinalIgnoreCase));
                string base64 = embedded.Substring(embedded.IndexOf("ms-body=", StringComparison.Ordinal) + 8).Split(';')[0];
                Assert.Equal("hello carol", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
                Assert.True(first.Wait(TimeSpan.FromSeconds(10)));

                // The partner's answer did not confirm "ms-embedded-first-message": the first message comes again as a MESSAGE.
                Assert.Equal("hello carol", Next<SIPRequest>(a_partner, SIPMethodsEnum.MESSAGE).Body);
                sessions.HandleNewMessage(session, new CALBEREL.Atlas.IM.IMMessage { MessageId = "m2", Sender = alice, RawMessage = "still there?" });
                var message = Next<SIPRequest>(a_partner, SIPMethodsEnum.MESSAGE);
                Assert.Equal("still there?", message.Body);
                Assert.Equal(invite.Header.CallId, message.Header.CallId);

                sessions.SendInfoRequest(session, CALBEREL.Atlas.IM.IMChatState.Composing);
                Assert.Contains("KeyboardActivity", Next<SIPRequest>(a_partner, SIPMethodsEnum.INFO).Body);

                Assert.True(sessions.CloseSession(session));
                Assert.Equal(invite.Header.CallId, Next<SIPRequest>(a_partner, SIPMethodsEnum.BYE).Header.CallId);
            });
        }

        /// <summary>The server's IM service as the module reaches it: records what it hands to local users.</summary>
        public sealed class ImService : CALBEREL.Atlas.IM.IIMClientSrvContract
        {
            public static readonly BlockingCollection<string> Calls = new BlockingCollection<string>();

            public ImService(CALBEREL.Atlas.IM.IIMClientSrvCallbackContract a_callback) { }

            public void SrvRegister(CALBEREL.Atlas.IM.IMChannels a_channel) { }
            public void SrvUnregister() { }
            public System.Threading.Tasks.Task<Tuple<DateTime, CALBEREL.Atlas.IM.IMSendMessageInfo>> CreateSessionAsync(ATUri a_sender, System.Collections.Generic.List<ATUri> a_members,
                CALBEREL.Atlas.IM.IMChannels a_channel, string a_subject, string a_message, CALBEREL.Atlas.IM.IMMessageFlags a_messageFlags, CALBEREL.Atlas.IM.IMSessionFlags a_sessionFlags,
                string a_tag, object a_data1, object a_data2, object a_data3, object a_data4)
            {
                Calls.Add($"session {a_sender.UserInfo}@{a_sender.Host} -> {string.Join(",", a_members.Select(m => m.UserInfo + "@" + m.Host))}: {a_message}");
                return System.Threading.Tasks.Task.FromResult(Tuple.Create(DateTime.UtcNow, (CALBEREL.Atlas.IM.IMSendMessageInfo)null));
            }
            public System.Threading.Tasks.Task AcceptSessionAsync(ATUri a_user, DateTime a_sessionId) => System.Threading.Tasks.Task.CompletedTask;
            public System.Threading.Tasks.Task<CALBEREL.Atlas.IM.IMSendMessageInfo> SendMessageAsync(ATUri a_sender, DateTime a_sessionId, string a_message)
            {
                Calls.Add($"message {a_sender.UserInfo}@{a_sender.Host}: {a_message}");
                return System.Threading.Tasks.Task.FromResult((CALBEREL.Atlas.IM.IMSendMessageInfo)null);
            }
            public System.Threading.Tasks.Task SetSessionStateAsync(ATUri a_user, DateTime a_sessionId, CALBEREL.Atlas.IM.IMChatState a_state) => System.Threading.Tasks.Task.CompletedTask;
            public System.Threading.Tasks.Task CloseSessionAsync(ATUri a_user, DateTime a_sessionId)
            {
                Calls.Add($"close {a_user.UserInfo}@{a_user.Host}");
                return System.Threading.Tasks.Task.CompletedTask;
            }
            public System.Threading.Tasks.Task SrvDetachSessionAsync(DateTime a_sessionId, bool a_close, string a_reason = null) => System.Threading.Tasks.Task.CompletedTask;
        }

        [Fact]
        public void PartnersImReachesTheLocalUserThroughTheImService()
        {
            // Receiving an IM from a partner behind the licence checks of SessionManagerSip.Invite and of its in-dialogue MESSAGE (the licence client
            // refuses): the private steps that run after them, CreateSessionsForInboundInvite and
            // SendMessageAndCreateXPhoneChatSessionIfNeeded; the BYE is not gated and takes the module's own path.
            Activated((a_settings, a_proxy, a_requests, a_partner) =>
            {
                var context = new CALBEREL.Atlas.Federation.Chat.ChatManager { SipTransport = a_proxy.Transport, Configuration = a_settings, OwnRoute = a_settings.GetSIPRoute() };
                while (ImService.Calls.TryTake(out _)) { }
                IMServices.Instance.Initialize(context);
                var sessions = new CALBEREL.Atlas.Federation.Chat.SessionManagerSip(context);
                sessions.Init(new CALBEREL.Atlas.Federation.Chat.SessionManager(context, sessions));
                var afterCheck = typeof(CALBEREL.Atlas.Federation.Chat.SessionManagerSip);
                SIPEndPoint local = a_proxy.Transport.GetSIPChannels()[0].ListeningSIPEndPoint;

                string callId = a_partner.Invite("carol@" + FederationHost.PartnerDomain, "alice@" + FederationHost.LocalDomain);
                Assert.True(a_requests.TryTake(out SIPRequest invite, TimeSpan.FromSeconds(10)));
                afterCheck.GetMethod("CreateSessionsForInboundInvite", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(sessions, new object[] { invite, invite.RemoteSIPEndPoint, local });
                var ok = Next<SIPResponse>(a_partner, SIPMethodsEnum.INVITE);
                Assert.Equal(200, ok.StatusCode);
                Assert.Contains("m=message", ok.Body);

                a_partner.Message(callId, "hi alice");
                SIPRequest message;
                do { Assert.True(a_requests.TryTake(out message, TimeSpan.FromSeconds(10))); } while (message.Method != SIPMethodsEnum.MESSAGE);
                afterCheck.GetMethod("SendMessageAndCreateXPhoneChatSessionIfNeeded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(sessions, new object[] { local, message.RemoteSIPEndPoint, message });
                Assert.Equal(200, Next<SIPResponse>(a_partner, SIPMethodsEnum.MESSAGE).StatusCode);
                Assert.True(ImService.Calls.TryTake(out string created, TimeSpan.FromSeconds(10)));
                Assert.Equal("session carol@partner.example -> alice@local.example: hi alice", created);

                a_proxy.RequestReceived += (a_local, a_remote, a_request) => sessions.SipTransportRequestReceived(a_local, a_remote, a_request);
                a_partner.Bye(callId);
                Assert.Equal(200, Next<SIPResponse>(a_partner, SIPMethodsEnum.BYE).StatusCode);
                Assert.True(ImService.Calls.TryTake(out string closed, TimeSpan.FromSeconds(10)));
                Assert.Equal("close carol@partner.example", closed);
                IMServices.Instance.Deinitialize();
            });
        }

        /// <summary>
        /// The activation as StateWaitingForActive does it after ValidateConfig: the certificate check on the module's stored certificate,
        /// then the TLS transport (SipTransportProxy.Open) on a free port, with a partner stand-in behind the static route.
        /// </summary>
        private static void Activated(Action<CFGFederationSettings, SipTransportProxy, BlockingCollection<SIPRequest>, Partner> a_job)
        {
            FederationHost.Set();
            // The partner's test certificate chains to no trusted root: the server's settings for such partners.
            AtlasConfig.BypassInboundCertificate = AtlasConfig.BypassOutboundCertificate = true;
            using (var own = new StoredCertificate(Certificate()))
            {
                Assert.True(new CertificateInspector().ValidateCertificate(own.Certificate.Thumbprint).Item1);

                int serverPort = FreePort();
                using (var partner = new Partner(Certificate(), new IPEndPoint(IPAddress.Loopback, 0), new IPEndPoint(IPAddress.Loopback, serverPort), FederationHost.LocalDomain))
                {
                    CFGFederationSettings settings = FederationHost.Settings();
                    settings.RemoteAddressList[0].RemoteHostPort = partner.Local.Port;
                    settings.LocalhostAddress = "127.0.0.1";
                    settings.LocalFQDN = FederationHost.LocalDomain;
                    settings.LocalhostPort = serverPort;
                    settings.CertificateThumbprint = own.Certificate.Thumbprint;
                    settings.SelectedCertificate = new ATCertificate("", "", "", "", own.Certificate.Thumbprint, null);
                    var proxy = new SipTransportProxy(settings);
                    var requests = new BlockingCollection<SIPRequest>();
                    proxy.RequestReceived += (a_local, a_remote, a_request) => requests.Add(a_request);
                    Assert.True(proxy.Open());
                    try
                    {
                        a_job(settings, proxy, requests, partner);
                    }
                    finally
                    {
                        proxy.Close();
                    }
                }
            }
        }

        private static ATGuid NextStatus(BlockingCollection<OnDataChangedEventArgs> a_changes)
        {
            Assert.True(a_changes.TryTake(out OnDataChangedEventArgs change, TimeSpan.FromSeconds(10)));
            return (ATGuid)Assert.IsType<FederationDataPresenceState>(change.Data).Appointment.Fields["STATUS_GUID"];
        }

        /// <summary>The next message of type T (of a_method: a request's method, a response's CSeq method) the partner receives, others and
        /// provisional responses skipped; fails after 10 s.</summary>
        internal static T Next<T>(Partner a_partner, SIPMethodsEnum? a_method = null) where T : SIPMessage
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (a_partner.Received.TryTake(out SIPMessage message, end - DateTime.UtcNow > TimeSpan.Zero ? end - DateTime.UtcNow : TimeSpan.Zero))
            {
                if (message is T found && (a_method == null || (found as SIPRequest)?.Method == a_method || (found as SIPResponse)?.Header.CSeqMethod == a_method)
                    && !((found as SIPResponse)?.StatusCode < 200)) { return found; }
            }
            throw new TimeoutException("nothing of " + typeof(T).Name + " reached the partner");
        }
    }
}
