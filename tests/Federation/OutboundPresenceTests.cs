/*
 * Runs a whole outbound presence subscription over SIP, with the probe playing the partner server.
 * A subscription from alice to a partner user is built with OutboundSubscription.Create, reports
 * to the user service connector's proxy, and is handed to OutboundSubscriptionsManagerSip, which
 * sends SUBSCRIBE. The test answers 200 OK with a Contact, sends a NOTIFY with a PIDF document and
 * waits for OnDataChanged to carry the away status. Detaching then sends an unsubscribe in the
 * same dialog.
 */
using System;
using System.Collections.Concurrent;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Federation;
using CALBEREL.Atlas.Federation.Presence;
using SIPSorcery.SIP;
using Xunit;

namespace Tests.Federation
{
    [Collection("Federation")]
    public class OutboundPresenceTests
    {
        [Fact]
        public void LocalUserSubscribesToAPartnerUserAndGetsItsPresence()
        {
            // Subscribing to a partner user's presence behind the licence check (the licence client refuses): the SIP side is attached the way
            // PresenceManager.OutboundSubscriptionAttachTransport does after it.
            FederationHost.Set();
            using (var probe = new SipProbe())
            {
                var presenceManager = new PresenceManager { SipTransport = probe.Transport, Configuration = FederationHost.Settings() };
                var subscriptions = new OutboundSubscriptionsManager(presenceManager);
                var subscriptionsSip = new OutboundSubscriptionsManagerSip(presenceManager);
                // Every request the transport receives, here the NOTIFY, goes to
                // HandleNotification. The handler is wired before the SUBSCRIBE is sent, so the
                // NOTIFY finds it.
                probe.Transport.SIPTransportRequestReceived += (SIPTransportRequestDelegate)((a_local, a_remote, a_request) => subscriptionsSip.HandleNotification(a_request));
                var proxy = (UserServiceConnector.Proxy)new UserServiceConnector(subscriptions).CreateProxy();
                // The test waits up to five seconds for the change, so it need not arrive on the
                // test's thread.
                var changes = new BlockingCollection<OnDataChangedEventArgs>();
                proxy.OnDataChanged += (a_sender, a_args) => changes.Add(a_args);
                var partnerUser = new ATUri("bob@" + FederationHost.PartnerDomain, ATUri.UriKind.OriginatingFederationUser);
                var subscription = OutboundSubscription.Create(partnerUser, FederationHost.Alice, subscriptions,
                    new FederationSubscription(partnerUser, new[] { FederationSubscriptionDataType.Presence }, FederationHost.Alice));
                subscription.AddFederationEventProxy(proxy);
                subscriptionsSip.Start();

                subscriptionsSip.AttachTransport(subscription, 0);

                var subscribe = probe.ReceiveRequest();
                Assert.Equal(SIPMethodsEnum.SUBSCRIBE, subscribe.Method);
                Assert.Equal("sips:bob@partner.example", subscribe.URI.ToParameterlessString());
                Assert.Equal("alice@local.example", subscribe.Header.From.FromURI.ToAOR());
                Assert.Equal("presence", subscribe.Header.Event);
                // The subscription's TransportId is the SIP Call-ID, and the NOTIFY below reuses
                // it.
                Assert.Equal(subscription.TransportId, subscribe.Header.CallId);

                var ok = SIPResponse.GetResponse(subscribe, SIPResponseStatusCodesEnum.Ok, null);
                ok.Header.Expires = 600;
                // The Contact points at the probe's own port, and the unsubscribe later has to go
                // there.
                ok.Header.Contact.Add(new SIPContactHeader(null, SIPURI.ParseSIPURI($"sip:bob@127.0.0.1:{probe.Partner.Port}")));
                probe.Send(ok);

                var entity = SIPURI.ParseSIPURI("sip:bob@partner.example");
                var document = new SIPEventPresence(entity, "Bob");
                document.Tuples.Add(new SIPEventPresenceTuple("t1", UserPresenceServices.StdAwayStatusGuid, entity));
                var notify = new SIPRequest(SIPMethodsEnum.NOTIFY, subscribe.Header.Contact[0].ContactURI);
                // The NOTIFY belongs to the subscription's dialog: From carries the OK's To tag,
                // To carries the SUBSCRIBE's From tag and the Call-ID stays the same.
                notify.Header = new SIPHeader(new SIPFromHeader(null, entity, ok.Header.To.ToTag), new SIPToHeader(null, subscribe.Header.From.FromURI, subscribe.Header.From.FromTag), 1, subscribe.Header.CallId)
                {
                    CSeqMethod = SIPMethodsEnum.NOTIFY, Event = "presence", SubscriptionState = "active;expires=600", ContentType = "application/pidf+xml"
                };
                // A Via with a fresh branch, so the 200 to the NOTIFY is sent back to the probe.
                notify.Header.Vias.PushViaHeader(new SIPViaHeader(probe.Partner, CallProperties.CreateBranchId()));
                notify.Body = document.ToXmlText();
                probe.Send(notify);

                Assert.Equal(200, probe.Receive().StatusCode);
                Assert.True(changes.TryTake(out OnDataChangedEventArgs change, TimeSpan.FromSeconds(5)));
                Assert.Equal(subscription.SubscriptionId, Assert.Single(change.SubscriptionIds));
                var state = Assert.IsType<FederationDataPresenceState>(change.Data);
                Assert.Equal(UserPresenceServices.StdAwayStatusGuid, (ATGuid)state.Appointment.Fields["STATUS_GUID"]);

                // The first detach returns true and sends a SUBSCRIBE with Expires 0, carrying the
                // OK's To tag, to the Contact address. A second detach finds nothing and returns
                // false.
                Assert.True(subscriptionsSip.DetachTransport(subscription));
                var unsubscribe = probe.ReceiveRequest();
                Assert.Equal(0, unsubscribe.Header.Expires);
                Assert.Equal(ok.Header.To.ToTag, unsubscribe.Header.To.ToTag);
                Assert.Equal($"127.0.0.1:{probe.Partner.Port}", unsubscribe.URI.Host);
                Assert.False(subscriptionsSip.DetachTransport(subscription));
            }
        }
    }
}
