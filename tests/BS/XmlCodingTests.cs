/*
 * Checks that the pbx's XMLCoding decodes XSI event documents into the generated BS types and
 * encodes requests into the XSI namespace. Event wraps a given eventData fragment in a
 * SubscriptionEvent envelope with fixed ids and sequence number 7, so each test spells out only
 * the part it checks. xUnit builds a new instance for each test, so every test gets its own
 * BroadsoftPbx, which Dispose releases; all decoding and encoding goes through its Coding
 * property.
 */
using System;
using System.Linq;
using CALBEREL.Atlas.Telephony.PBX;
using CALBEREL.Atlas.Telephony.PBX.Broadsoft;
using Xunit;

namespace Tests.BS
{
    /// <summary>XMLCoding of channel and call events as an XSI server sends them, through the pbx's own coding.</summary>
    public class XmlCodingTests : IDisposable
    {
        private const string Head = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
        /// <summary>
        /// xsi is the event namespace, and xsi1 is the XML Schema instance namespace whose type and
        /// nil attributes pick the eventData class.
        /// </summary>
        private const string Ns = "xmlns:xsi=\"http://schema.broadsoft.com/xsi\" xmlns:xsi1=\"http://www.w3.org/2001/XMLSchema-instance\"";
        private readonly BroadsoftPbx m_pbx = new BroadsoftPbx();
        private XMLCoding Coding => m_pbx.Coding;

        public void Dispose() => m_pbx.Dispose();

        /// <summary>
        /// The sequence number 7 and channel id c1 in this envelope are the values CallEventDecodes
        /// reads back.
        /// </summary>
        private static string Event(string a_eventData) => Head + "<xsi:Event " + Ns + " xsi1:type=\"xsi:SubscriptionEvent\">"
            + "<xsi:eventID>e1</xsi:eventID><xsi:sequenceNumber>7</xsi:sequenceNumber><xsi:userId>alice@example.com</xsi:userId>"
            + "<xsi:externalApplicationId>app_1</xsi:externalApplicationId><xsi:subscriptionId>s1</xsi:subscriptionId>"
            + "<xsi:channelId>c1</xsi:channelId><xsi:targetId>alice@example.com</xsi:targetId>" + a_eventData + "</xsi:Event>";

        [Fact]
        public void CallEventDecodes()
        {
            var xml = Event("<xsi:eventData xsi1:type=\"xsi:CallReceivedEvent\"><xsi:call><xsi:callId>callhalf-1:0</xsi:callId>"
                + "<xsi:extTrackingId>9:1</xsi:extTrackingId><xsi:personality>Terminator</xsi:personality><xsi:state>Remote Held</xsi:state>"
                + "<xsi:remoteParty><xsi:name>Bob</xsi:name><xsi:address countryCode=\"49\">tel:+49891002</xsi:address><xsi:userId>bob@example.com</xsi:userId><xsi:callType>City-Wide Centrex</xsi:callType></xsi:remoteParty>"
                + "<xsi:redirections><xsi:redirection><xsi:party><xsi:address>tel:1003</xsi:address></xsi:party><xsi:reason>no-answer</xsi:reason></xsi:redirection></xsi:redirections>"
                + "<xsi:startTime>1</xsi:startTime></xsi:call></xsi:eventData>");
            // The xsi1:type attributes decide the returned objects: the envelope decodes to a
            // SubscriptionEvent and its eventData to a CallReceivedEvent.
            var evt = Assert.IsType<global::BS.SubscriptionEvent>(Coding.Decode(xml, null, true));
            Assert.Equal(7, evt.sequenceNumber);
            // The channel id ends up in the member named Item.
            Assert.Equal("c1", evt.Item);
            var received = Assert.IsType<global::BS.CallReceivedEvent>(evt.eventData);
            Assert.Equal(global::BS.Personality.Terminator, received.call.personality);
            // Text with spaces or hyphens maps to enum members without them: "Remote Held" to
            // RemoteHeld, "City-Wide Centrex" to CityWideCentrex, "no-answer" to noanswer.
            Assert.Equal(global::BS.CallState.RemoteHeld, received.call.state);
            Assert.Equal("tel:+49891002", received.call.remoteParty.address.Value);
            // The countryCode attribute is kept apart from the address text.
            Assert.Equal("49", received.call.remoteParty.address.countryCode);
            Assert.Equal(global::BS.CallType.CityWideCentrex, received.call.remoteParty.callType);
            // callTypeSpecified is set because callType was present, which is how a missing
            // callType is told from the enum's first value.
            Assert.True(received.call.remoteParty.callTypeSpecified);
            Assert.Equal(global::BS.RedirectReason.noanswer, received.call.redirections.Single().reason);
        }

