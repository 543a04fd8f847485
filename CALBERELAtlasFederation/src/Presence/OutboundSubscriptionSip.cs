/*
 * Runs one outbound SIP presence subscription. Subscribe builds a SUBSCRIBE under m_lock and sends
 * it in a non-INVITE transaction, and OnResponse handles the final response or timeout. A 2xx
 * stores the dialog data (remote tag, Contact target, route set, granted expiry) and arms a
 * one-shot timer for the refresh; a refusal or timeout goes through Deactivate, which may arm the
 * timer for a retry. HandleNotify answers NOTIFYs, passes the parsed presence to the subscription
 * and, on "terminated", resets the dialog and schedules a new attempt. Unsubscribe and Close set
 * m_closed, after which nothing is scheduled again, and SetState keeps one performance counter per
 * state in step.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Log;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Presence
{
    /// <summary>
    /// The SIP side of an outbound presence subscription (RFC 6665 subscriber): SUBSCRIBE, refresh before expiry,
    /// unsubscribe (Expires: 0), and the partner's NOTIFYs.
    /// </summary>
    internal class OutboundSubscriptionSip
    {
        /// <summary>Where the subscription stands; each state has its performance counter.</summary>
        private enum SubscriptionState { Idle, Establishing, Running, Failed, Invariant, Stopping }

        /// <summary>Expiry asked for in each SUBSCRIBE (seconds).</summary>
        internal const int RequestedExpiry = 3600;
        /// <summary>Delay before a failed or terminated subscription is tried again (seconds).</summary>
        internal const int RetryInterval = 120;

        private readonly PresenceManager m_presenceManager;
        private readonly object m_lock = new object();
        /// <summary>
        /// The same local tag is used in the From header of every SUBSCRIBE for the object's
        /// lifetime.
        /// </summary>
        private readonly string m_localTag = CallProperties.CreateNewTag();
        /// <summary>
        /// Increased under m_lock for each request and never reset, even when a retry starts a new
        /// dialog.
        /// </summary>
        private int m_cseq;
        /// <summary>
        /// Null until a 2xx or NOTIFY supplies it; it is cleared on retry or termination so the
        /// next SUBSCRIBE opens a new dialog.
        /// </summary>
        private string m_remoteTag;
        private SIPURI m_remoteTarget;
        /// <summary>
        /// Taken from the Record-Route of the first 2xx, reversed; null again after a retry or
        /// termination.
        /// </summary>
        private SIPRouteSet m_routeSet;
        /// <summary>
        /// Starts at RequestedExpiry and is replaced by the granted or Min-Expires value; refreshes
        /// request it again.
        /// </summary>
        private int m_expiry = RequestedExpiry;
        /// <summary>
        /// One-shot timer; Schedule disposes the previous one, so at most one refresh or retry is
        /// pending.
        /// </summary>
        private Timer m_timer;
        /// <summary>
        /// Once set, Subscribe returns early and Schedule arms nothing.
        /// </summary>
        private bool m_closed;
        /// <summary>
        /// Created only by Unsubscribe; completed by the response to Expires 0 or by a terminating
        /// NOTIFY.
        /// </summary>
        private TaskCompletionSource<bool> m_unsubscribed;
        private SubscriptionState m_state = SubscriptionState.Idle;

        public OutboundSubscriptionSip(OutboundSubscription a_subscription, SIPURI a_observingUser, PresenceManager a_presenceManager)
        {
            Subscription = a_subscription;
            ObservingUser = a_observingUser;
            m_presenceManager = a_presenceManager;
            CallId = CallProperties.CreateNewCallId();
            // Copied so that changing the scheme to sips leaves ObservedUser unchanged.
            m_remoteTarget = a_subscription.ObservedUser.CopyOf();
            m_remoteTarget.Scheme = SIPSchemesEnum.sips;
        }

        public OutboundSubscription Subscription { get; }
        public SIPURI ObservingUser { get; }
        public string CallId { get; }
        public bool IsActive { get; private set; }

        /// <summary>When to refresh a subscription granted for a_expiry seconds: before the end, by a tenth or at least 30 s.</summary>
        internal static int GetRefreshDelaySeconds(int a_expiry)
        {
            // 3600 gives 3600 - max(30, 360) = 3240. 200 gives 200 - 30 = 170. 20 gives -10,
            // raised to 1, as is 0.
            return Math.Max(1, a_expiry - Math.Max(30, a_expiry / 10));
        }

        /// <summary>The expiry a response grants: its Expires header, else the one asked for.</summary>
        internal static int GetGrantedExpiry(SIPResponse a_response, int a_requested)
        {
            // A negative Expires falls back to the requested value. An Expires of 0 is kept, which
            // makes the next refresh run after 1 second.
            return a_response.Header.Expires >= 0 ? a_response.Header.Expires : a_requested;
        }

        public void Subscribe()
        {
            lock (m_lock)
            {
                if (m_closed)
                {
                    return;
                }
            }
            // A refresh of an active subscription stays Running; a first attempt or a retry counts
            // as Establishing.
            SetState(IsActive ? SubscriptionState.Running : SubscriptionState.Establishing);
            Send(m_expiry);
        }

        /// <summary>Moves the subscription to a_state, keeping the performance counters of the states in step.</summary>
        private void SetState(SubscriptionState a_state)
        {
            SubscriptionState old;
            lock (m_lock)
            {
                // The old state is read and the new one written under the lock, so two threads
                // cannot count the same transition twice.
                old = m_state;
                m_state = a_state;
            }
            if (old != a_state)
            {
                // Idle has no counter, so moving to or from Idle changes only the other state's
                // counter.
                Count(old, -1);
                Count(a_state, 1);
            }
        }

        private static void Count(SubscriptionState a_state, long a_count)
        {
            var counters = PerformanceCounterServices.Instance;
            switch (a_state)
            {
                case SubscriptionState.Establishing: counters.IncOutboundPresenceSipSubscriptionsEstablishing(a_count); break;
                case SubscriptionState.Running: counters.IncOutboundPresenceSipSubscriptionsRunning(a_count); break;
                case SubscriptionState.Failed: counters.IncOutboundPresenceSipSubscriptionsFailed(a_count); break;
                case SubscriptionState.Invariant: counters.IncOutboundPresenceSipSubscriptionsInvariant(a_count); break;
                case SubscriptionState.Stopping: counters.IncOutboundPresenceSipSubscriptionsStopping(a_count); break;
            }
        }

        /// <summary>Ends the subscription (SUBSCRIBE with Expires: 0); the task ends with the partner's answer or a time-out.</summary>
        public Task<bool> Unsubscribe()
        {
            lock (m_lock)
            {
                if (m_closed)
                {
                    // A repeated call gets the same task. After a Close without Unsubscribe it
                    // gets a completed true task.
                    return m_unsubscribed?.Task ?? Task.FromResult(true);
                }
                m_closed = true;
                // Cancels a pending refresh or retry, so no further SUBSCRIBE with a positive
                // expiry follows.
                StopTimer();
                m_unsubscribed = new TaskCompletionSource<bool>();
                // An inactive subscription has nothing to end, so the task completes true without
                // sending.
                if (!IsActive)
                {
                    m_unsubscribed.TrySetResult(true);
                }
            }
            if (m_unsubscribed.Task.IsCompleted)
            {
                SetState(SubscriptionState.Idle);
                return m_unsubscribed.Task;
            }
            SetState(SubscriptionState.Stopping);
            // The Expires 0 request; OnResponse recognises a_expiry 0 and completes
            // m_unsubscribed.
            Send(0);
            return m_unsubscribed.Task;
        }

        public void Close()
        {
            lock (m_lock)
            {
                m_closed = true;
                StopTimer();
            }
            // Close sends no request; it only stops the timer and resets the state.
            SetState(SubscriptionState.Idle);
        }

        private void Send(int a_expiry)
        {
            SIPRequest request;
            try
            {
                request = CreateSubscribeRequest(a_expiry);
            }
            catch (Exception exc)
            {
                Log.Presence.ERROR(() => $"Creating SUBSCRIBE failed\r\nException: {exc}");
                // A failure to build the request is retried after RetryInterval instead of being
                // thrown to the caller.
                ScheduleRetry(RetryInterval);
                return;
            }
            var transaction = m_presenceManager.SipTransport.CreateNonInviteTransaction(request, null, request.LocalSIPEndPoint, null);
            // Final responses and timeouts both reach OnResponse, a timeout passing null. The
            // captured a_expiry tells OnResponse whether this was the unsubscribe.
            transaction.NonInviteTransactionFinalResponseReceived += (SIPTransactionResponseReceivedDelegate)((a_local, a_remote, a_tx, a_response) => OnResponse(a_expiry, a_response));
            transaction.NonInviteTransactionTimedOut += (SIPTransactionTimedOutDelegate)(a_tx => OnResponse(a_expiry, null));
            PresenceManager.Trace(this, () => $"Sending SUBSCRIBE, expires {a_expiry}.", ATLogLevel.DEBUG);
            transaction.SendReliableRequest();
        }

        private SIPRequest CreateSubscribeRequest(int a_expiry)
        {
            lock (m_lock)
            {
                // Under the lock, so the CSeq increment and the dialog fields are read
                // consistently with the writes in OnResponse and HandleNotify.
                m_cseq++;
                var request = new SIPRequest(SIPMethodsEnum.SUBSCRIBE, m_remoteTarget);
                var from = new SIPFromHeader(null, ObservingUser, m_localTag);
                // With m_remoteTag null the To header has no tag, which starts a new dialog.
                var to = new SIPToHeader(null, Subscription.ObservedUser, m_remoteTag);
                request.Header = new SIPHeader(from, to, m_cseq, CallId) { CSeqMethod = SIPMethodsEnum.SUBSCRIBE };
                if (m_routeSet != null)
                {
                    request.Header.Routes = m_routeSet;
                }
                // Asks the transport for its default TLS endpoint; when there is none, the request
                // goes out without a Contact.
                SIPEndPoint local = m_presenceManager.SipTransport.GetDefaultSIPEndPoint(new SIPEndPoint(SIPProtocolsEnum.tls, new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0)));
                request.LocalSIPEndPoint = local;
                if (local != null)
                {
                    var contact = new SIPURI(ObservingUser.User, local.Address + ":" + local.Port, null, SIPSchemesEnum.sips);
                    request.Header.Contact.Add(new SIPContactHeader(null, contact));
                }
                // The Event header is the presence package name in lower case.
                request.Header.Event = SIPEventPackage.Presence.ToString().ToLowerInvariant();
                request.Header.Accept = FederationMimeTypes.PRESENCE_SUBSCRIBE_PIDF_CONTENT_TYPE;
                request.Header.Expires = a_expiry;
                return request;
            }
        }

        private void OnResponse(int a_expiry, SIPResponse a_response)
        {
            // Any final response or timeout ends the unsubscribe. The task is true only for a
            // response below 300, and no retry follows.
            if (a_expiry == 0)
            {
                IsActive = false;
                SetState(SubscriptionState.Idle);
                m_unsubscribed?.TrySetResult(a_response != null && a_response.StatusCode < 300);
                return;
            }

            if (a_response == null)
            {
                PresenceManager.Trace(this, () => "SUBSCRIBE timed out.", ATLogLevel.DEBUG);
                Deactivate(RetryInterval);
                return;
            }

            if (a_response.StatusCode >= 200 && a_response.StatusCode < 300)
            {
                lock (m_lock)
                {
                    // A response without a To tag keeps the tag already known.
                    m_remoteTag = a_response.Header.To?.ToTag ?? m_remoteTag;
                    var contact = a_response.Header.Contact?.FirstOrDefault()?.ContactURI;
                    if (contact != null)
                    {
                        m_remoteTarget = contact;
                    }
                    if (a_response.Header.RecordRoutes != null && a_response.Header.RecordRoutes.Length > 0 && m_routeSet == null)
                    {
                        m_routeSet = a_response.Header.RecordRoutes.Reversed();
                    }
                    // Remembered, so later refreshes request the granted value.
                    m_expiry = GetGrantedExpiry(a_response, a_expiry);
                    IsActive = true;
                }
                SetState(SubscriptionState.Running);
                PresenceManager.Trace(this, () => $"Subscription accepted, expires {m_expiry}.", ATLogLevel.DEBUG);
                // A grant of 3600 s refreshes after 3240 s; after Close the refresh is never
                // armed.
                Schedule(GetRefreshDelaySeconds(m_expiry), Subscribe);
            }
            else if (a_response.Status == SIPResponseStatusCodesEnum.IntervalTooBrief && a_response.Header.MinExpires > 0)
            {
                m_expiry = a_response.Header.MinExpires;
                Subscribe();
            }
            else
            {
                PresenceManager.Trace(this, () => $"Subscription refused: {a_response.StatusCode} {a_response.ReasonPhrase}.", ATLogLevel.DEBUG);
                Deactivate(RetryInterval);
            }
        }

        /// <summary>Answers a NOTIFY of this subscription and passes its presence document on.</summary>
        public void HandleNotify(SIPRequest a_request)
        {
            // Answered with 200 before the body is read, so an unreadable document is still
            // acknowledged.
            m_presenceManager.SipTransport.SendResponse(SIPTransport.GetResponse(a_request, SIPResponseStatusCodesEnum.Ok, null));

            lock (m_lock)
            {
                // A NOTIFY can arrive before the 2xx; its From tag is the partner's dialog tag.
                if (m_remoteTag == null)
                {
                    m_remoteTag = a_request.Header.From?.FromTag;
                }
            }

            // A missing header counts as empty, so it is never treated as "terminated".
            string state = a_request.Header.SubscriptionState ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(a_request.Body))
            {
                try
                {
                    // The presence state is built in the subscribing user's culture, with the
                    // partner's User-Agent.
                    CultureInfo culture = UserManagerServices.GetUserCulture(Subscription.XPhoneUserGuid);
                    var presence = SIPEventPresence.Parse(a_request.Body);
                    Subscription.RaiseNotification(presence.GetPresenceState(culture, a_request.Header.UserAgent));
                }
                catch (Exception exc)
                {
                    // Parse errors are logged and not rethrown, so the terminated handling below
                    // still runs.
                    Log.Presence.ERROR(() => $"Presence document of NOTIFY not readable\r\nException: {exc}");
                }
            }

            if (state.StartsWith("terminated", StringComparison.OrdinalIgnoreCase))
            {
                IsActive = false;
                // "terminated;reason=timeout" gives 0, so a new SUBSCRIBE is scheduled at once.
                int retryAfter = GetRetryAfter(state);
                lock (m_lock)
                {
                    if (m_closed)
                    {
                        // While unsubscribing, the partner's termination completes the pending
                        // task as true and no retry is scheduled.
                        m_unsubscribed?.TrySetResult(true);
                        return;
                    }
                    // Resets the dialog, so the next SUBSCRIBE goes to the observed user's address
                    // again rather than to the last Contact.
                    m_remoteTag = null;
                    m_routeSet = null;
                    m_remoteTarget = Subscription.ObservedUser.CopyOf();
                    m_remoteTarget.Scheme = SIPSchemesEnum.sips;
                }
                PresenceManager.Trace(this, () => $"Subscription terminated by the partner: {state}.", ATLogLevel.DEBUG);
                Deactivate(retryAfter);
            }
        }

        /// <summary>Seconds to wait before subscribing again after "terminated": retry-after, else immediately for
        /// deactivated/timeout, else <see cref="RetryInterval"/>; -1 for rejected/noresource (no retry).</summary>
        internal static int GetRetryAfter(string a_subscriptionState)
        {
            // Splits the parameters after the first ";" at "=". Names are trimmed and lower-cased
            // and values trimmed; a parameter named twice makes ToDictionary throw.
            var parameters = a_subscriptionState.Split(';').Skip(1).Select(p => p.Split('=')).ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p.Length > 1 ? p[1].Trim() : string.Empty);
            // "terminated;reason=deactivated;retry-after=60" gives 60, because retry-after takes
            // priority over the reason. A non-numeric retry-after falls through to the reason.
            if (parameters.TryGetValue("retry-after", out string value) && int.TryParse(value, out int seconds))
            {
                return seconds;
            }
            parameters.TryGetValue("reason", out string reason);
            // Reason values are not lower-cased, so "Timeout" matches no case and gives
            // RetryInterval.
            switch (reason)
            {
                case "deactivated":
                case "timeout":
                    return 0;
                case "rejected":
                case "noresource":
                case "invariant":
                    // Negative means no retry; Deactivate then reports Invariant.
                    return -1;
                default:
                    // No reason, or an unknown one, waits RetryInterval (120 s).
                    return RetryInterval;
            }
        }

        private void Deactivate(int a_retryAfterSeconds)
        {
            IsActive = false;
            // Zero or more seconds gives Failed plus a retry. A negative value gives Invariant,
            // and nothing is sent until Subscribe is called again.
            SetState(a_retryAfterSeconds >= 0 ? SubscriptionState.Failed : SubscriptionState.Invariant);
            // The subscription is told of the deactivation whether or not a retry follows.
            Subscription.RaiseEventDeactivated();
            if (a_retryAfterSeconds >= 0)
            {
                ScheduleRetry(a_retryAfterSeconds);
            }
        }

        private void ScheduleRetry(int a_seconds)
        {
            lock (m_lock)
            {
                // Clears the dialog so the retry starts a new one; m_remoteTarget keeps the last
                // Contact.
                m_remoteTag = null;
                m_routeSet = null;
            }
            Schedule(a_seconds, Subscribe);
        }

        private void Schedule(int a_seconds, System.Action a_action)
        {
            lock (m_lock)
            {
                // After Close or Unsubscribe nothing more is scheduled.
                if (m_closed)
                {
                    return;
                }
                StopTimer();
                // A one-shot timer, since the period is infinite. Exceptions are caught because an
                // unhandled exception in a timer callback ends the process.
                m_timer = new Timer(_ =>
                {
                    try
                    {
                        a_action();
                    }
                    catch (Exception exc)
                    {
                        Log.Presence.ERROR(() => $"Outbound subscription {CallId} failed\r\nException: {exc}");
                    }
                }, null, TimeSpan.FromSeconds(a_seconds), Timeout.InfiniteTimeSpan);
            }
        }

        private void StopTimer()
        {
            // Callers hold m_lock. Dispose does not wait for a callback that is already running.
            m_timer?.Dispose();
            m_timer = null;
        }
    }
}
