/*
 * Describes the "XPhone Server Federation" performance-counter category. PerfCounter holds the
 * category name and help text, plus a name, help text and counter type for each of seventeen
 * counters. GetCounterCreationDataCollection turns these into a CounterCreationDataCollection, the
 * form PerformanceCounterCategory.Create accepts. PerformanceCounterServices opens counters under
 * these same names at runtime, so the category must be registered with these entries before those
 * counters can be written. A name changed here must be changed there too.
 */
using System.Collections.Generic;

using System.Diagnostics;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.Federation
{
  internal static class PerformanceCounterSetup
  {
    /// <summary>
    /// Builds a new collection on each call, with one CounterCreationData per counter. Each entry
    /// takes the name and help string from PerfCounter, but its counter type is written out again
    /// here rather than read from the matching *Type constant, so a type change must be made in
    /// both places.
    /// </summary>
    public static CounterCreationDataCollection GetCounterCreationDataCollection()
    {
      // Entry order does not matter, since counters are found by name; OutboundSipRequests comes
      // before InboundSipRequests here, the reverse of PerfCounter. Names must be unique within
      // the category, or registering the collection fails.
      CounterCreationDataCollection counters = new CounterCreationDataCollection() {  new CounterCreationData(PerfCounter.XPhoneChatSessions, PerfCounter.XPhoneChatSessionsHelp, PerformanceCounterType.NumberOfItems32),
                                                                                      new CounterCreationData(PerfCounter.SipChatSessions, PerfCounter.SipChatSessionsHelp, PerformanceCounterType.NumberOfItems32),
                                                                                      new CounterCreationData(PerfCounter.OutgoingOpeningSipDialogs, PerfCounter.OutgoingOpeningSipDialogsHelp, PerformanceCounterType.NumberOfItems32),
                                                                                      new CounterCreationData(PerfCounter.OutboundPresenceSipSubscriptionsTotal, PerfCounter.OutboundPresenceSipSubscriptionsTotalHelp, PerformanceCounterType.NumberOfItems32),
                                                                                      new CounterCreationData(PerfCounter.OutboundPresenceSipSubscriptionsFailed, PerfCounter.OutboundPresenceSipSubscriptionsFailedHelp, PerformanceCounterType.NumberOfItems32),
                                                                                      new CounterCreationData(PerfCounter.OutboundPresenceSipSubscriptionsActive, PerfCounter.OutboundPresenceSipSubscriptionsActiveHelp, PerformanceCounterType.NumberOfItems32),
                                                                                      new CounterCreationData(PerfCounter.OutboundPresenceSipSubscriptionsInvariant, PerfCounter.OutboundPresenceSipSubscriptionsInvariantHelp, PerformanceCounterType.NumberOfItems32),
                                                                                      new CounterCreationData(PerfCounter.OutboundPresenceSipSubscriptionsEstablishing, PerfCounter.OutboundPresenceSipSubscriptionsEstablishingHelp, PerformanceCounterType.NumberOfItems32),
                                                                                      new CounterCreationData(PerfCounter.OutboundPresenceSipSubscriptionsStopping, PerfCounter.OutboundPresenceSipSubscriptionsStoppingHelp, PerformanceCounterType.NumberOfItems32),
                                                                                      new CounterCreationData(PerfCounter.OutboundPresenceRegistrations, PerfCounter.OutboundPresenceRegistrationsHelp, PerformanceCounterType.NumberOfItems32),
                                                                                      new CounterCreationData(PerfCounter.InboundPresenceSipSubscriptions, PerfCounter.InboundPresenceSipSubscriptionsHelp, PerformanceCounterType.NumberOfItems32),
                                                                                      new CounterCreationData(PerfCounter.OutboundSipRequests, PerfCounter.OutboundSipRequestsHelp, PerformanceCounterType.RateOfCountsPerSecond64),
                                                                                      new CounterCreationData(PerfCounter.InboundSipRequests, PerfCounter.InboundSipRequestsHelp, PerformanceCounterType.RateOfCountsPerSecond64),
                                                                                      new CounterCreationData(PerfCounter.HighPrioTasks, PerfCounter.HighPrioTasksHelp, PerformanceCounterType.NumberOfItems32),
                                                                                      new CounterCreationData(PerfCounter.LowPrioTasks, PerfCounter.LowPrioTasksHelp, PerformanceCounterType.NumberOfItems32),
                                                                                      new CounterCreationData(PerfCounter.OutboundPresenceIncomingNotificationsQueue, PerfCounter.OutboundPresenceIncomingNotificationsQueueHelp, PerformanceCounterType.NumberOfItems32),
                                                                                      new CounterCreationData(PerfCounter.OutboundPresenceIncomingNotifications, PerfCounter.OutboundPresenceIncomingNotificationsHelp, PerformanceCounterType.RateOfCountsPerSecond64)
                                                                                    };

      return counters;
    }

    /// <summary>
    /// Constants shared by setup and runtime. Each counter has a display name, a help string shown
    /// with it in monitoring tools, and its PerformanceCounterType.
    /// </summary>
    public static class PerfCounter
    {
      /// <summary>
      /// Must match the category string PerformanceCounterServices passes to each
      /// PerformanceCounter; that class uses the literal text, not this constant.
      /// </summary>
      public const string CategoryName = "XPhone Server Federation";
      /// <summary>
      /// Help text for the category as a whole, stored when the category is registered.
      /// </summary>
      public const string CategoryHelp = "XPhone Server Federation performance counters.";

      /// <summary>
      /// Name, help and type come in groups of three per counter. The name is the key
      /// PerformanceCounterServices uses to open the counter.
      /// </summary>
      public const string XPhoneChatSessions = "XPhone Chat Sessions";
      public const string XPhoneChatSessionsHelp = "XPhone Chat Sessions";
      /// <summary>
      /// NumberOfItems32 shows the last raw value written, a 32-bit count that runtime code raises
      /// and lowers.
      /// </summary>
      public const PerformanceCounterType XPhoneChatSessionsType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;

      public const string SipChatSessions = "SIP Chat Sessions";
      public const string SipChatSessionsHelp = "SIP Chat Sessions";
      public const PerformanceCounterType SipChatSessionsType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;

      public const string OutgoingOpeningSipDialogs = "Outgoing SIP Dialogs state opening";
      public const string OutgoingOpeningSipDialogsHelp = "Outgoing SIP Dialogs state opening";
      public const PerformanceCounterType OutgoingOpeningSipDialogsType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;

      /// <summary>
      /// The total is the one counter PerformanceCounterServices can also set outright instead of
      /// incrementing.
      /// </summary>
      public const string OutboundPresenceSipSubscriptionsTotal = "Outbound Presence SIP Subscriptions (total)";
      public const string OutboundPresenceSipSubscriptionsTotalHelp = "Outbound Presence SIP Subscriptions (total)";
      public const PerformanceCounterType OutboundPresenceSipSubscriptionsTotalType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;

      /// <summary>
      /// The failed, established, invariant, establishing and stopping counters split outbound
      /// subscriptions by state, each as its own NumberOfItems32 gauge.
      /// </summary>
      public const string OutboundPresenceSipSubscriptionsFailed = "Outbound failed Presence SIP Subscriptions";
      public const string OutboundPresenceSipSubscriptionsFailedHelp = "Outbound failed Presence SIP Subscriptions";
      public const PerformanceCounterType OutboundPresenceSipSubscriptionsFailedType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;

      /// <summary>
      /// The constant is named Active, but its text says established. PerformanceCounterServices
      /// keeps this counter in its field for running subscriptions.
      /// </summary>
      public const string OutboundPresenceSipSubscriptionsActive = "Outbound established Presence SIP Subscriptions";
      public const string OutboundPresenceSipSubscriptionsActiveHelp = "Outbound established Presence SIP Subscriptions";
      public const PerformanceCounterType OutboundPresenceSipSubscriptionsActiveType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;

      public const string OutboundPresenceSipSubscriptionsInvariant = "Outbound invariant Presence SIP Subscriptions";
      public const string OutboundPresenceSipSubscriptionsInvariantHelp = "Outbound invariant Presence SIP Subscriptions";
      public const PerformanceCounterType OutboundPresenceSipSubscriptionsInvariantType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;

      public const string OutboundPresenceSipSubscriptionsEstablishing = "Outbound establishing Presence SIP Subscriptions";
      public const string OutboundPresenceSipSubscriptionsEstablishingHelp = "Outbound establishing Presence SIP Subscriptions";
      public const PerformanceCounterType OutboundPresenceSipSubscriptionsEstablishingType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;

      public const string OutboundPresenceSipSubscriptionsStopping = "Outbound stopping Presence SIP Subscriptions";
      public const string OutboundPresenceSipSubscriptionsStoppingHelp = "Outbound stopping Presence SIP Subscriptions";
      public const PerformanceCounterType OutboundPresenceSipSubscriptionsStoppingType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;

      public const string OutboundPresenceRegistrations = "Outbound Presence Registrations";
      public const string OutboundPresenceRegistrationsHelp = "Outbound Presence Registrations";
      public const PerformanceCounterType OutboundPresenceRegistrationsType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;

      public const string InboundPresenceSipSubscriptions = "Inbound Presence SIP Subscriptions";
      public const string InboundPresenceSipSubscriptionsHelp = "Inbound Presence SIP Subscriptions";
      public const PerformanceCounterType InboundPresenceSipSubscriptionsType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;

      /// <summary>
      /// RateOfCountsPerSecond64 shows the difference between two samples divided by the seconds
      /// between them. Increments totalling 50 over a 5-second interval read as 10 per second.
      /// </summary>
      public const string InboundSipRequests = "Inbound Requests Per Second";
      public const string InboundSipRequestsHelp = "Inbound Requests Per Second";
      public const PerformanceCounterType InboundSipRequestsType = System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond64;

      /// <summary>
      /// Counts SIP requests sent and is fed through IncOutboundRequestsRate.
      /// </summary>
      public const string OutboundSipRequests = "Outbound Requests Per Second";
      public const string OutboundSipRequestsHelp = "Outbound Requests Per Second";
      public const PerformanceCounterType OutboundSipRequestsType = System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond64;

      /// <summary>
      /// Only the two task counters have help text that differs from their names; it names the
      /// federation task scheduler.
      /// </summary>
      public const string HighPrioTasks = "Tasks - High Priority";
      public const string HighPrioTasksHelp = "Federation task scheduler - High Priority";
      public const PerformanceCounterType HighPrioTasksType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;

      public const string LowPrioTasks = "Tasks - Low Priority";
      public const string LowPrioTasksHelp = "Federation task scheduler - Low Priority";
      public const PerformanceCounterType LowPrioTasksType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;

      /// <summary>
      /// The queue length is a gauge moved up and down by signed counts. It is paired with the
      /// per-second counter below, which counts only additions.
      /// </summary>
      public const string OutboundPresenceIncomingNotificationsQueue= "Outbound Presence Incoming Notification Queue Length";
      public const string OutboundPresenceIncomingNotificationsQueueHelp = "Outbound Presence Incoming Notification Queue Length";
      public const PerformanceCounterType OutboundPresenceIncomingNotificationsQueueType = System.Diagnostics.PerformanceCounterType.NumberOfItems32;

      /// <summary>
      /// Rate counterpart of the queue gauge above. PerformanceCounterServices feeds it only
      /// positive counts.
      /// </summary>
      public const string OutboundPresenceIncomingNotifications= "Outbound Presence Incoming Notification Per Second";
      public const string OutboundPresenceIncomingNotificationsHelp = "Outbound Presence Incoming Notification Per Second";
      public const PerformanceCounterType OutboundPresenceIncomingNotificationsType = System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond64;
    }
  }
}
