/*
 * Holds one writable instance of each counter in the "XPhone Server Federation" category and
 * offers increment and set methods. Callers use them to report chat sessions, SIP dialogs,
 * presence subscriptions, request rates, task counts and notification activity. The shared
 * Instance creates and zeroes every counter when constructed, and Reset zeroes them again. All
 * writes go through IncSafe, SetSafe or ResetRawValue. These skip a counter that was never created
 * and log errors instead of throwing, so a missing category means no counting rather than failing
 * callers.
 */
using System;
using System.Diagnostics;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.Federation
{
    internal class PerformanceCounterServices
    {
        /// <summary>
        /// Built during type initialization; every caller shares these counter objects.
        /// </summary>
        public static readonly PerformanceCounterServices Instance = new PerformanceCounterServices();

        private readonly PerformanceCounter m_xphoneChatSessions;
        private readonly PerformanceCounter m_sipChatSessions;
        private readonly PerformanceCounter m_outgoingSipDialogsInOpeningState;
        private readonly PerformanceCounter m_outboundSipSubscriptionsTotal;
        private readonly PerformanceCounter m_outboundSipSubscriptionsFailed;
        private readonly PerformanceCounter m_outboundSipSubscriptionsRunning;
        private readonly PerformanceCounter m_outboundSipSubscriptionsInvariant;
        private readonly PerformanceCounter m_outboundSipSubscriptionsEstablishing;
        private readonly PerformanceCounter m_outboundSipSubscriptionsStopping;
        private readonly PerformanceCounter m_outboundSubscriptionRegistrations;
        private readonly PerformanceCounter m_inboundSipSubscriptions;
        private readonly PerformanceCounter m_inboundRequestsRate;
        private readonly PerformanceCounter m_outboundRequestsRate;
        private readonly PerformanceCounter m_highPriorityTasks;
        private readonly PerformanceCounter m_lowPriorityTasks;
        private readonly PerformanceCounter m_outboundSipSubscriptionsNotificationQueue;
        private readonly PerformanceCounter m_outboundSipSubscriptionsNotifications;

        private PerformanceCounterServices()
        {
            // One try covers all assignments. If a counter cannot be created, the exception ends
            // the sequence, and that counter and all later ones stay null. The null checks in the
            // write helpers rely on this.
            try
            {
                // Each name must equal a counter name registered through
                // PerformanceCounterSetup.PerfCounter, or creating that counter fails.
                m_xphoneChatSessions = CreateInitializedCounter("XPhone Chat Sessions");
                m_sipChatSessions = CreateInitializedCounter("SIP Chat Sessions");
                m_outgoingSipDialogsInOpeningState = CreateInitializedCounter("Outgoing SIP Dialogs state opening");
                m_outboundSipSubscriptionsTotal = CreateInitializedCounter("Outbound Presence SIP Subscriptions (total)");
                m_outboundSipSubscriptionsFailed = CreateInitializedCounter("Outbound failed Presence SIP Subscriptions");
                m_outboundSipSubscriptionsRunning = CreateInitializedCounter("Outbound established Presence SIP Subscriptions");
                m_outboundSipSubscriptionsInvariant = CreateInitializedCounter("Outbound invariant Presence SIP Subscriptions");
                m_outboundSipSubscriptionsEstablishing = CreateInitializedCounter("Outbound establishing Presence SIP Subscriptions");
                m_outboundSipSubscriptionsStopping = CreateInitializedCounter("Outbound stopping Presence SIP Subscriptions");
                m_outboundSubscriptionRegistrations = CreateInitializedCounter("Outbound Presence Registrations");
                m_inboundSipSubscriptions = CreateInitializedCounter("Inbound Presence SIP Subscriptions");
                m_inboundRequestsRate = CreateInitializedCounter("Inbound Requests Per Second");
                m_outboundRequestsRate = CreateInitializedCounter("Outbound Requests Per Second");
                m_highPriorityTasks = CreateInitializedCounter("Tasks - High Priority");
                m_lowPriorityTasks = CreateInitializedCounter("Tasks - Low Priority");
                m_outboundSipSubscriptionsNotificationQueue = CreateInitializedCounter("Outbound Presence Incoming Notification Queue Length");
                m_outboundSipSubscriptionsNotifications = CreateInitializedCounter("Outbound Presence Incoming Notification Per Second");
            }
            catch (Exception exc)
            {
                Log.Common.ERROR(exc);
            }
        }

        private PerformanceCounter CreateInitializedCounter(string a_name)
        {
            // The category string must match PerfCounter.CategoryName. readOnly false opens the
            // counter for writing. Setting RawValue to 0 clears any value an earlier process left
            // in the machine-wide counter.
            var counter = new PerformanceCounter("XPhone Server Federation", a_name, false) { RawValue = 0 };
            return counter;
        }

        public static void SetupCategory()
        {
        }

        /// <summary>
        /// Zeroes each counter through its own guarded call, so one failing counter does not stop
        /// the rest from being reset.
        /// </summary>
        public void Reset()
        {
            ResetRawValue(m_xphoneChatSessions);
            ResetRawValue(m_sipChatSessions);
            ResetRawValue(m_outgoingSipDialogsInOpeningState);
            ResetRawValue(m_outboundSipSubscriptionsTotal);
            ResetRawValue(m_outboundSipSubscriptionsFailed);
            ResetRawValue(m_outboundSipSubscriptionsRunning);
            ResetRawValue(m_outboundSipSubscriptionsInvariant);
            ResetRawValue(m_outboundSipSubscriptionsEstablishing);
            ResetRawValue(m_outboundSipSubscriptionsStopping);
            ResetRawValue(m_outboundSubscriptionRegistrations);
            ResetRawValue(m_inboundSipSubscriptions);
            ResetRawValue(m_inboundRequestsRate);
            ResetRawValue(m_outboundRequestsRate);
            ResetRawValue(m_highPriorityTasks);
            ResetRawValue(m_lowPriorityTasks);
            ResetRawValue(m_outboundSipSubscriptionsNotificationQueue);
            ResetRawValue(m_outboundSipSubscriptionsNotifications);
        }

        private void ResetRawValue(PerformanceCounter a_counter)
        {
            try
            {
                // A counter that was never created is skipped.
                if (a_counter == null) return;

                a_counter.RawValue = 0;
            }
            catch (Exception exc)
            {
                Log.Common.ERROR(exc);
            }
        }

        /// <summary>
        /// The Inc methods pass the count straight to IncrementBy. A negative count lowers the
        /// value, so one method serves for counting both up and down.
        /// </summary>
        public void IncXPhoneChatSessionCount(long a_count) { IncSafe(m_xphoneChatSessions, a_count); }
        public void IncSipChatSessionCount(long a_count) { IncSafe(m_sipChatSessions, a_count); }

        public void IncOutgoingSipDialogsInStateOpening(long a_count) { IncSafe(m_outgoingSipDialogsInOpeningState, a_count); }

        public void IncOutboundPresenceSipSubscriptionsTotal(long a_count) { IncSafe(m_outboundSipSubscriptionsTotal, a_count); }
        /// <summary>
        /// The only Set method. It replaces the total with an absolute value instead of adding to
        /// it.
        /// </summary>
        public void SetOutboundPresenceSipSubscriptionsTotal(long a_count) { SetSafe(m_outboundSipSubscriptionsTotal, a_count); }
        public void IncOutboundPresenceSipSubscriptionsFailed(long a_count) { IncSafe(m_outboundSipSubscriptionsFailed, a_count); }
        public void IncOutboundPresenceSipSubscriptionsRunning(long a_count) { IncSafe(m_outboundSipSubscriptionsRunning, a_count); }
        public void IncOutboundPresenceSipSubscriptionsInvariant(long a_count) { IncSafe(m_outboundSipSubscriptionsInvariant, a_count); }
        public void IncOutboundPresenceSipSubscriptionsEstablishing(long a_count) { IncSafe(m_outboundSipSubscriptionsEstablishing, a_count); }
        public void IncOutboundPresenceSipSubscriptionsStopping(long a_count) { IncSafe(m_outboundSipSubscriptionsStopping, a_count); }
        public void IncOutboundPresenceRegistrations(long a_count) { IncSafe(m_outboundSubscriptionRegistrations, a_count); }
        public void IncInboundPresenceSipSubscriptions(long a_count) { IncSafe(m_inboundSipSubscriptions, a_count); }

        /// <summary>
        /// These two feed RateOfCountsPerSecond64 counters. What monitoring shows is the per-second
        /// change between samples, not the accumulated count.
        /// </summary>
        public void IncInboundRequestsRate(long a_count) { IncSafe(m_inboundRequestsRate, a_count); }
        public void IncOutboundRequestsRate(long a_count) { IncSafe(m_outboundRequestsRate, a_count); }
        public void IncHighPriorityTasks(long a_count) { IncSafe(m_highPriorityTasks, a_count); }
        public void IncLowPriorityTasks(long a_count) { IncSafe(m_lowPriorityTasks, a_count); }

        /// <summary>
        /// Moves the queue-length gauge by the signed count, but feeds the per-second counter only
        /// for positive counts. +3 adds 3 to both, while -2 lowers the queue by 2 and leaves the
        /// rate counter alone, so only arrivals show up in the rate.
        /// </summary>
        public void IncOutboundSubscriptionNotifications(long a_count) 
        {
            IncSafe(m_outboundSipSubscriptionsNotificationQueue, a_count);  

            if (a_count > 0)
                IncSafe(m_outboundSipSubscriptionsNotifications, a_count);
        }

        private void IncSafe(PerformanceCounter a_counter, long a_count)
        {
            try
            {
                // The null-conditional skips a counter that was never created. Exceptions from the
                // counter API are logged, not rethrown.
                a_counter?.IncrementBy(a_count);
            }
            catch (Exception exc)
            {
                Log.Common.ERROR(exc);
            }
        }

        private void SetSafe(PerformanceCounter a_counter, long a_count)
        {
            try
            {
                if (a_counter != null)
                {
                    a_counter.RawValue = a_count;
                }
            }
            catch (Exception exc)
            {
                Log.Common.ERROR(exc);
            }
        }
    }
}
