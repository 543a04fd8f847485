/*
 * Checks the federation pieces one at a time: parsing and converting ATUri values, writing and
 * reading PIDF presence documents, the expiry granted to inbound subscriptions, the refresh and
 * retry times of outbound ones, and the status codes PresenceManager uses to refuse bad inbound
 * SUBSCRIBE requests. Tests that need the server call FederationHost.Set first. They then talk SIP
 * through a SipProbe: probe.Subscribe builds a request whose text the test may rewrite, and
 * probe.Receive reads the single response back. All classes share the Federation collection, so
 * they never run in parallel.
 */
using System;
using System.Globalization;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Federation;
using CALBEREL.Atlas.Federation.Presence;
using SIPSorcery.SIP;
using Xunit;

namespace Tests.Federation
{
    [Collection("Federation")]
    public class ATUriTests
    {
        [Fact]
        public void ParseReadsBackTheStoredForm()
        {
            // DBServices stores a contact request's sender as Uri.ToLower() and its receiver as Value, and reads them with Parse.
            var sender = ATUri.Parse("sip:Bob@Partner.Example");
            var receiver = ATUri.FromUserGuid(new ATGuid("{2F1C58C4-2C40-4D38-9C8B-0E6A4B6C8A11}"));

            // The sender goes through ToLower, so Parse must read a lowercased sip URI as SIP_ONLY
            // with the lowercase host.
            var senderBack = ATUri.Parse(sender.Uri.ToLower());
            var receiverBack = ATUri.Parse(receiver.Value);

            Assert.Equal(ATUri.UriKind.SIP_ONLY, senderBack.Kind);
            Assert.Equal("partner.example", senderBack.Host);
            Assert.Equal(receiver, receiverBack);
            Assert.Equal(new ATGuid("{2F1C58C4-2C40-4D38-9C8B-0E6A4B6C8A11}"), receiverBack.ToUserGuid());
        }

        [Fact]
        public void KindsPartsAndConversions()
        {
            var sip = ATUri.Parse("sip:bob@partner.example;transport=tls");
            Assert.True(sip.IsValid);
            Assert.Equal("bob", sip.UserInfo);
            Assert.Equal("partner.example", sip.Host);
            // The parameterless form drops ;transport=tls and keeps scheme, user and host.
            Assert.Equal("sip:bob@partner.example", sip.ToParameterlessString());

            var xmpp = ATUri.Parse("xmpp:alice@local.example/desk");
            // ToXMPPUser drops the /desk resource and changes the scheme to xmpp-user.
            var user = xmpp.ToXMPPUser();
            Assert.Equal(ATUri.UriKind.XMPP_user, user.Kind);
            Assert.Equal("xmpp-user:alice@local.example", user.Uri);
            // For this XMPP_user URI, the third argument decides whether it counts as the XMPP
            // kind: true accepts it and false does not.
            Assert.True(ATUri.IsUriValidAndNotEmpty(user, ATUri.UriKind.XMPP, true));
            Assert.False(ATUri.IsUriValidAndNotEmpty(user, ATUri.UriKind.XMPP, false));

            var tel = ATUri.Parse("tel:+49 89 1234");
            Assert.Equal(ATUri.UriKind.TelephoneUri, tel.Kind);
            // A telephone URI has no XMPP form. ToXMPPUser gives null, TryConvert reports false,
            // and ToLocalUserXmppAccount returns the very same instance.
            Assert.Null(tel.ToXMPPUser());
            Assert.False(tel.TryConvert(ATUri.UriKind.XMPP, null).Item1);
            Assert.Same(tel, tel.ToLocalUserXmppAccount(true));

            // An XMPP address with nothing after @ is invalid, a blank string counts as null or
            // empty, and a SIP URI carries no user guid.
            Assert.False(ATUri.Parse("xmpp:alice@").IsValid);
            Assert.False(ATUri.IsUriValidAndNotEmpty(ATUri.Empty));
            Assert.True(ATUri.IsUriNullOrEmpty(ATUri.Parse("  ")));
            Assert.Equal(ATGuid.Empty, sip.ToUserGuid());
        }
    }