        [Fact]
        public void ConferenceAndRedirectEventsDecode()
        {
            // The participants keep their document order, a then b.
            var conf = Assert.IsType<global::BS.ConferenceStartedEvent>(((global::BS.SubscriptionEvent)Coding.Decode(Event(
                "<xsi:eventData xsi1:type=\"xsi:ConferenceStartedEvent\"><xsi:conference><xsi:state>Held</xsi:state><xsi:conferenceParticipantList>"
                + "<xsi:conferenceParticipant><xsi:callId>a</xsi:callId></xsi:conferenceParticipant><xsi:conferenceParticipant><xsi:callId>b</xsi:callId></xsi:conferenceParticipant>"
                + "</xsi:conferenceParticipantList></xsi:conference></xsi:eventData>"), null, true)).eventData);
            Assert.Equal(global::BS.ConferenceState.Held, conf.conference.state);
            Assert.Equal(new[] { "a", "b" }, conf.conference.conferenceParticipantList.Select(p => p.callId));

            var redirected = Assert.IsType<global::BS.CallRedirectedEvent>(((global::BS.SubscriptionEvent)Coding.Decode(Event(
                "<xsi:eventData xsi1:type=\"xsi:CallRedirectedEvent\"><xsi:calls><xsi:call><xsi:callId>x</xsi:callId><xsi:personality>Click-to-Dial</xsi:personality>"
                + "<xsi:state>Released</xsi:state><xsi:redirect><xsi:address>tel:1003</xsi:address><xsi:reason>deflection</xsi:reason><xsi:redirectTime>2</xsi:redirectTime></xsi:redirect></xsi:call></xsi:calls></xsi:eventData>"), null, true)).eventData);
            var call = redirected.calls.Single();
            // "Click-to-Dial" maps to ClicktoDial, and the redirect address is read from its
            // nested element.
            Assert.Equal(global::BS.Personality.ClicktoDial, call.personality);
            Assert.Equal("tel:1003", call.redirect.address.Value);
        }

        [Fact]
        public void NilEventDataBecomesAnEmptyEvent()
        {
            // An eventData marked xsi1:nil, with no type attribute, still decodes to an object: an
            // EmptyEvent rather than null.
            var evt = (global::BS.SubscriptionEvent)Coding.Decode(Event("<xsi:eventData xsi1:nil=\"true\"/>"), null, true);
            Assert.IsType<global::BS.EmptyEvent>(evt.eventData);
        }

        [Fact]
        public void ChannelMessagesDecode()
        {
            // The generic Decode<T> reads a plain Channel document that uses a default namespace
            // rather than a prefix; expiresSpecified shows that expires was present.
            var channel = Coding.Decode<global::BS.Channel>(Head + "<Channel xmlns=\"http://schema.broadsoft.com/xsi\"><channelId>c9</channelId><expires>360000</expires></Channel>", true);
            Assert.Equal("c9", channel.channelId);
            Assert.True(channel.expiresSpecified);
            // The overload with no extra arguments also recognises a heartbeat document.
            Assert.IsType<global::BS.ChannelHeartBeat>(Coding.Decode(Head + "<ChannelHeartBeat xmlns=\"http://schema.broadsoft.com/xsi\"><channelId>c9</channelId></ChannelHeartBeat>"));
            // A channel-level event carries no eventData and decodes directly to a
            // ChannelTerminatedEvent with reason Expired.
            var terminated = Assert.IsType<global::BS.ChannelTerminatedEvent>(Coding.Decode(Head
                + "<xsi:Event " + Ns + " xsi1:type=\"xsi:ChannelTerminatedEvent\"><xsi:channelId>c9</xsi:channelId><xsi:reason>Expired</xsi:reason></xsi:Event>", null, true));
            Assert.Equal(global::BS.ChannelTerminatedReason.Expired, terminated.reason);
        }

        [Fact]
        public void IncompleteDocumentDecodesToNothing()
        {
            var xml = Event("<xsi:eventData xsi1:type=\"xsi:CallHeldEvent\"><xsi:call><xsi:callId>x</xsi:callId></xsi:call></xsi:eventData>");
            // Cut at half its length, the document is malformed, and Decode returns null without
            // throwing, while the whole text decodes.
            Assert.Null(Coding.Decode(xml.Substring(0, xml.Length / 2)));
            Assert.NotNull(Coding.Decode(xml));
        }

        [Fact]
        public void RequestsEncodeInTheXsiNamespace()
        {
            // Encoding writes a utf-8 declaration and a Channel root in the default xsi namespace.
            var channel = Coding.Encode(new global::BS.Channel { channelSetId = "set", expires = 5, expiresSpecified = true, applicationId = "app" });
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?><Channel xmlns=\"http://schema.broadsoft.com/xsi\">", channel);
            Assert.Contains("<expires>5</expires>", channel);
            // A member left unset, here priority, is not written at all.
            Assert.DoesNotContain("priority", channel);
            var subscription = Coding.Encode(new global::BS.Subscription { @event = global::BS.EventPackage.AdvancedCall, eventSpecified = true, targetIdType = global::BS.EntityType.User, targetIdTypeSpecified = true });
            // Enum values are written with their XML names, so AdvancedCall becomes "Advanced
            // Call"; the Specified flags are set so that event and targetIdType are written.
            Assert.Contains("<event>Advanced Call</event>", subscription);
            Assert.Contains("<targetIdType>User</targetIdType>", subscription);
            // Encoding and then decoding an EventResponse keeps status code 481.
            var back = Coding.Decode<global::BS.EventResponse>(Coding.Encode(new global::BS.EventResponse { eventID = "e1", statusCode = 481, reason = "SubscriptionId NotFound" }), true);
            Assert.Equal(481, back.statusCode);
        }
    }
}
