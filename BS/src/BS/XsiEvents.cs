// XSI schema types the connector reads and writes (channel, subscription, events, calls, conference,
// services, enterprise directory), written from the element names the connector uses.
namespace BS
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Holds the one namespace that every XmlType and XmlRoot below names, so all elements are read
    /// and written namespace-qualified; a type that left it out would not match the elements the
    /// server sends.
    /// </summary>
    internal static class Xsi
    {
        /// <summary>
        /// Changing this value changes the namespace of every element at once, so documents in the
        /// old namespace would no longer deserialize into these types.
        /// </summary>
        public const string Ns = "http://schema.broadsoft.com/xsi";
    }

    #region Channel and subscription
    /// <summary>
    /// XmlSerializer maps each public property to a child element of the same name. The ints
    /// priority, weight and expires are written only when their Specified flag is true, and reading
    /// the element sets that flag, so a missing element leaves the value 0 and the flag false.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    [XmlRoot("Channel", Namespace = Xsi.Ns, IsNullable = false)]
    public class Channel
    {
        public string channelSetId { get; set; }
        public int priority { get; set; }
        /// <summary>
        /// XmlIgnore keeps the flag itself from becoming an element; XmlSerializer pairs it with
        /// priority only through the name pattern propertySpecified, so renaming either side breaks
        /// the pairing.
        /// </summary>
        [XmlIgnore] public bool prioritySpecified { get; set; }
        public int weight { get; set; }
        [XmlIgnore] public bool weightSpecified { get; set; }
        public int expires { get; set; }
        [XmlIgnore] public bool expiresSpecified { get; set; }
        public string applicationId { get; set; }
        public string channelId { get; set; }
    }

    /// <summary>
    /// Root element that carries only the id of the channel it refers to.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    [XmlRoot("ChannelHeartBeat", Namespace = Xsi.Ns, IsNullable = false)]
    public class ChannelHeartBeat
    {
        public string channelId { get; set; }
    }

    /// <summary>
    /// Request body built by BSConnection.PrepareSubscription, which fills channelSetId and
    /// applicationId. targetIdType, event and expires are sent only when their Specified flag is
    /// set, so a caller that sets expires without expiresSpecified sends no expiry at all.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    [XmlRoot("Subscription", Namespace = Xsi.Ns, IsNullable = false)]
    public class Subscription
    {
        public string subscriberId { get; set; }
        public EntityType targetIdType { get; set; }
        [XmlIgnore] public bool targetIdTypeSpecified { get; set; }
        public string targetId { get; set; }
        /// <summary>
        /// The @ prefix only escapes the C# keyword; the element is still named event.
        /// </summary>
        public EventPackage @event { get; set; }
        [XmlIgnore] public bool eventSpecified { get; set; }
        public int expires { get; set; }
        [XmlIgnore] public bool expiresSpecified { get; set; }
        public string channelSetId { get; set; }
        public string applicationId { get; set; }
        public string subscriptionId { get; set; }
    }

    /// <summary>
    /// Unlike the optional ints in Channel, statusCode has no Specified flag, so it is always
    /// written, as 0 when unset, and reads as 0 when the element is missing.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    [XmlRoot("EventResponse", Namespace = Xsi.Ns, IsNullable = false)]
    public class EventResponse
    {
        public string eventID { get; set; }
        public int statusCode { get; set; }
        public string reason { get; set; }
    }

    /// <remarks>Root "Event"; the xsi:type names the kind (SubscriptionEvent, ChannelTerminatedEvent).</remarks>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    [XmlRoot("Event", Namespace = Xsi.Ns, IsNullable = false)]
    [XmlInclude(typeof(SubscriptionEvent))]
    [XmlInclude(typeof(ChannelTerminatedEvent))]
    public class BaseEvent
    {
    }

    /// <summary>
    /// Read when the root Event element carries this xsi:type; BaseEvent's XmlInclude list is what
    /// lets XmlSerializer map that type name to this class.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class SubscriptionEvent : BaseEvent
    {
        public string eventID { get; set; }
        public int sequenceNumber { get; set; }
        public string userId { get; set; }
        public string externalApplicationId { get; set; }
        public string subscriptionId { get; set; }
        /// <summary>
        /// The channelId element is read into an object-typed property that then holds a string, so
        /// code needing the channel id must cast Item to string.
        /// </summary>
        [XmlElement("channelId", typeof(string))]
        public object Item { get; set; }
        public string targetId { get; set; }
        public string targetSubId { get; set; }
        /// <summary>
        /// Holds whichever EventData subtype the xsi:type of the eventData element names; an
        /// xsi:type that no XmlInclude list names makes deserialization fail.
        /// </summary>
        public EventData eventData { get; set; }
    }

    /// <summary>
    /// Second kind of root Event; it carries no subscription id, so
    /// BSConnection.HandleChannelEvent, which routes by SubscriptionId, would file it under the
    /// empty key.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class ChannelTerminatedEvent : BaseEvent
    {
        public string channelId { get; set; }
        public ChannelTerminatedReason reason { get; set; }
    }
    #endregion

    #region Event data
    /// <summary>
    /// Base of all event payloads. Only the types in its XmlInclude lists, together with those
    /// CallEvent and ConferenceEvent include for their own subtypes, can be read into eventData, so
    /// a new payload kind needs an entry here or in one of those lists.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    [XmlInclude(typeof(EmptyEvent)), XmlInclude(typeof(SubscriptionTerminatedEvent))]
    [XmlInclude(typeof(CallEvent)), XmlInclude(typeof(CallRedirectedEvent)), XmlInclude(typeof(CallSubscriptionEvent)), XmlInclude(typeof(HookStatusEvent))]
    [XmlInclude(typeof(ConferenceEvent))]
    [XmlInclude(typeof(CallForwardingAlwaysEvent)), XmlInclude(typeof(DoNotDisturbEvent)), XmlInclude(typeof(VoiceMessagingEvent))]
    [XmlInclude(typeof(VoiceMailMessageSummaryEvent))]
    public class EventData
    {
    }

    /// <summary>
    /// Carries no elements; the xsi:type alone tells these two payloads apart from the others.
    /// </summary>
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class EmptyEvent : EventData { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class SubscriptionTerminatedEvent : EventData { }

    /// <summary>
    /// Each subtype below adds nothing, so a handler tells, for example, a held call from an
    /// answered one only by the runtime type, while the call snapshot is read the same way for all
    /// of them.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    [XmlInclude(typeof(CallOriginatingEvent)), XmlInclude(typeof(CallOriginatedEvent)), XmlInclude(typeof(CallReceivedEvent))]
    [XmlInclude(typeof(CallAnsweredEvent)), XmlInclude(typeof(CallHeldEvent)), XmlInclude(typeof(CallRetrievedEvent))]
    [XmlInclude(typeof(CallUpdatedEvent)), XmlInclude(typeof(CallPickedUpEvent)), XmlInclude(typeof(CallForwardedEvent))]
    [XmlInclude(typeof(CallCollectingEvent)), XmlInclude(typeof(CallReleasedEvent)), XmlInclude(typeof(CallReleasingEvent))]
    [XmlInclude(typeof(CallDetachedEvent)), XmlInclude(typeof(CallTransferredEvent)), XmlInclude(typeof(CallBargedInEvent))]
    [XmlInclude(typeof(CallMonitoredEvent)), XmlInclude(typeof(CallSecurityClassificationUpdatedEvent)), XmlInclude(typeof(CallClientSessionInfoUpdatedEvent))]
    public class CallEvent : EventData
    {
        public Call call { get; set; }
    }

    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallOriginatingEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallOriginatedEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallReceivedEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallAnsweredEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallHeldEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallRetrievedEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallUpdatedEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallPickedUpEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallForwardedEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallCollectingEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallReleasedEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallReleasingEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallDetachedEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallTransferredEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallBargedInEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallMonitoredEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallSecurityClassificationUpdatedEvent : CallEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallClientSessionInfoUpdatedEvent : CallEvent { }

    /// <summary>
    /// XmlArrayItem makes the array a calls wrapper element with one call child per entry; since
    /// IsNullable is false, null entries are never written.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class CallRedirectedEvent : EventData
    {
        [XmlArrayItem("call", IsNullable = false)]
        public Call[] calls { get; set; }
    }

    /// <summary>
    /// Carries the full call list and conference. hookStatus is optional, so check
    /// hookStatusSpecified before trusting its value.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class CallSubscriptionEvent : EventData
    {
        public HookStatus hookStatus { get; set; }
        [XmlIgnore] public bool hookStatusSpecified { get; set; }
        [XmlArrayItem("call", IsNullable = false)]
        public Call[] calls { get; set; }
        public Conference conference { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class HookStatusEvent : EventData
    {
        /// <summary>
        /// No Specified flag here, so hookStatus is always written and a missing element reads as
        /// the enum's default value.
        /// </summary>
        public HookStatus hookStatus { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    [XmlInclude(typeof(ConferenceStartedEvent)), XmlInclude(typeof(ConferenceUpdatedEvent)), XmlInclude(typeof(ConferenceReleasedEvent))]
    [XmlInclude(typeof(ConferenceHeldEvent)), XmlInclude(typeof(ConferenceRetrievedEvent))]
    [XmlInclude(typeof(ConferenceCallMutedEvent)), XmlInclude(typeof(ConferenceCallUnMutedEvent))]
    [XmlInclude(typeof(ConferenceCallMadeDeafEvent)), XmlInclude(typeof(ConferenceCallMadeUnDeafEvent))]
    public class ConferenceEvent : EventData
    {
        public Conference conference { get; set; }
    }

    [Serializable, XmlType(Namespace = Xsi.Ns)] public class ConferenceStartedEvent : ConferenceEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class ConferenceUpdatedEvent : ConferenceEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class ConferenceReleasedEvent : ConferenceEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class ConferenceHeldEvent : ConferenceEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class ConferenceRetrievedEvent : ConferenceEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class ConferenceCallMutedEvent : ConferenceEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class ConferenceCallUnMutedEvent : ConferenceEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class ConferenceCallMadeDeafEvent : ConferenceEvent { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class ConferenceCallMadeUnDeafEvent : ConferenceEvent { }

    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class CallForwardingAlwaysEvent : EventData
    {
        public CallForwardingAlwaysInfo info { get; set; }
    }

    /// <summary>
    /// Its own XmlRoot lets this type be sent alone as a request body, as
    /// SetCallForwardingAlwaysAsync does; that call sets activeSpecified but never
    /// ringSplashSpecified, so ringSplash is left out of the request.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    [XmlRoot("CallForwardingAlways", Namespace = Xsi.Ns, IsNullable = false)]
    public class CallForwardingAlwaysInfo
    {
        public bool active { get; set; }
        [XmlIgnore] public bool activeSpecified { get; set; }
        /// <summary>
        /// A null reference element is omitted when written, which is how
        /// SetCallForwardingAlwaysAsync leaves out the number when it is given null or an empty
        /// string.
        /// </summary>
        public Address forwardToPhoneNumber { get; set; }
        public bool ringSplash { get; set; }
        [XmlIgnore] public bool ringSplashSpecified { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class DoNotDisturbEvent : EventData
    {
        public DoNotDisturbInfo info { get; set; }
    }

    /// <summary>
    /// Sent alone by SetDoNotDisturbAsync with only active marked as specified, so ringSplash never
    /// goes into that request.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    [XmlRoot("DoNotDisturb", Namespace = Xsi.Ns, IsNullable = false)]
    public class DoNotDisturbInfo
    {
        public bool active { get; set; }
        [XmlIgnore] public bool activeSpecified { get; set; }
        public bool ringSplash { get; set; }
        [XmlIgnore] public bool ringSplashSpecified { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class VoiceMessagingEvent : EventData
    {
        public VoiceMessaging info { get; set; }
    }

    /// <remarks>The message counts it carries are not read.</remarks>
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class VoiceMailMessageSummaryEvent : EventData { }
    #endregion

    #region Call and conference
    /// <summary>
    /// Call snapshot inside events. startTime, answerTime and releaseTime are optional and stay 0
    /// with a false flag when absent, so test the Specified flag before using them.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class Call
    {
        public string callId { get; set; }
        public string extTrackingId { get; set; }
        public Personality personality { get; set; }
        public CallState state { get; set; }
        public PartyInformation remoteParty { get; set; }
        public RedirectInfo redirect { get; set; }
        /// <summary>
        /// Wrapped as a redirections element holding one redirection child per entry.
        /// </summary>
        [XmlArrayItem("redirection", IsNullable = false)]
        public Redirection[] redirections { get; set; }
        public long startTime { get; set; }
        [XmlIgnore] public bool startTimeSpecified { get; set; }
        public long answerTime { get; set; }
        [XmlIgnore] public bool answerTimeSpecified { get; set; }
        public long releaseTime { get; set; }
        [XmlIgnore] public bool releaseTimeSpecified { get; set; }
    }

    /// <summary>
    /// Unlike the times in Call, redirectTime has no Specified flag, so it is always written and
    /// reads as 0 when missing.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class RedirectInfo
    {
        public Address address { get; set; }
        public RedirectReason reason { get; set; }
        public long redirectTime { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class PartyInformation
    {
        public string name { get; set; }
        public Address address { get; set; }
        public string userId { get; set; }
        public CallType callType { get; set; }
        [XmlIgnore] public bool callTypeSpecified { get; set; }
    }

    /// <summary>
    /// The number is the element's text and countryCode an optional attribute that is omitted when
    /// null; with Value "1234" and no country code the element holds just the text 1234. The
    /// element's name comes from the property holding it, such as forwardToPhoneNumber.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class Address
    {
        [XmlAttribute] public string countryCode { get; set; }
        [XmlText] public string Value { get; set; }
    }

    /// <summary>
    /// Sent as a request body by ConsultionConferenceAsync and ConferenceAddCallAsync, with state
    /// Active and one participant per call id; it is also read inside CallSubscriptionEvent and
    /// ConferenceEvent.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    [XmlRoot("Conference", Namespace = Xsi.Ns, IsNullable = false)]
    public class Conference
    {
        public ConferenceState state { get; set; }
        [XmlArrayItem("conferenceParticipant", IsNullable = false)]
        public ConferenceParticipant[] conferenceParticipantList { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class ConferenceParticipant
    {
        public string callId { get; set; }
    }

    /// <summary>
    /// Response of MakeCallAsync and DirectedPickupCallAsync; the latter copies callId and
    /// externalTrackingId into a new Call, renaming the tracking id to extTrackingId.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    [XmlRoot("CallStartInfo", Namespace = Xsi.Ns, IsNullable = false)]
    public class CallStartInfo
    {
        public string callId { get; set; }
        public string externalTrackingId { get; set; }
    }
    #endregion

    #region Services and directory
    /// <summary>
    /// XmlElement on an array means no wrapper element: each repeated service child of Services
    /// becomes one entry, unlike the XmlArrayItem arrays elsewhere in this file.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    [XmlRoot("Services", Namespace = Xsi.Ns, IsNullable = false)]
    public class Services
    {
        [XmlElement("service")]
        public ServiceInfo[] service { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class ServiceInfo
    {
        public string name { get; set; }
        public string uri { get; set; }
    }

    /// <summary>
    /// Result page of the enterprise directory lookup, which asks for at most PagingMaxCount
    /// records; the three counts have no Specified flags, so they read as 0 when missing.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    [XmlRoot("Enterprise", Namespace = Xsi.Ns, IsNullable = false)]
    public class Enterprise
    {
        public int startIndex { get; set; }
        public int numberOfRecords { get; set; }
        public int totalAvailableRecords { get; set; }
        /// <summary>
        /// Wrapped as an enterpriseDirectory element holding directoryDetails children.
        /// </summary>
        [XmlArrayItem("directoryDetails", IsNullable = false)]
        public EnterpriseDirectoryDetails[] enterpriseDirectory { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class EnterpriseDirectoryDetails
    {
        public string userId { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string number { get; set; }
        public string extension { get; set; }
    }

    /// <summary>
    /// Here active is optional: it is written only when activeSpecified is true.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Xsi.Ns)]
    public class ActivatableServiceInfo
    {
        public bool active { get; set; }
        [XmlIgnore] public bool activeSpecified { get; set; }
    }
    #endregion

    #region Types that only the other schema classes name
    /// <summary>
    /// The value-type members on these lines have no Specified flags, so they are always written
    /// and read as 0 when missing.
    /// </summary>
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class TimestampWithSeverity { public long value { get; set; } public int severity { get; set; } }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class EmptyContent { }
    /// <summary>
    /// Both call-log containers use an unwrapped callLogsEntry list of the same CallLogsEntry type,
    /// so one reader can handle either.
    /// </summary>
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallLogsEntries { [XmlElement("callLogsEntry")] public CallLogsEntry[] callLogsEntry { get; set; } }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CallLogsEntry { public string countryCode { get; set; } public string phoneNumber { get; set; } public string name { get; set; } public string time { get; set; } public string callLogId { get; set; } }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class EnhancedCallLogsEntries { [XmlElement("callLogsEntry")] public CallLogsEntry[] callLogsEntry { get; set; } }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class TimeSchedule { public string name { get; set; } public ScheduleLevel level { get; set; } }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class HolidaySchedule { public string name { get; set; } public ScheduleLevel level { get; set; } }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class UserInfo { public string userId { get; set; } public string firstName { get; set; } public string lastName { get; set; } }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class SupervisorsCallCenter { public string serviceUserId { get; set; } }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class LabeledMediaFileResource { public string description { get; set; } public string content { get; set; } }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class ContactDetails { public string name { get; set; } public string number { get; set; } }
    /// <summary>
    /// Each of these Criteria subtypes adds no members; only the xsi:type tells them apart.
    /// </summary>
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CriteriaWithFromDn : Criteria { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CriteriaWithToDn : Criteria { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CriteriaWithFromDnAndCallToNumber : Criteria { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CriteriaWithExecutiveFiltering : Criteria { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CriteriaWithSelectiveCall : Criteria { }
    [Serializable, XmlType(Namespace = Xsi.Ns)] public class CriteriaWithPriorityAlert : Criteria { }
    #endregion
}