    [Collection("Federation")]
    public class PresenceDocumentTests
    {
        /// <summary>
        /// Each status is paired with the PIDF basic value it must produce. Only signed off is
        /// closed; away and booked still count as open.
        /// </summary>
        public static TheoryData<string, string> Statuses => new TheoryData<string, string>
        {
            { "signedOn", "open" }, { "away", "open" }, { "booked", "open" }, { "signedOff", "closed" }
        };

        private static ATGuid StatusOf(string a_name)
        {
            switch (a_name)
            {
                case "signedOn": return UserPresenceServices.StdSignedOnStatusGuid;
                case "away": return UserPresenceServices.StdAwayStatusGuid;
                case "booked": return UserPresenceServices.StdBookedStatusGuid;
                // Any other name, here signedOff, maps to signed off.
                default: return UserPresenceServices.StdSignedOffStatusGuid;
            }
        }

        [Theory]
        [MemberData(nameof(Statuses))]
        public void PidfDocumentCarriesTheStatusToThePartnerAndBack(string a_status, string a_basic)
        {
            // What a local user's NOTIFY carries is what a partner's NOTIFY is read back into.
            ATGuid status = StatusOf(a_status);
            var entity = SIPURI.ParseSIPURI("sip:alice@local.example");
            var presence = new SIPEventPresence(entity, "Alice");
            // Away, booked and signed on all write open, so a round trip that must return the same
            // status guid passes only if the document carries more than the basic value.
            presence.Tuples.Add(new SIPEventPresenceTuple("t1", status, entity));

            string xml = presence.ToXmlText();

            Assert.Contains("entity=\"sip:alice@local.example\"", xml);
            Assert.Contains($">{a_basic}</", xml);
            Assert.Contains(">Alice</", xml);
            var state = SIPEventPresence.Parse(xml).GetPresenceState(CultureInfo.GetCultureInfo("en"), null);
            Assert.Equal(status, (ATGuid)state.Appointment.Fields["STATUS_GUID"]);
        }

        [Fact]
        public void PartnersContactCardGivesTheDisplayName()
        {
            // Bob's presence as seen by alice. The NOTIFY body is a categories document whose
            // contactCard holds only a display name.
            var presence = new CALBEREL.Atlas.Federation.EnhancedPresence.EnhancedPresence(SIPURI.ParseSIPURI("sip:bob@partner.example"), SIPURI.ParseSIPURI("sip:alice@local.example"));
            presence.LoadNewInfoFromNotifyWithPresenceUpdate("<categories xmlns=\"http://schemas.microsoft.com/2006/09/sip/categories\" uri=\"sip:bob@partner.example\">"
                + "<category name=\"contactCard\"><contactCard xmlns=\"http://schemas.microsoft.com/2006/09/sip/contactcard\"><identity><name>"
                + "<displayName>Bob Partner</displayName></name></identity></contactCard></category></categories>");
            // The display name from the contact card must appear in the PIDF document built from
            // this object.
            Assert.Contains(">Bob Partner</", presence.GetSipEventPresence().ToXmlText());
        }

