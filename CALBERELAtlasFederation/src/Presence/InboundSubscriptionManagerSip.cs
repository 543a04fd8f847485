/*
 * Accepts inbound SIP SUBSCRIBE requests for presence, checks them on the caller's thread, then
 * queues the accepted ones onto a low-priority worker factory that creates new subscriptions or
 * renews existing dialogs. Live subscriptions sit in two concurrent maps, call id to subscription
 * and user id to call id list, which are always changed together under a lock on the user map;
 * that lock also guards the list of terminating tasks. Start must run before requests are queued.
 * Stop cancels the token, waits for queued subscribes counted in m_nbWaitingSubscribes to drain
 * through a TaskCompletionSource, then terminates every subscription and disposes the token
 * source. New subscriptions are also registered with an InboundSubscriptionsManager, which is told
 * to stop them when they are removed or lose a duplicate race.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Config;
using CALBEREL.Atlas.Federation;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Log;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Presence
{
    /// <summary>
    /// Owns the local bookkeeping of SIP presence subscriptions; creation and renewal logic lives
    /// in InboundSubscriptionSip, which calls back into RemoveSubscription.
    /// </summary>
    internal class InboundSubscriptionManagerSip
    {
        /// <summary>
        /// Smallest non-zero Expires, in seconds, accepted on a SUBSCRIBE; values from 1 to 59 are
        /// refused with Interval Too Brief and this value is returned as Min-Expires.
        /// </summary>
        const int MIN_SUBSCRIPTION_EXPIRY = 60;

        readonly InboundSubscriptionsManager m_inboundSubscriptionsManager;
        /// <summary>
        /// Keyed by the SIP Call-ID; a refresh carrying a To tag is matched to its dialog only
        /// through this map.
        /// </summary>
        readonly ConcurrentDictionary<string, InboundSubscriptionSip> m_callIdToSubscription
               = new ConcurrentDictionary<string, InboundSubscriptionSip>();
        /// <summary>
        /// The lists are mutated in place, so every read or write of a list must hold the lock on
        /// this dictionary, as the add, remove and terminate paths do.
        /// </summary>
        readonly ConcurrentDictionary<ATGuid, List<string>> m_xphoneUserIdToCallId
               = new ConcurrentDictionary<ATGuid, List<string>>();

        /// <summary>
        /// Null before Start and after Stop has finished; null or cancelled means
        /// AddSubscribeRequest drops new requests.
        /// </summary>
        CancellationTokenSource m_stopTokenSource = null;
        /// <summary>
        /// Every HandleSubscribe call is queued through this factory, which is bound to the stop
        /// token and the low-priority federation scheduler.
        /// </summary>
        TaskFactory m_workerFactory = null;  // only initialized on start
        /// <summary>
        /// Tasks returned by Terminate; pruned at most once a minute by
        /// CheckTerminatingSubscriptions and awaited all at once in TerminateAllSubscriptions.
        /// </summary>
        readonly List<Task> m_terminatingSubscriptions = new List<Task>();
        /// <summary>
        /// Compared against DateTime.UtcNow; MinValue makes the first check prune at once.
        /// </summary>
        DateTime m_nextTerminatingSubscriptionsCheck = DateTime.MinValue;

        readonly object m_workerLock = new object();
        /// <summary>
        /// Queued HandleSubscribe tasks not yet finished; incremented when queuing and decremented
        /// in their continuation, both under m_workerLock.
        /// </summary>
        int m_nbWaitingSubscribes = 0;
        /// <summary>
        /// Completed by the continuation that brings m_nbWaitingSubscribes to zero after
        /// cancellation, which lets a pending Stop continue.
        /// </summary>
        TaskCompletionSource<bool> m_lastSubscribeDoneAfterStop = null;

        /// <summary>
        /// Cached so that repeated Stop calls during one shutdown return the same task; Start
        /// resets it to null.
        /// </summary>
        Task m_stopTask = null;
        readonly PresenceManager m_stateMachine;

        public InboundSubscriptionManagerSip(PresenceManager a_stateMachine
                                           , InboundSubscriptionsManager a_inboundSubscriptionsManager)
        {
            m_stateMachine = a_stateMachine;
            m_inboundSubscriptionsManager = a_inboundSubscriptionsManager;
        }

        /// <summary>
        /// Resets the counter and creates a fresh token source and factory; AddSubscribeRequest
        /// depends on both, so requests before Start are discarded.
        /// </summary>
        public void Start()
        {
            lock (m_workerLock)
            {
                m_nbWaitingSubscribes = 0;
                m_lastSubscribeDoneAfterStop = new TaskCompletionSource<bool>();
                m_stopTokenSource = new CancellationTokenSource();
                m_stopTask = null;
                m_workerFactory = new TaskFactory(m_stopTokenSource.Token
                                      , TaskCreationOptions.HideScheduler
                                      , TaskContinuationOptions.HideScheduler
                                      , FederationTaskScheduler.Instance.LowPrio);
            }
        }

        /// <summary>
        /// Returns a completed task when not started or already stopped, and the running stop task
        /// when a stop is in progress. a_restart picks the termination reason, DueToReconnect when
        /// true and ShuttingServerDown when false.
        /// </summary>
        public Task Stop(bool a_restart = true)
        {
            lock (m_workerLock)
            {
                if (m_stopTokenSource == null)
                    return Task.CompletedTask;

                if (m_stopTask != null)
                    return m_stopTask;

                Log.Presence.TRACE(() => $"InboundSubscriptionManager stopping.");
                // The new completion source is set up before Cancel, and both happen under
                // m_workerLock, so any continuation that later sees cancellation with a zero count
                // completes this source and no older one.
                m_lastSubscribeDoneAfterStop = new TaskCompletionSource<bool>();
                m_stopTokenSource.Cancel();

                // With nothing queued no continuation will ever complete
                // m_lastSubscribeDoneAfterStop, so termination starts directly instead of waiting
                // on it.
                if (m_nbWaitingSubscribes == 0)
                {
                    m_stopTask = Task.Factory.StartNew(() =>
                    {
                        this.TerminateAllSubscriptions(a_restart);
                        // Disposing and clearing the source under the lock makes later Stop calls
                        // return at once and makes AddSubscribeRequest discard requests until the
                        // next Start.
                        lock (m_workerLock)
                        {
                            m_stopTokenSource?.Dispose();
                            m_stopTokenSource = null;
                        }
                        Log.Presence.TRACE(() => $"InboundSubscriptionManager successfully stopped.");
                    }
                      , CancellationToken.None
                      , TaskCreationOptions.HideScheduler
                      , FederationTaskScheduler.Instance.LowPrio);
                }
                else
                {
                    // Termination waits until the last queued subscribe has finished, so it does
                    // not race a subscription still being added to the maps.
                    m_stopTask = m_lastSubscribeDoneAfterStop.Task
                                                             .ContinueWith(a_task =>
                                                             {
                                                                 this.TerminateAllSubscriptions(a_restart);
                                                                 lock (m_workerLock)
                                                                 {
                                                                     m_stopTokenSource?.Dispose();
                                                                     m_stopTokenSource = null;
                                                                 }
                                                                 Log.Presence.TRACE(() => $"InboundSubscriptionManager successfully stopped.");
                                                             }
                                                              , CancellationToken.None
                                                              , TaskContinuationOptions.HideScheduler
                                                              , FederationTaskScheduler.Instance.LowPrio);
                }

                return m_stopTask;
            }
        }

        /// <summary>
        /// Opens a fresh enumerator on each pass and removes only the first entry it sees,
        /// repeating until the map is empty, so entries are never removed while the same enumerator
        /// keeps walking. count is taken on entry and is what the trace reports.
        /// </summary>
        void TerminateAllSubscriptions(bool a_restart = true)
        {
            var sw = new Stopwatch();
            sw.Start();

            int count = this.m_callIdToSubscription.Count;
            while (true)
            {
                using (var enumerator = this.m_callIdToSubscription.GetEnumerator())
                {
                    if (!enumerator.MoveNext())
                        break;

                    // Removal goes through the shared helper so the performance counter and the
                    // user map stay in step; if another thread removed that key first the helper
                    // returns false and the loop simply starts a new pass.
                    if (RemoveSubscriptionFromContainersSync(enumerator.Current.Key, out InboundSubscriptionSip subscriptionSip))
                    {
                        lock (m_xphoneUserIdToCallId)
                        {
                            m_terminatingSubscriptions.Add(subscriptionSip.Terminate(a_restart
                                                                                   ? InboundSubscriptionSip.TerminationReason.DueToReconnect
                                                                                   : InboundSubscriptionSip.TerminationReason.ShuttingServerDown));
                        }
                    }
                }
            }

            // Also waits on any tasks still listed from earlier TerminateSubscription calls.
            Task.WaitAll(this.m_terminatingSubscriptions.ToArray());

            sw.Stop();
            Log.Presence.TRACE(() => $"InboundSubscriptionManagerSip terminated {count} subscriptions within {sw.Elapsed.TotalSeconds:F3} seconds.");

            // The final clear under the shared lock empties the task list and both maps before the
            // token source is disposed by Stop.
            lock (m_xphoneUserIdToCallId)
            {
                m_terminatingSubscriptions.Clear();
                m_callIdToSubscription.Clear();
                m_xphoneUserIdToCallId.Clear();
            }
        }

        /// <summary>
        /// Runs on the caller's thread and answers every failed check itself; only a request that
        /// passes all checks is queued, in this order: method, default expiry, event package,
        /// interval, Contact, remote domain, local domain, federation partner.
        /// </summary>
        public void AddSubscribeRequest(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteEndPoint, SIPRequest a_request)
        {
            try
            {
                // Anything other than SUBSCRIBE gets 405 Method Not Allowed, sent without the
                // verification header that SendResponse adds.
                if (!a_request.IsSubscribe())
                {
                    SIPResponse subscriberErrorResponse = SIPTransport.GetResponse(a_request, SIPResponseStatusCodesEnum.MethodNotAllowed, "Subscribe requests only");
                    m_stateMachine.SipTransport.SendResponse(subscriberErrorResponse);
                    return;
                }

                // An initial subscribe (no To tag) with Expires -1 gets the configured default, so
                // the interval check below and Subscribe see that value.
                if (a_request.Header.To.ToTag == null && a_request.Header.Expires == -1)
                {
                    a_request.Header.Expires = AtlasConfig.SubscriptionsExpiryInbound;
                }

                // The Event header must equal the presence package name, compared
                // case-insensitively; anything else gets Bad Event.
                if (!string.Equals(a_request.Header.Event, SIPEventPackage.Presence.ToString(), StringComparison.CurrentCultureIgnoreCase))
                {
                    this.SendResponse(a_request, SIPResponseStatusCodesEnum.BadEvent);
                    PresenceManager.Trace(a_request.Header.To.ToURI
                                        , a_request.Header.From.FromURI
                                        , () => "Inbound subscription request failed, event package " + a_request.Header.Event + " is not supported.");
                    return;
                }

                // Example: Expires 30 gets 423 with Min-Expires 60; Expires 0 (an unsubscribe) and
                // 60 pass.
                if (WasRejectedAsIntervalToBrief(a_request))
                {
                    this.SendResponse(a_request
                                    , SIPResponseStatusCodesEnum.IntervalTooBrief
                                    , null
                                    , a_response => a_response.Header.MinExpires = MIN_SUBSCRIPTION_EXPIRY);
                    PresenceManager.Trace(a_request.Header.To.ToURI
                                        , a_request.Header.From.FromURI
                                        , () => $"Inbound subscription request failed, interval too brief {a_request.Header.Expires}.");
                    return;
                }

                if (WasRejectedDueToNoContactHeader(a_request))
                {
                    this.SendResponse(a_request, SIPResponseStatusCodesEnum.BadRequest, "Missing Contact header");
                    PresenceManager.Trace(a_request.Header.To.ToURI
                                        , a_request.Header.From.FromURI
                                        , () => "Inbound subscription request failed, no Contact header.");
                    return;
                }

                // The From domain must be one of the configured remote domains, otherwise 403
                // Forbidden.
                if (!m_stateMachine.Configuration.IsRemoteDomainValid(a_request.Header?.From?.FromURI))
                {
                    PresenceManager.Trace(a_request.Header.To.ToURI
                                        , a_request.Header.From?.FromURI
                                        , () => "Inbound subscription request failed, no matching domain found.");
                    this.SendResponse(a_request, SIPResponseStatusCodesEnum.Forbidden, "Domain not serviced");
                    return;
                }

                // The To URI must be in the local domain, otherwise 404 naming the host.
                if (a_request.Header?.To?.ToURI.MatchXPhoneDomain() != true)
                {
                    PresenceManager.Trace(a_request.Header.To.ToURI
                                        , a_request.Header.From?.FromURI
                                        , () => "Inbound subscription request failed, domain not serviced.");
                    this.SendResponse(a_request, SIPResponseStatusCodesEnum.NotFound, "Domain " + a_request.Header?.To?.ToURI.Host + " not serviced");
                    return;
                }

                // The From URI must be a valid federation partner; a failure is traced as
                // belonging to a local user and answered with 404.
                if (a_request.Header?.From?.FromURI.IsValidFederationPartner() != true)
                {
                    PresenceManager.Trace(a_request.Header.To.ToURI
                                        , a_request.Header.From?.FromURI
                                        , () => $"Inbound subscription request failed, Uri '{a_request.Header?.From?.FromURI}' belongs to a XPhone User.");
                    this.SendResponse(a_request, SIPResponseStatusCodesEnum.NotFound, "Requested resource does not exist");
                    return;
                }

                // The stop check and the counter increment are atomic with respect to Stop;
                // otherwise a request could be counted after Stop had decided nothing was waiting,
                // and termination would race it.
                lock (m_workerLock)
                {
                    if (m_stopTokenSource == null || m_stopTokenSource.IsCancellationRequested)
                        return;  // discard/ignore subscribe during shutdown

                    m_nbWaitingSubscribes++;
                    // Started with CancellationToken.None so an item already queued still runs
                    // after Stop; the continuation uses the default scheduler and runs whatever
                    // the outcome, so the counter is always decremented.
                    m_workerFactory.StartNew(() => HandleSubscribe(a_request, a_remoteEndPoint, a_localSipEndPoint)
                                           , CancellationToken.None
                                           , TaskCreationOptions.HideScheduler
                                           , FederationTaskScheduler.Instance.LowPrio)
                                    .ContinueWith(a_prevTask =>
                                    {
                                        lock (m_workerLock)
                                        {
                                            // Once cancellation is requested and this was the last
                                            // queued subscribe, completing the source releases the
                                            // waiting Stop continuation.
                                            m_nbWaitingSubscribes--;
                                            // last subscribe waiting to finish inside a Stop ==> inform it is done to continue with Stop
                                            if (m_stopTokenSource.IsCancellationRequested
                                                 && m_nbWaitingSubscribes == 0)
                                                m_lastSubscribeDoneAfterStop.SetResult(true);
                                        }
                                    }
                                     , CancellationToken.None
                                     , TaskContinuationOptions.None
                                     , TaskScheduler.Default);
                }
            }
            catch (Exception exc)
            {
                // Only logged; no SIP response is sent from this path.
                Log.Presence.ERROR(() => $"AddNotifierRequest for {a_remoteEndPoint} failed\r\nException: {exc.Message}");
            }
        }

        /// <summary>
        /// Runs on the worker factory. A request that waited so long in the queue that it has timed
        /// out is answered with Temporarily Unavailable instead of being processed; otherwise
        /// Subscribe is timed and the duration traced per user.
        /// </summary>
        void HandleSubscribe(SIPRequest a_request, SIPEndPoint a_remoteEndPoint, SIPEndPoint a_localEndPoint)
        {
            try
            {
                if (a_request.IsTimedOutNow())
                {
                    Log.Presence.ERROR(() => $"Inbound Subscribe dropped because of of {(DateTime.Now - a_request.Created).TotalSeconds:F0}s delay in queue.");
                    this.SendResponse(a_request, SIPResponseStatusCodesEnum.TemporarilyUnavailable, "Server overloaded, please try again shortly");
                    return;
                }

                DateTime beforeSubscribe = DateTime.Now;
                this.Subscribe(a_request, a_remoteEndPoint, a_localEndPoint);
                TimeSpan duration = DateTime.Now.Subtract(beforeSubscribe);

                var user = a_request.Header.To.ToURI.ToParameterlessString();
                PresenceManager.Trace(a_request.Header.To.ToURI, a_request.Header.From?.FromURI, () => $"Subscribe duration={duration.TotalMilliseconds}ms, user={user}.");
            }
            catch (Exception regExc)
            {
                Log.Presence.ERROR(() => "Exception in HandleSubscribe.\r\nException: " + regExc.Message);
            }
        }

        /// <summary>
        /// Stops the subscription in the manager first, then drops it from both maps; if its call
        /// id is already gone, the map removal returns false and nothing else changes.
        /// </summary>
        internal void RemoveSubscription(InboundSubscriptionSip a_subscriptionSip)
        {
            m_inboundSubscriptionsManager.StopSubscription(a_subscriptionSip);
            bool removed = RemoveSubscriptionFromContainersSync(a_subscriptionSip.CallId, out InboundSubscriptionSip removedSipSubscription);
        }

        /// <summary>
        /// Must stay under the lock on m_xphoneUserIdToCallId, because the user's call id list is
        /// edited in place. Returns false when the call id is unknown; otherwise it decrements the
        /// counter and removes the call id from its user's list, dropping the user entry once that
        /// list is empty.
        /// </summary>
        bool RemoveSubscriptionFromContainersSync(string a_callId, out InboundSubscriptionSip a_removed)
        {
            a_removed = null;

            lock (m_xphoneUserIdToCallId)
            {
                // Pruning is piggybacked here because this runs under the lock that guards
                // m_terminatingSubscriptions.
                CheckTerminatingSubscriptions();
                if (!m_callIdToSubscription.TryRemove(a_callId, out InboundSubscriptionSip removedSubscription))
                    return false;

                PerformanceCounterServices.Instance.IncInboundPresenceSipSubscriptions(-1);

                a_removed = removedSubscription;
                if (m_xphoneUserIdToCallId.TryGetValue(a_removed.XPhoneUserId, out List<string> userCallIds))
                {
                    userCallIds.Remove(a_callId);

                    if (userCallIds.Count == 0)
                    {
                        m_xphoneUserIdToCallId.TryRemove(a_removed.XPhoneUserId, out List<string> removedUserCallIds);
                    }
                    else
                    {
                        m_xphoneUserIdToCallId.AddOrUpdate(key: a_removed.XPhoneUserId
                                                         , addValue: userCallIds
                                                         , updateValueFactory: (a_guid, a_list) => userCallIds);
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Caller must hold the lock on m_xphoneUserIdToCallId. Prunes at most once a minute: a
        /// call at t prunes and sets the next check to t+60s, a call at t+30s returns at once, a
        /// call at t+60s prunes again.
        /// </summary>
        void CheckTerminatingSubscriptions()
        {
            if (DateTime.UtcNow < m_nextTerminatingSubscriptionsCheck)
                return;

            m_nextTerminatingSubscriptionsCheck = DateTime.UtcNow + TimeSpan.FromMinutes(1);
            // Drops tasks already in a final state so the list does not grow without bound between
            // shutdowns.
            m_terminatingSubscriptions.RemoveAll(a_t => a_t.IsCompleted || a_t.IsCanceled || a_t.IsFaulted);
        }

        /// <summary>
        /// Removes the user entry first, then each of its call ids, terminating every subscription
        /// still present with the given reason; an unknown user is a no-op. The returned tasks join
        /// m_terminatingSubscriptions and are not awaited here.
        /// </summary>
        internal void TerminateSubscription(ATGuid a_xphoneUserId, InboundSubscriptionSip.TerminationReason a_reason)
        {
            lock (m_xphoneUserIdToCallId)
            {
                if (!m_xphoneUserIdToCallId.TryRemove(a_xphoneUserId, out List<string> userCallIds))
                    return;

                foreach (string callId in userCallIds)
                {
                    m_callIdToSubscription.TryRemove(callId, out InboundSubscriptionSip sub);
                    if (sub != null)
                    {
                        PerformanceCounterServices.Instance.IncInboundPresenceSipSubscriptions(-1);
                        m_terminatingSubscriptions.Add(sub.Terminate(a_reason));
                    }
                }
            }
        }

        bool WasRejectedAsIntervalToBrief(SIPRequest a_request)
        {
            // Expires 0 (unsubscribe) and -1 (absent) are excluded by the positive check, so only
            // 1 to 59 is rejected.
            return a_request.Header.Expires > 0 && a_request.Header.Expires < MIN_SUBSCRIPTION_EXPIRY;
        }

        bool WasRejectedDueToNoContactHeader(SIPRequest a_request)
        {
            // A SUBSCRIBE must carry at least one Contact; null and an empty list are treated
            // alike.
            return a_request.Header.Contact == null || a_request.Header.Contact.Count == 0;
        }

        /// <summary>
        /// A To tag marks a refresh, which is matched by Call-ID and renewed, or answered with 481
        /// when the dialog is unknown. Without a tag a new subscription is built after user,
        /// feature and license checks, then registered, stored and accepted. Any exception ends in
        /// a 500 response.
        /// </summary>
        void Subscribe(SIPRequest a_subscribeRequest, SIPEndPoint a_remoteEndPoint, SIPEndPoint a_localEndPoint)
        {
            try
            {
                string remoteUri = $"{a_subscribeRequest.Header.From.FromURI.ToString()}({a_subscribeRequest.Header.From.FromName})";
                // If a to tag is present a SUBSCRIBE to an existing subscription is occurring
                if (a_subscribeRequest.Header.To.ToTag != null)
                {
                    // This is an attempt to refresh an existing subscription.
                    if (m_callIdToSubscription.TryGetValue(a_subscribeRequest.Header.CallId, out InboundSubscriptionSip existingSubscription))
                    {
                        existingSubscription.Renew(a_subscribeRequest, a_remoteEndPoint, a_localEndPoint);
                    }
                    else
                    {
                        SendResponse(a_subscribeRequest, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, "Subscription dialog not found");
                        PresenceManager.Trace(a_subscribeRequest.Header.To.ToURI
                                            , a_subscribeRequest.Header.From.FromURI
                                            , () => $"Inbound subscription renewal failed, {SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist} Subscription dialog not found.");
                    }
                }
                else
                {
                    // Attempt to create a new subscription.
                    int expiry = a_subscribeRequest.Header.Expires;
                    // A new dialog with Expires 0 is answered 200 OK without creating any state.
                    if (expiry <= 0)
                    {
                        SendResponse(a_subscribeRequest, SIPResponseStatusCodesEnum.Ok);
                        return;
                    }

                    // The user, feature and license checks all answer with the same 404 reason
                    // text; only the trace tells them apart.
                    ATGuid? xphoneUserId = UserManagerServices.GetXPhoneUserId(a_subscribeRequest.Header.To.ToURI);
                    if (xphoneUserId == null)
                    {
                        SendResponse(a_subscribeRequest, SIPResponseStatusCodesEnum.NotFound, "Requested resource does not exist");
                        PresenceManager.Trace(a_subscribeRequest.Header.To.ToURI
                                            , a_subscribeRequest.Header.From.FromURI
                                            , () => "Inbound subscription request failed, requested user does not exist.");
                        return;
                    }
                    if (!FederationServices.Instance.IsFederationPresenceFunctionAvailable(xphoneUserId.Value))
                    {
                        SendResponse(a_subscribeRequest, SIPResponseStatusCodesEnum.NotFound, "Requested resource does not exist");
                        PresenceManager.Trace(a_subscribeRequest.Header.To.ToURI
                                            , a_subscribeRequest.Header.From.FromURI
                                            , () => "Inbound subscription request failed, federation function is not available.");
                        return;
                    }
                    if (!FederationLicenseManager.HasValidLicense(xphoneUserId.Value))
                    {
                        SendResponse(a_subscribeRequest, SIPResponseStatusCodesEnum.NotFound, "Requested resource does not exist");
                        PresenceManager.Trace(a_subscribeRequest.Header.To.ToURI
                                            , a_subscribeRequest.Header.From.FromURI
                                            , () => "Inbound subscription request failed, no valid license for user found.");
                        return;
                    }

                    // The remote party is looked up or created as an external user; an empty id
                    // ends the request with 500.
                    ATGuid remoteSipUri = FederationExtUserManagerServices.FedExtUserGetOrCreate(a_subscribeRequest.Header.From);
                    if (remoteSipUri.IsEmptyGuid)
                    {
                        SendResponse(a_subscribeRequest, SIPResponseStatusCodesEnum.InternalServerError, "Internal server error occurred");
                        PresenceManager.Trace(a_subscribeRequest.Header.To.ToURI
                                            , a_subscribeRequest.Header.From.FromURI
                                            , () => "Inbound subscription request failed, can't get ATGuid for subscriber.");
                        return;
                    }

                    ATUri remoteContact = ATUri.Parse(a_subscribeRequest.Header.From.FromURI.ToString());
                    // For an unblocked contact the stored contact request state is updated, and
                    // the change is announced only when its state is NotificationReceived and its
                    // first and last attempt values are equal.
                    if (!FederationServices.Instance.IsContactBlocked(xphoneUserId.Value, remoteContact))
                    {
                        FederationContactRequest request = DBServices.UpdateContactRequestState(remoteContact
                                                                                              , a_subscribeRequest.Header.From.FromName
                                                                                              , ATUri.FromUserGuid(xphoneUserId.Value));
                        if (request != null
                            && request.State == FederationContactRequestState.NotificationReceived
                            && request.FirstAttempt == request.LastAttempt)
                        {
                            FederationServices.Instance.FireProxyOnContactRequestChanged(request.ReceiverId, new List<FederationContactRequest>() { request });
                        }
                    }

                    // Registration happens before the maps are touched; if the manager refuses,
                    // the request gets 404 and nothing is stored locally.
                    var subscription = new InboundSubscriptionSip(remoteSipUri, xphoneUserId.Value, a_subscribeRequest, this, m_stateMachine);

                    if (!m_inboundSubscriptionsManager.Register(subscription))
                    {
                        SendResponse(a_subscribeRequest, SIPResponseStatusCodesEnum.NotFound, "Requested resource does not exist");
                        PresenceManager.Trace(subscription, () => "Inbound subscription request failed, requested user does not exist.");
                        return;
                    }
                    // Accept is called only for the instance that actually entered the maps.
                    var subscribeResult = AddSubscriptionToContainersSync(subscription);
                    if (subscribeResult.added)
                    {
                        subscription.Accept(a_subscribeRequest, a_remoteEndPoint, a_localEndPoint);
                        PresenceManager.Trace(subscription, () => $"New presence subscription created, expiry {expiry}s.");
                    }
                    else              // dupplicate subscribe
                    {
                        // The losing instance was registered with m_inboundSubscriptionsManager,
                        // so it is stopped there. It was never added to the local maps, which
                        // hold the existing entry under the same call id, so they stay as they
                        // are; see AddSubscriptionToContainersSync.
                        m_inboundSubscriptionsManager.StopSubscription(subscription);
                        // Same Call-ID with the same CSeq is treated as a retransmission and
                        // answered OK with the duplicate flag; a different CSeq on an existing
                        // Call-ID is answered with 500 Subscription already exists.
                        if (subscribeResult.isDupplicate)
                        {
                            PresenceManager.Trace(subscription, () => "This seems to be a dupplicate subscribe request. OK response will be sent.");
                            subscription.SendSubscribeOkResponse(a_subscribeRequest, a_isDuplicateRequest: true);
                        }
                        else
                        {
                            PresenceManager.Trace(subscription, () => $"This presence subscription already exists, expiry {expiry}s.");
                            this.SendResponse(a_subscribeRequest, SIPResponseStatusCodesEnum.InternalServerError, "Subscription already exists");
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Presence.ERROR(() => $"Exception in Subscribe\r\nTransactionRequest: {a_subscribeRequest.ToString(ATConfigFile.FederationLogBody)}.\r\nException: {exc.Message}");
                // Sent with a null reason phrase.
                SendResponse(a_subscribeRequest, SIPResponseStatusCodesEnum.InternalServerError, null);
            }

        }

        /// <summary>
        /// Builds the response from the request, lets a_modifyResponse add headers such as
        /// Min-Expires, sets the verification level header, then sends it through the state
        /// machine's transport.
        /// </summary>
        void SendResponse(SIPRequest a_request, SIPResponseStatusCodesEnum a_code, string a_reason = "", Action<SIPResponse> a_modifyResponse = null)
        {
            SIPResponse response = SIPTransport.GetResponse(a_request, a_code, a_reason);
            if (a_modifyResponse != null)
                a_modifyResponse(response);
            response.Header.SetMicrosoftVerificationLevel();
            m_stateMachine.SipTransport.SendResponse(response);
        }

        (bool added, bool isDupplicate) AddSubscriptionToContainersSync(InboundSubscriptionSip subscription)
        {
            lock (m_xphoneUserIdToCallId)
            {
                // The update delegate returns the stored instance, so the first subscription under
                // a Call-ID is kept, and a reference comparison tells whether ours was inserted.
                // Example: stored CSeq 1 and new CSeq 1 give (false, true); stored 1 and new 2
                // give (false, false).
                InboundSubscriptionSip existingSubscription = m_callIdToSubscription.AddOrUpdate(key: subscription.CallId
                                                                                                , addValue: subscription
                                                                                                , (a_key, a_existingSubscription) => a_existingSubscription);

                if (existingSubscription != subscription)
                    return (false, existingSubscription.LastReceivedCSeq == subscription.LastReceivedCSeq);

                // Incremented only on a real insert, matching the decrements in the removal and
                // termination paths.
                PerformanceCounterServices.Instance.IncInboundPresenceSipSubscriptions(1);
                // Creates the user's list or appends to it; the Contains check keeps each call id
                // at most once per user.
                m_xphoneUserIdToCallId.AddOrUpdate(key: subscription.XPhoneUserId
                                                   , addValue: new List<string> { subscription.CallId }
                                                   , updateValueFactory: (a_guid, a_list) =>
                                                   {
                                                       if (!a_list.Contains(subscription.CallId))
                                                           a_list.Add(subscription.CallId);
                                                       return a_list;
                                                   });
            }
            return (true, false);
        }
    }
}
