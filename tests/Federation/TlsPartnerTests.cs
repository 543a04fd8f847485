using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Federation;
using CALBEREL.Atlas.Federation.Presence;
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
            // J1: the certificate check and the TLS transport the activation opens (SipTransportProxy.Open, as
            // StateWaitingForActive does after ValidateConfig); J2 and J3 behind the licence check (the licence client
            // refuses): the subscriptions as InboundSubscriptionManagerSip.Subscribe and PresenceManager create them after it.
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
                        var manager = new PresenceManager { SipTransport = proxy.Transport, Configuration = settings };

                        // J2: a partner user subscribes to alice, over TLS, and gets the 200 OK back on its connection.
                        string callId = partner.Subscribe("carol@" + FederationHost.PartnerDomain, "alice@" + FederationHost.LocalDomain);
                        Assert.True(requests.TryTake(out SIPRequest subscribe, TimeSpan.FromSeconds(10)));
                        Assert.Equal(SIPMethodsEnum.SUBSCRIBE, subscribe.Method);
                        Assert.Equal(callId, subscribe.Header.CallId);
                        var inbound = new InboundSubscriptionSip(ATGuid.NewGuid(), FederationHost.Alice, subscribe, new InboundSubscriptionManagerSip(manager, null), manager);
                        inbound.SendSubscribeOkResponse(subscribe, false);
                        var ok = Next<SIPResponse>(partner);
                        Assert.Equal(200, ok.StatusCode);
                        Assert.Equal(callId, ok.Header.CallId);

                        // J3: alice subscribes to a partner user; the module connects out to the partner by its static route.
                        var subscriptions = new OutboundSubscriptionsManager(manager);
                        var subscriptionsSip = new OutboundSubscriptionsManagerSip(manager);
                        proxy.RequestReceived += (a_local, a_remote, a_request) => { if (a_request.Method == SIPMethodsEnum.NOTIFY) { subscriptionsSip.HandleNotification(a_request); } };
                        var eventProxy = (UserServiceConnector.Proxy)new UserServiceConnector(subscriptions).CreateProxy();
                        var changes = new BlockingCollection<OnDataChangedEventArgs>();
                        eventProxy.OnDataChanged += (a_sender, a_args) => changes.Add(a_args);
                        var dave = new ATUri("dave@" + FederationHost.PartnerDomain, ATUri.UriKind.OriginatingFederationUser);
                        var outbound = OutboundSubscription.Create(dave, FederationHost.Alice, subscriptions,
                            new FederationSubscription(dave, new[] { FederationSubscriptionDataType.Presence }, FederationHost.Alice));
                        outbound.AddFederationEventProxy(eventProxy);
                        subscriptionsSip.Start();
                        subscriptionsSip.AttachTransport(outbound, 0);

                        Assert.Equal(SIPMethodsEnum.SUBSCRIBE, Next<SIPRequest>(partner).Method);
                        Assert.Equal(UserPresenceServices.StdSignedOnStatusGuid, NextStatus(changes));
                        partner.SetPresence("dave@" + FederationHost.PartnerDomain, "open", "away");
                        Assert.Equal(UserPresenceServices.StdAwayStatusGuid, NextStatus(changes));

                        Assert.True(subscriptionsSip.DetachTransport(outbound));
                        var unsubscribe = Next<SIPRequest>(partner);
                        Assert.Equal(SIPMethodsEnum.SUBSCRIBE, unsubscribe.Method);
                        Assert.Equal(0, unsubscribe.Header.Expires);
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

        /// <summary>The next message of type T the partner receives (others skipped); fails after 10 s.</summary>
        internal static T Next<T>(Partner a_partner) where T : SIPMessage
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (a_partner.Received.TryTake(out SIPMessage message, end - DateTime.UtcNow > TimeSpan.Zero ? end - DateTime.UtcNow : TimeSpan.Zero))
            {
                if (message is T found) { return found; }
            }
            throw new TimeoutException("nothing of " + typeof(T).Name + " reached the partner");
        }
    }
}