        [Fact]
        public void ContactPriorityReadsTheSameInEveryCulture()
        {
            // The culture becomes de-DE, whose decimal separator is a comma, so only a
            // culture-independent read turns "0.8" into 0.8. The finally block restores the
            // culture for later tests.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                var presence = SIPEventPresence.Parse("<presence xmlns=\"urn:ietf:params:xml:ns:pidf\" entity=\"sip:bob@partner.example\"><tuple id=\"t1\">"
                    + "<status><basic>open</basic></status><contact priority=\"0.8\">sip:bob@partner.example</contact></tuple></presence>");
                Assert.Equal(0.8m, Assert.Single(presence.Tuples).ContactPriority);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void UnreadableOrEmptyDocumentIsSignedOff()
        {
            // A presence element with no tuple reads as signed off, even with a non-null second
            // argument.
            var state = SIPEventPresence.Parse("<presence xmlns=\"urn:ietf:params:xml:ns:pidf\" entity=\"sip:bob@partner.example\"/>")
                .GetPresenceState(CultureInfo.GetCultureInfo("en"), "Partner client");
            Assert.Equal(UserPresenceServices.StdSignedOffStatusGuid, (ATGuid)state.Appointment.Fields["STATUS_GUID"]);
            // Malformed XML is not read as signed off: Parse throws XmlException.
            Assert.Throws<System.Xml.XmlException>(() => SIPEventPresence.Parse("<presence"));
        }
    }

    [Collection("Federation")]
    public class SubscriptionExpiryTests
    {
        /// <summary>
        /// With the inbound limit at 3600, a request for 7200 is cut to 3600, 600 is granted as
        /// asked, and a request with no Expires header gets 3600.
        /// </summary>
        [Theory]
        [InlineData("Expires: 7200", 3600)]
        [InlineData("Expires: 600", 600)]
        [InlineData("", 3600)]
        public void InboundSubscriptionGetsAtMostTheConfiguredExpiry(string a_expires, int a_granted)
        {
            FederationHost.Set();
            // The setting is static, so it stays 3600 for tests that run later too.
            AtlasConfig.SubscriptionsExpiryInbound = 3600;
            using (var probe = new SipProbe())
            {
                var manager = new PresenceManager { SipTransport = probe.Transport, Configuration = FederationHost.Settings() };
                // The request text carries "Expires: 3600". The lambda replaces that line with the
                // case's header, or removes it when the case is empty.
                var request = probe.Subscribe("bob@" + FederationHost.PartnerDomain, "alice@" + FederationHost.LocalDomain,
                    t => t.Replace("Expires: 3600\r\n", a_expires.Length == 0 ? string.Empty : a_expires + "\r\n"));
                // Behind the licence check (the licence client refuses): the subscription as Subscribe creates it after the check.
                var subscription = new InboundSubscriptionSip(ATGuid.NewGuid(), ATGuid.NewGuid(), request, new InboundSubscriptionManagerSip(manager, null), manager);

                subscription.SendSubscribeOkResponse(request, false);

                var ok = probe.Receive();
                Assert.Equal(SIPResponseStatusCodesEnum.Ok, ok.Status);
                Assert.Equal(a_granted, ok.Header.Expires);
            }
        }

        [Fact]
        public void OutboundSubscriptionRefreshesBeforeExpiryAndRetriesAsTold()
        {
            // A 3600 second subscription must be refreshed before it runs out, between 3000 and
            // 3599 seconds; a 60 second one is refreshed after half, 30.
            Assert.InRange(OutboundSubscriptionSip.GetRefreshDelaySeconds(3600), 3000, 3599);
            Assert.Equal(30, OutboundSubscriptionSip.GetRefreshDelaySeconds(60));
            // GetRetryAfter reads a Subscription-State value. It returns the retry-after parameter
            // when given (20), 0 for reason=timeout, -1 for reason=noresource, and RetryInterval
            // when there is no reason.
            Assert.Equal(20, OutboundSubscriptionSip.GetRetryAfter("terminated;reason=probation;retry-after=20"));
            Assert.Equal(0, OutboundSubscriptionSip.GetRetryAfter("terminated;reason=timeout"));
            Assert.Equal(-1, OutboundSubscriptionSip.GetRetryAfter("terminated;reason=noresource"));
            Assert.Equal(OutboundSubscriptionSip.RetryInterval, OutboundSubscriptionSip.GetRetryAfter("terminated"));
        }
    }

    [Collection("Federation")]
    public class InboundSubscriptionChecksTests
    {
        /// <summary>
        /// Each row gives the method, From, To, the change to the request text and the expected
        /// status. NOTIFY gets 405, the dialog event 489, Expires 30 gets 423, a request with no
        /// Contact 400, a sender outside the routed partner domain 403, and a receiver outside the
        /// local domain 404.
        /// </summary>
        public static TheoryData<string, string, string, string, int> Refused => new TheoryData<string, string, string, string, int>
        {
            { "NOTIFY", "bob@partner.example", "alice@local.example", null, 405 },
            { "SUBSCRIBE", "bob@partner.example", "alice@local.example", "Event: dialog", 489 },
            { "SUBSCRIBE", "bob@partner.example", "alice@local.example", "Expires: 30", 423 },
            { "SUBSCRIBE", "bob@partner.example", "alice@local.example", "no contact", 400 },
            { "SUBSCRIBE", "bob@stranger.example", "alice@local.example", null, 403 },
            { "SUBSCRIBE", "bob@partner.example", "alice@elsewhere.example", null, 404 },
        };

        [Theory]
        [MemberData(nameof(Refused))]
        public void SubscribeIsRefusedWithTheRightStatus(string a_method, string a_from, string a_to, string a_change, int a_status)
        {
            FederationHost.Set();
            using (var probe = new SipProbe())
            {
                var manager = new PresenceManager { SipTransport = probe.Transport, Configuration = FederationHost.Settings() };
                var request = probe.Subscribe(a_from, a_to, t => Change(t, a_change), a_method);

                manager.HandleInboundSubscriptionRequest(probe.Local, probe.Partner, request);

                var response = probe.Receive();
                Assert.NotNull(response);
                Assert.Equal(a_status, response.StatusCode);
                // A 423 must name the minimum in Min-Expires: 60 seconds.
                if (a_status == 423)
                {
                    Assert.Equal(60, response.Header.MinExpires);
                }
            }
        }

        [Fact]
        public void SubscribeFromALocalUsersAddressIsRefused()
        {
            // The partner domain is routed, but the user search does not know the sender as a federation partner.
            FederationHost.Set();
            using (var probe = new SipProbe())
            {
                var settings = FederationHost.Settings();
                // Renaming the route leaves other.example as the only routed domain. The user
                // search does not flag carol there as a partner, and the expected answer is 404.
                settings.RemoteAddressList[0].RemoteHostName = "other.example";
                var manager = new PresenceManager { SipTransport = probe.Transport, Configuration = settings };

                manager.HandleInboundSubscriptionRequest(probe.Local, probe.Partner, probe.Subscribe("carol@other.example", "alice@local.example"));

                Assert.Equal(404, probe.Receive()?.StatusCode);
            }
        }

        /// <summary>
        /// Rewrites the request text for a row. Null keeps it as it is, and "no contact" removes
        /// the whole Contact line. Any other "Name: value" replaces the first header with that name
        /// up to its line end: with "Expires: 30", the line "Expires: 3600" becomes "Expires: 30"
        /// and keeps its CRLF.
        /// </summary>
        private static string Change(string a_text, string a_change)
        {
            if (a_change == null) { return a_text; }
            if (a_change == "no contact")
            {
                int start = a_text.IndexOf("Contact:", StringComparison.Ordinal);
                // The + 2 takes the CRLF as well, so no empty line is left behind.
                return a_text.Remove(start, a_text.IndexOf("\r\n", start, StringComparison.Ordinal) + 2 - start);
            }
            string name = a_change.Split(':')[0];
            int at = a_text.IndexOf(name + ":", StringComparison.Ordinal);
            // The header must be present: a missing name gives -1 and Remove throws.
            return a_text.Remove(at, a_text.IndexOf("\r\n", at, StringComparison.Ordinal) - at).Insert(at, a_change);
        }
    }
}
