/*
 * Serves one inbound SIP presence subscription: it answers the subscriber's SUBSCRIBE requests and
 * pushes presence to it as NOTIFY requests. The constructor and UpdateDialogState copy dialog data
 * from each SUBSCRIBE under m_dialogStateLock, including CSeq, expiry capped by configuration,
 * route set and contact target. Accept and Renew reply 200 OK, which may carry the first presence
 * document piggybacked, and restart an expiry timer. Presence changes are dropped until Accept has
 * run; after that AddEvent queues them and a drain sends one NOTIFY, then waits for that
 * transaction's callback before sending the next. Termination reasons queued by Terminate or the
 * timer produce a terminating NOTIFY; an unsubscribe, a failed NOTIFY or a finished termination
 * marks the dialog expired and removes it from the owning manager.
 */
extern alias AtlasClt;
extern alias ConfigClt;
using CALBEREL.Atlas;
using CALBEREL.Atlas.EnhancedPresence.V1;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Log;
using SwxMessages;
using SwxSupport;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.Federation.EnhancedPresence;
using SIPSorcery.SIP;
using SIPSorcery.Sys;

namespace CALBEREL.Atlas.Federation.Presence
{
    internal class InboundSubscriptionSip
    {
        /// <summary>
        /// Inclusive bounds for the retry-after value of a probation termination;
        /// TerminateProbationRetryAfter draws each value from 15 to 150.
        /// </summary>
        private const int TerminateProbationRetryAfterMin = 15;
        private const int TerminateProbationRetryAfterMax = 150;

        /// <summary>
        /// DontTerminate marks an ordinary presence update; any other value turns the queued event
        /// into a terminating NOTIFY whose Subscription-State reason is chosen in
        /// ForceSubscriberToConsiderSubscriptionAsTerminated.
        /// </summary>
        public enum TerminationReason
        {
            DontTerminate,
            Timeout,
            ConfigurationChange,
            Deleted,
            Deactivated,
            NoLicense,
            DueToReconnect,
            ShuttingServerDown
        }

        private readonly EnhancedPresence.EnhancedPresence m_enhancedPresence;
        private readonly InboundSubscriptionManagerSip m_inboundSubscriptionsManagerSip;
        private readonly PresenceManager m_presenceManager;

        private readonly SIPUserField m_localUserField;

        private readonly SIPUserField m_remoteUserField;

        /// <summary>
        /// From header for outgoing NOTIFY requests, built from the SUBSCRIBE's To side (the local
        /// user), so it carries m_toTag but no display name.
        /// </summary>
        private readonly SIPFromHeader m_notifyFromHeader;

        /// <summary>
        /// Local dialog tag, created once per subscription and put on the To header of every OK
        /// sent for it.
        /// </summary>
        private readonly string m_toTag;
        /// <summary>
        /// To header for outgoing NOTIFY requests, built from the SUBSCRIBE's From side (the
        /// subscriber), without display name.
        /// </summary>
        private readonly SIPToHeader m_notifyToHeader;
        private readonly Random m_random = new Random();
        private string m_telemetryId;
        private int m_expiry;
        private SIPURI m_remoteTarget;
        /// <summary>
        /// Parsed from the parameterless request URI of the first SUBSCRIBE and returned as Contact
        /// in every subscribe OK.
        /// </summary>
        private readonly List<SIPContactHeader> m_localContactHeader;

        /// <summary>
        /// Time of the latest SUBSCRIBE that updated dialog state; SendNotifyForEvent counts the
        /// remaining expiry from it.
        /// </summary>
        private DateTime m_lastSubscribe = DateTime.UtcNow;
        private SIPRouteSet m_routeSet;
        private string m_proxySendFrom;
        private PresenceModel m_acceptedPresenceModel;

        /// <summary>
        /// Guards CSeq counters, expiry, route set, remote target, the expired flag and the timeout
        /// source. Where both locks are needed, this one is taken before the m_queuedEvents lock.
        /// </summary>
        private readonly object m_dialogStateLock = new object();
        /// <summary>
        /// Local CSeq for NOTIFY requests and piggybacked first notifies; it is incremented before
        /// each use, so the first one sent carries 1.
        /// </summary>
        private int m_cseq;
        /// <summary>
        /// CSeq of the latest SUBSCRIBE that updated state; Renew compares new requests against it
        /// to spot duplicates.
        /// </summary>
        private int m_lastReceivedCseq;
        /// <summary>
        /// Once true, AddEvent drops events, Terminate returns false and Renew answers 481; only
        /// the constructor sets it to false.
        /// </summary>
        private bool m_expired;

        /// <summary>
        /// Completed by Terminate_Done: true when the terminating NOTIFY got a final response,
        /// false on timeout or send failure. Terminate hands out its task.
        /// </summary>
        private readonly TaskCompletionSource<bool> m_terminateDone = new TaskCompletionSource<bool>();
        private Func<ATGuid> m_actualPresenceStateFunc;
        /// <summary>
        /// Stays false until Accept, so AddEvent ignores events for a subscription that was never
        /// accepted.
        /// </summary>
        private bool m_acceptNotifyEvents;

        /// <summary>
        /// Pending presence statuses with their termination reasons. Access is guarded by locking
        /// the list itself, and CreateSipEventPresenceInfo drains it as a batch.
        /// </summary>
        private readonly List<Tuple<ATGuid, TerminationReason>> m_queuedEvents = new List<Tuple<ATGuid, TerminationReason>>();
        /// <summary>
        /// True while no drain is pending. AddEvent sets it false when it starts a task;
        /// HandleEnqueuedEvents sets it true again, under the same queue lock, only when it finds
        /// nothing to send or the dialog expired.
        /// </summary>
        private bool m_startNewNotifyTask = true;
        /// <summary>
        /// Cancels the pending expiry timer; StartTimeout replaces it on every new or renewed
        /// SUBSCRIBE and Expire clears it.
        /// </summary>
        private CancellationTokenSource m_timeoutCancellation;

        public ulong SubscriptionId { get; set; }
        public SIPURI SubscriberUri { get; }
        public ATGuid SubscriberId { get; }
        public SIPURI ResourceUri { get; }
        public ATGuid XPhoneUserId { get; }
        public string XPhoneUserDisplayName { get; }
        public string XPhoneUserCompanyName { get; }
        public string XPhoneUserEMailAddress { get; }
        public string CallId { get; }

        /// <summary>
        /// Read under the dialog lock, the same lock UpdateDialogState writes it under.
        /// </summary>
        public int LastReceivedCSeq
        {
            get
            {
                lock (m_dialogStateLock)
                {
                    return m_lastReceivedCseq;
                }
            }
        }

        public SIPEventPackage SubscriptionEventPackage => SIPEventPackage.Presence;

        /// <summary>
        /// Builds the dialog from the first SUBSCRIBE. The request must carry a Contact header,
        /// because UpdateDialogState reads Contact[0].
        /// </summary>
        public InboundSubscriptionSip(ATGuid a_subscriberId, ATGuid a_xphoneUserId, SIPRequest a_request, InboundSubscriptionManagerSip a_inboundSubscriptionManagerSip, PresenceManager a_presenceManager)
        {
            m_toTag = CallProperties.CreateNewTag();

            SubscriberId = a_subscriberId;
            SubscriberUri = a_request.Header.From.FromURI;

            XPhoneUserId = a_xphoneUserId;
            XPhoneUserDisplayName = UserManagerServices.GetUserDisplayName(XPhoneUserId);
            ResourceUri = a_request.Header.To.ToURI;
            m_enhancedPresence = new EnhancedPresence.EnhancedPresence(ResourceUri, SubscriberUri, XPhoneUserDisplayName);
            CallId = a_request.Header.CallId;

            m_localUserField = a_request.Header.To.ToUserField;
            // Tagging the local user field before the NOTIFY From header is parsed from it gives
            // every NOTIFY the same local tag as the OK responses.
            m_localUserField.Parameters.Set("tag", m_toTag);
            m_remoteUserField = a_request.Header.From.FromUserField;

            m_localContactHeader = SIPContactHeader.ParseContactHeader(a_request.URI.ToParameterlessString());
            // When a display name is present, a copy is stripped and parsed, so the NOTIFY headers
            // lose the name while m_localUserField keeps it.
            if (m_localUserField.Name == null)
            {
                m_notifyFromHeader = SIPFromHeader.ParseFromHeader(m_localUserField.ToString());
            }
            else
            {
                var clonedUserfield = m_localUserField.CopyOf();
                clonedUserfield.Name = null;
                m_notifyFromHeader = SIPFromHeader.ParseFromHeader(clonedUserfield.ToString());
            }

            if (m_remoteUserField.Name == null)
            {
                m_notifyToHeader = SIPToHeader.ParseToHeader(m_remoteUserField.ToString());
            }
            else
            {
                var clonedUserfield = m_remoteUserField.CopyOf();
                clonedUserfield.Name = null;
                m_notifyToHeader = SIPToHeader.ParseToHeader(clonedUserfield.ToString());
            }

            UpdateDialogState(a_request);

            m_inboundSubscriptionsManagerSip = a_inboundSubscriptionManagerSip;
            m_presenceManager = a_presenceManager;
            // m_cseq starts at 0 here, so the first NOTIFY or piggybacked notify uses CSeq 1.
            m_cseq = 0;
            m_expired = false;
        }

        /// <summary>
        /// Accepts a new subscription: it records subscriber activity, enables events and answers
        /// 200 OK, which starts the timer and sends the initial presence.
        /// </summary>
        public void Accept(SIPRequest a_subscribeRequest, SIPEndPoint a_remoteEndPoint, SIPEndPoint a_localEndPoint)
        {
            FederationManagerServices.FederationExtUserManager.FedExtUserSetActivity(SubscriberId);

            PresenceManager.Trace(this, () => $"Subscription accepted, event type is '{a_subscribeRequest.Header.Event}' and expiry is '{m_expiry}'.", ATLogLevel.DEBUG);

            // Must be set before the OK is sent: the initial notify queued by
            // StartOrRenewDialogAndSendOk goes through AddEvent, which would drop it while this is
            // false.
            m_acceptNotifyEvents = true;
            StartOrRenewDialogAndSendOk(a_subscribeRequest, false);
        }

        /// <summary>
        /// Returns true while the subscription stays alive and false when it was already expired or
        /// has just been ended by Expires 0. On any exception the subscription is expired before
        /// rethrowing.
        /// </summary>
        public bool Renew(SIPRequest a_subscribeRequest, SIPEndPoint a_remoteEndPoint, SIPEndPoint a_localEndPoint)
        {
            try
            {
                FederationManagerServices.FederationExtUserManager.FedExtUserSetActivity(SubscriberId);

                if (IsExpired())
                {
                    PresenceManager.Trace(this, () => "Subscription not renewed because already expired.", ATLogLevel.DEBUG);
                    // An expired dialog is answered 481, so the subscriber has to start a new
                    // subscription.
                    SendResponse(a_subscribeRequest, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, "Subscription dialog already expired");
                    return false;
                }

                // Expires 0 is an unsubscribe: the dialog ends with an OK and no terminating
                // NOTIFY.
                if (a_subscribeRequest.Header.Expires == 0)
                {
                    PresenceManager.Trace(this, () => "Terminating subscription because 'Expires'-header equals '0'.", ATLogLevel.DEBUG);
                    EndDialogAndSendOk(a_subscribeRequest);
                    return false;
                }

                // With last CSeq 5, a SUBSCRIBE with CSeq 6 renews state and restarts the timer;
                // another CSeq 5 takes the duplicate path below.
                if (a_subscribeRequest.Header.CSeq > m_lastReceivedCseq)
                {
                    PresenceManager.Trace(this, () => "Subscription successfully renewed.", ATLogLevel.DEBUG);
                    StartOrRenewDialogAndSendOk(a_subscribeRequest, false);
                    return true;
                }

                PresenceManager.Trace(this, () => "Dublicate or old subscribe received.", ATLogLevel.DEBUG);
                // A duplicate gets the OK again but changes no dialog state, restarts no timer and
                // triggers no NOTIFY.
                StartOrRenewDialogAndSendOk(a_subscribeRequest, true);
                return true;
            }
            catch(Exception exc)
            {
                Expire();
                Log.Presence.ERROR(() => string.Format("Exception: {0}", exc));
                throw;
            }
        }

        public void SetActualPresenceStateFunc(Func<ATGuid> a_actualPresenceStateFunc)
        {
            m_actualPresenceStateFunc = a_actualPresenceStateFunc;
        }

        /// <summary>
        /// Any exception from the callback, including one from a callback that was never set,
        /// yields the standard signed-off status.
        /// </summary>
        private ATGuid GetActualPresenceState()
        {
            try
            {
                return m_actualPresenceStateFunc();
            }
            catch
            {
                return UserPresenceServices.StdSignedOffStatusGuid;
            }
        }

        /// <summary>
        /// Expire runs first so later events and Terminate calls see the dialog as gone.
        /// UpdateDialogState then records the Expires 0 request, so the OK echoes the capped
        /// expiry, 0 for a normal unsubscribe.
        /// </summary>
        private void EndDialogAndSendOk(SIPRequest a_subscribeRequest)
        {
            Expire();
            UpdateDialogState(a_subscribeRequest);
            SendResponse(a_subscribeRequest, SIPResponseStatusCodesEnum.Ok, a_modifyResponse: delegate (SIPResponse a_okResponse)
            {
                a_okResponse.Header.To.ToTag = m_toTag;
                lock (m_dialogStateLock)
                {
                    a_okResponse.Header.Expires = m_expiry;
                    a_okResponse.Header.RecordRoutes = m_routeSet;
                }
            });
        }

        /// <summary>
        /// Order matters: dialog state and presence model are updated before the OK is built, the
        /// timer starts after the OK using the new m_expiry, and the initial notify is queued last,
        /// only if the OK did not already carry it.
        /// </summary>
        private void StartOrRenewDialogAndSendOk(SIPRequest a_subscribeRequest, bool a_isDublicateRenew)
        {
            if (!a_isDublicateRenew)
            {
                UpdateDialogState(a_subscribeRequest);
                m_acceptedPresenceModel = a_subscribeRequest.Header.GetAcceptedPresenceModelFromAcceptHeader();
            }

            PresenceManager.Trace(this, () => $"Accepted presence model is {m_acceptedPresenceModel}.", ATLogLevel.DEBUG);
            // The interest categories from the request are loaded only under the enhanced model,
            // since only enhanced bodies are built from m_enhancedPresence.
            if(AcceptEnhancedPresence() && a_subscribeRequest.Header.HasInterestCategoryList())
            {
                m_enhancedPresence.LoadFromInboundSubscribe(a_subscribeRequest);
            }

            bool triggerInitialNotify = SendSubscribeOkResponse(a_subscribeRequest, a_isDublicateRenew);
            if (!a_isDublicateRenew)
            {
                StartTimeout();
            }
            if (triggerInitialNotify)
            {
                TriggerNotifyActualPresenceState();
            }
        }

        /// <summary>
        ///  Is used to trigger the subscribe ok response and returns, if first notify has to be triggered by a task or if premarked PresenceState is alread sent.
        /// </summary>
        public bool SendSubscribeOkResponse(SIPRequest a_subscribeRequest, bool a_isDuplicateRequest)
        {
            // Starts true for a new or renewed subscription and false for a duplicate;
            // piggybacking the first notify clears it. A duplicate therefore never triggers a
            // NOTIFY.
            bool triggerNotify = !a_isDuplicateRequest;

            // SendResponse invokes this delegate synchronously before sending, so the change to
            // triggerNotify made here is visible at the return below.
            SendResponse(a_subscribeRequest, SIPResponseStatusCodesEnum.Ok, a_modifyResponse: delegate (SIPResponse response)
            {
                lock (m_dialogStateLock)
                {
                    response.Header.To.ToTag = m_toTag;

                    response.Header.Contact = m_localContactHeader;
                    response.Header.Expires = m_expiry;
                    response.Header.RecordRoutes = m_routeSet;

                    // Without the subscriber's piggyback support, a plain OK is sent and the
                    // caller triggers a separate NOTIFY.
                    if (!a_subscribeRequest.Header.SupportsMsPiggybackFirstNotify())
                    {
                        return;
                    }

                    // Appends the current state and drains the queue. It returns null when a
                    // termination is queued; the OK then stays plain and the caller still triggers
                    // a NOTIFY.
                    var sipEvent = CreateSipEventPresenceInfo(true, true).Item1;
                    if (sipEvent == null)
                    {
                        return;
                    }

                    triggerNotify = false;

                    // A duplicate reuses the last CSeq: if the first OK piggybacked CSeq 1, its
                    // resend also carries 1.
                    if (!a_isDuplicateRequest)
                    {
                        m_cseq++;
                    }
                    response.Header.SetMsPiggybackCseq(m_cseq);
                    response.Header.AddSupportedMsPiggybackFirstNotify();
                    response.Body = GetNotifyBody(sipEvent, true);
                    response.Header.ContentLength = Encoding.UTF8.GetByteCount(response.Body);
                    response.Header.Event = SubscriptionEventPackage.ToString();
                    // Enhanced presence needs its own content type and the eventlist requirement;
                    // otherwise the body is PIDF.
                    if (AcceptEnhancedPresence())
                    {
                        response.Header.SetSubscriptionEnhancePresenceContentType();
                        response.Header.Require = "eventlist";
                        return;
                    }
                    response.Header.ContentType = "application/pidf+xml";
                }
            });
            return triggerNotify;
        }

        /// <summary>
        /// Captures dialog data from every non-duplicate SUBSCRIBE, so renewals can move the
        /// target, route set and expiry.
        /// </summary>
        private void UpdateDialogState(SIPRequest a_subscribeRequest)
        {
            lock (m_dialogStateLock)
            {

                m_lastReceivedCseq = a_subscribeRequest.Header.CSeq;
                m_lastSubscribe = DateTime.UtcNow;

                // The expiry is capped by configuration: with a maximum of 3600, a request for
                // 7200 gives 3600 and a request for 600 gives 600. A negative value falls back to
                // the maximum.
                if (a_subscribeRequest.Header.Expires >= 0)
                {
                    m_expiry = Math.Min(AtlasConfig.SubscriptionsExpiryInbound, a_subscribeRequest.Header.Expires);
                }
                else
                {
                    m_expiry = AtlasConfig.SubscriptionsExpiryInbound;
                }

                m_telemetryId = a_subscribeRequest.Header.GetTelemetryId();
                m_routeSet = a_subscribeRequest.Header.RecordRoutes;
                // Index 0 throws when the request has no Contact header.
                m_remoteTarget = a_subscribeRequest.Header.Contact[0].ContactURI;
                m_proxySendFrom = a_subscribeRequest.Header.ProxyReceivedOn;
                if (!a_subscribeRequest.Header.ProxyReceivedFrom.IsNullOrBlank() &&
                    m_routeSet == null &&
                    IPSocket.IsPrivateAddress(m_remoteTarget.Host))
                {
                    // Fix for rare situations where the contact header is set to the server itself (including port)
                    SIPEndPoint endpoint = SIPEndPoint.ParseSIPEndPoint(a_subscribeRequest.Header.ProxyReceivedFrom);
                    m_remoteTarget.Host = endpoint.GetIPEndPoint().ToString();
                }
            }
        }

        /// <summary>
        /// Queues a status and, if no drain is pending, starts one on the default scheduler; the
        /// default reason makes it an ordinary update.
        /// </summary>
        public void AddEvent(ATGuid a_status, TerminationReason a_terminationReason = TerminationReason.DontTerminate)
        {
            try
            {
                PresenceManager.Trace(this, () => $"Queueing presence event for subscription. Terminate: {a_terminationReason}", ATLogLevel.DEBUG);
                if (IsExpired() || !m_acceptNotifyEvents)
                {
                    return;
                }

                lock (m_queuedEvents)
                {
                    m_queuedEvents.Add(new Tuple<ATGuid, TerminationReason>(a_status, a_terminationReason));

                    // Test and clear happen under the queue lock, so concurrent callers start only
                    // one drain task between resets.
                    if (m_startNewNotifyTask)
                    {
                        m_startNewNotifyTask = false;
                        Task.Factory.StartNew(HandleEnqueuedEvents, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
                    }
                }
            }
            catch(Exception exc)
            {
                Log.Presence.ERROR(() => string.Format("Exception in AddEvent\r\nException: {0}", exc));
                throw;
            }
        }

        private bool AcceptEnhancedPresence() => m_acceptedPresenceModel.HasFlag(PresenceModel.EnhancedPresence);

        /// <summary>
        /// The queue lock is held so the read and enqueue happen as one step with respect to the
        /// drain task; the Monitor is reentrant, so AddEvent can lock it again. The dialog lock is
        /// taken first, in the same order as SendSubscribeOkResponse.
        /// </summary>
        private void TriggerNotifyActualPresenceState()
        {
            lock (m_dialogStateLock)
            {
                lock (m_queuedEvents)
                {
                    AddEvent(GetActualPresenceState());
                }
            }
        }

        /// <summary>
        /// Queues a signed-off status carrying the reason and returns a task that completes when
        /// the terminating NOTIFY finishes. For an already expired dialog it returns a task
        /// completed with false.
        /// </summary>
        public Task<bool> Terminate(TerminationReason a_reason = TerminationReason.ConfigurationChange)
        {
            if (IsExpired())
            {
                return Task.FromResult(false);
            }

            AddEvent(UserPresenceServices.StdSignedOffStatusGuid, a_reason);
            return m_terminateDone.Task;
        }

        /// <summary>
        /// Arms the expiry timer for m_expiry seconds after the latest accepted SUBSCRIBE.
        /// </summary>
        private void StartTimeout()
        {
            lock (m_dialogStateLock)
            {
                // Cancelling the previous timer makes a renewal replace the deadline instead of
                // adding a second one.
                if (m_timeoutCancellation != null)
                {
                    m_timeoutCancellation.Cancel();
                    m_timeoutCancellation.Dispose();
                    m_timeoutCancellation = null;
                }

                if (IsExpired())
                {
                    return;
                }

                m_timeoutCancellation = new CancellationTokenSource();
                // OnlyOnRanToCompletion keeps a cancelled timer from running HandleTimeout. With
                // m_expiry 600, the timeout fires no earlier than 600 seconds after the OK, unless
                // a renewal cancels it first.
                FederationTaskScheduler.Instance.Timeout(TimeSpan.FromSeconds(m_expiry), FederationTaskScheduler.TimeoutAccuracyMode.NotBefore, m_timeoutCancellation.Token)
                    .ContinueWith(HandleTimeout, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Stops the timer, sets the expired flag and removes the subscription from its manager.
        /// RemoveSubscription is called outside the dialog lock and runs on every call.
        /// </summary>
        private void Expire()
        {
            lock (m_dialogStateLock)
            {
                if (m_timeoutCancellation != null)
                {
                    m_timeoutCancellation.Cancel();
                    m_timeoutCancellation.Dispose();
                    m_timeoutCancellation = null;
                }

                m_expired = true;
            }

            m_inboundSubscriptionsManagerSip.RemoveSubscription(this);
        }

        private bool IsExpired()
        {
            lock (m_dialogStateLock)
            {
                return m_expired;
            }
        }

        /// <summary>
        /// An unrenewed subscription ends with a signed-off status and a terminating NOTIFY
        /// carrying reason=timeout.
        /// </summary>
        private void HandleTimeout(Task a)
        {
            if (IsExpired())
            {
                return;
            }
            AddEvent(UserPresenceServices.StdSignedOffStatusGuid, TerminationReason.Timeout);
        }

        /// <summary>
        /// Returns true once the terminating NOTIFY is handed to a transaction and false if
        /// building or sending throws.
        /// </summary>
        private bool SendNotifyForTerminate(SIPEventPresence a_presence, TerminationReason a_terminationReason)
        {
            try
            {
                var notifyRequest = CreateNotifyRequest(a_presence);
                ForceSubscriberToConsiderSubscriptionAsTerminated(notifyRequest.Header, a_terminationReason);

                SendReliableRequest(notifyRequest,
                    Terminate_NonInviteTransactionFinalResponseReceived,
                    Terminate_NonInviteTransactionTimedOut,
                    Terminate_NonInviteTransactionException);
                PresenceManager.Trace(this, () =>
                    $"Notification (Termination) sent for {SubscriptionEventPackage} and {ResourceUri.ToParameterlessString()} to {m_remoteTarget.ToParameterlessString()} (cseq={notifyRequest.Header.CSeq}).", ATLogLevel.DEBUG);

                return true;
            }
            catch (Exception exc)
            {
                Log.Presence.ERROR(() => string.Format("Exception in SendNotifyForTerminate\r\nException: {0}", exc));
                // The check is needed because the exception callback may have completed the task
                // already: SendReliableRequest calls Terminate_NonInviteTransactionException,
                // which sets the result and returns true, so the exception is rethrown into this
                // catch. A second SetResult would throw.
                if (!m_terminateDone.Task.IsCompleted)
                {
                    Terminate_Done(null, false);
                }
                return false;
            }
        }

        /// <summary>
        /// Returning true makes SendReliableRequest rethrow, so SendNotifyForTerminate's catch logs
        /// the failure and returns false.
        /// </summary>
        private bool Terminate_NonInviteTransactionException(SIPTransaction a_sipTransaction, Exception a_exception)
        {
            Terminate_Done(a_sipTransaction, false);
            return true;
        }

        private void Terminate_NonInviteTransactionTimedOut(SIPTransaction a_sipTransaction)
        {
            Terminate_Done(a_sipTransaction, false);
            // The dialog is expired by now, so the drain only resets m_startNewNotifyTask and
            // returns.
            HandleEnqueuedEvents();
        }

        private void Terminate_NonInviteTransactionFinalResponseReceived(SIPEndPoint a_localEndPoint, SIPEndPoint a_remoteEndPoint, SIPTransaction a_sipTransaction, SIPResponse a_sipResponse)
        {
            Terminate_Done(a_sipTransaction, true);
            HandleEnqueuedEvents();
        }

        /// <summary>
        /// Detaches the handlers, expires the dialog and completes the Terminate task. SetResult
        /// throws if the task already completed, so each path must call this only once.
        /// </summary>
        private void Terminate_Done(SIPTransaction a_sipTransaction, bool a_withSuccess)
        {
            if (a_sipTransaction is SIPNonInviteTransaction transaction)
            {
                transaction.NonInviteTransactionTimedOut -= Terminate_NonInviteTransactionTimedOut;
                transaction.NonInviteTransactionFinalResponseReceived -= Terminate_NonInviteTransactionFinalResponseReceived;
            }

            Expire();
            m_terminateDone.SetResult(a_withSuccess);
        }

        /// <summary>
        /// Builds under the dialog lock so the CSeq increment, target and route set come from one
        /// consistent state; every call consumes a CSeq.
        /// </summary>
        private SIPRequest CreateNotifyRequest(SIPEventPresence a_presence)
        {
            SIPRequest notifyRequest;

            lock (m_dialogStateLock)
            {
                m_cseq++;
                var localEndpoint = GetLocalEndpoint();

                notifyRequest = new SIPRequest(SIPMethodsEnum.NOTIFY, m_remoteTarget);
                notifyRequest.LocalSIPEndPoint = localEndpoint;
                notifyRequest.Header = new SIPHeader(m_notifyFromHeader, m_notifyToHeader, m_cseq, CallId);
                notifyRequest.Header.CSeqMethod = SIPMethodsEnum.NOTIFY;
                notifyRequest.Header.Routes = m_routeSet;
                notifyRequest.Header.ProxySendFrom = m_proxySendFrom;
                notifyRequest.Header.SubscriptionState = string.Format("active;expires={0}", (DateTime.UtcNow - m_lastSubscribe).TotalSeconds);
                notifyRequest.Header.Vias.PushViaHeader(new SIPViaHeader(localEndpoint, CallProperties.CreateBranchId()));
                notifyRequest.Body = GetNotifyBody(a_presence);
                notifyRequest.Header.ContentLength = Encoding.UTF8.GetByteCount(notifyRequest.Body);
                // The content type must match what GetNotifyBody produced for the accepted model.
                if (AcceptEnhancedPresence())
                {
                    notifyRequest.Header.ContentType = "application/msrtc-event-categories+xml";
                    notifyRequest.Header.Require = "eventlist";
                }
                else
                {
                    notifyRequest.Header.ContentType = "application/pidf+xml";
                }
                notifyRequest.Header.Event = SubscriptionEventPackage.ToString();
                notifyRequest.Header.SetMicrosoftTelemetryId(m_telemetryId);
                notifyRequest.Header.SetMicrosoftVerificationLevel();
            }
            return notifyRequest;
        }

        /// <summary>
        /// Replaces the active Subscription-State with a terminated one. DontTerminate leaves the
        /// header unchanged.
        /// </summary>
        private void ForceSubscriberToConsiderSubscriptionAsTerminated(SIPHeader a_header, TerminationReason a_reason)
        {
            switch (a_reason)
            {
                case TerminationReason.DontTerminate:
                    break;
                case TerminationReason.ConfigurationChange:
                case TerminationReason.DueToReconnect:
                    // The property draws a new random value on each read, so different
                    // subscriptions ask subscribers to retry at different times.
                    a_header.SubscriptionState = $"terminated;reason=probation;retry-after={TerminateProbationRetryAfter}";
                    break;

                case TerminationReason.Timeout:
                    a_header.SubscriptionState = "terminated;reason=timeout";
                    break;
                case TerminationReason.Deleted:
                case TerminationReason.Deactivated:
                case TerminationReason.NoLicense:
                case TerminationReason.ShuttingServerDown:
                    a_header.SubscriptionState = "terminated;reason=noresource";
                    break;
            }
        }

        /// <summary>
        /// Random.Next excludes its upper bound, hence the +1; the lock is needed because Random is
        /// not thread-safe.
        /// </summary>
        private int TerminateProbationRetryAfter
        {
            get
            {
                lock (m_random)
                {
                    return m_random.Next(TerminateProbationRetryAfterMin, TerminateProbationRetryAfterMax + 1);
                }
            }
        }

        /// <summary>
        /// Under the enhanced model, the subscribe variant is used for a piggybacked OK and the
        /// notify variant otherwise; PIDF gives plain XML. With neither model flag, the body is
        /// empty.
        /// </summary>
        private string GetNotifyBody(SIPEventPresence a_presence, bool isSubscribeResponse = false) 
        {
            if (AcceptEnhancedPresence())
            {
                return isSubscribeResponse ? 
                    m_enhancedPresence.GetSubscribeEnhancePresenceBodyFromSipEvent(a_presence) :
                    m_enhancedPresence.GetNotifyEnhancePresenceBodyFromSipEvent(a_presence);
            }
            if (m_acceptedPresenceModel.HasFlag(PresenceModel.PIDF))
            {
                return a_presence.ToXmlText();
            }
            return string.Empty;
        }

        /// <summary>
        /// Sends toward the top route when a route set exists, otherwise straight to the remote
        /// target, and asks the transport for the local endpoint matching that destination.
        /// </summary>
        private SIPEndPoint GetLocalEndpoint()
        {
            SIPURI sipUri = m_routeSet == null ? m_remoteTarget : m_routeSet.TopRoute.URI;
            return m_presenceManager.SipTransport.GetDefaultSIPEndPoint(sipUri.ToSIPEndPoint());
        }

        private void HandleEnqueuedEvents()
        {
            // Assuming that all TERMINATION events have the 'active' state we don't care about overwriting DONTTERMINATE with OK/Timeout/...
            // Sending NOTIFY for event in parallel is not allowed

            while (true)
            {
                (SIPEventPresence a_presence, TerminationReason termination) result = (null, TerminationReason.DontTerminate);
                // Read before the queue lock is taken, so the dialog lock is never acquired inside
                // it here, keeping the dialog-then-queue order used elsewhere.
                bool expired = IsExpired();
                lock (m_queuedEvents)
                {
                    if (!expired)
                    {
                        result = CreateSipEventPresenceInfo(false, false);
                        // An empty queue is treated like expiry: there is nothing to send. The
                        // flag reset happens under the queue lock, so an AddEvent racing with it
                        // either added its event before the drain or sees true and starts a new
                        // task.
                        expired = result.a_presence == null;
                    }
                    if (expired)
                    {
                        m_startNewNotifyTask = true;
                        return;
                    }
                }

                var sendSuccess = false;
                if (result.termination == TerminationReason.DontTerminate)
                {
                    sendSuccess = SendNotifyForEvent(result.a_presence);
                }
                else
                {
                    sendSuccess = SendNotifyForTerminate(result.a_presence, result.termination);
                    // Set right after the hand-off so further events are dropped at once; Expire
                    // and removal from the manager follow in Terminate_Done.
                    lock (m_dialogStateLock)
                    {
                        m_expired = true;
                    }
                }

                // After a successful hand-off, the transaction callback continues the drain. After
                // a failure the loop runs again, but the queue was already cleared, so it usually
                // finds it empty or the dialog expired and exits.
                if (sendSuccess)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Sets SipEventPresence from queued event entries.
        /// </summary>
        private (SIPEventPresence presence, TerminationReason termination) CreateSipEventPresenceInfo(bool a_returnNoInfoWhileTerminate, bool a_appendActualState)
        {
            SIPEventPresence presence = new SIPEventPresence(ResourceUri, XPhoneUserDisplayName);
            TerminationReason termination = TerminationReason.DontTerminate;
            lock (m_queuedEvents)
            {
                // Used for the piggybacked first notify, so the OK reports the current state even
                // when nothing is queued.
                if (a_appendActualState)
                {
                    m_queuedEvents.Add(new Tuple<ATGuid, TerminationReason>(GetActualPresenceState(), TerminationReason.DontTerminate));
                }

                if (m_queuedEvents.Count == 0)
                {
                    return (null, TerminationReason.DontTerminate);
                }

                foreach (var queuedEvent in m_queuedEvents)
                {
                    // Each queued status becomes its own tuple, in queue order, all with tuple id
                    // "0".
                    presence.Tuples.Add(new SIPEventPresenceTuple("0", queuedEvent.Item1, ResourceUri, 0.0m, null));
                    if (queuedEvent.Item2 != TerminationReason.DontTerminate)
                    {
                        // For a piggybacked OK, a pending termination aborts the build and leaves
                        // the queue in place for the drain to send as a terminating NOTIFY.
                        if (a_returnNoInfoWhileTerminate)
                        {
                            return (null, TerminationReason.DontTerminate);
                        }
                        // Stops at the first termination, and Clear below drops every entry. For
                        // the queue [A, B(Timeout), C], tuples A and B are sent with reason
                        // Timeout and C is discarded.
                        termination = queuedEvent.Item2;
                        break;
                    }
                }

                m_queuedEvents.Clear();
            }
            return (presence, termination);
        }

        /// <summary>
        /// Returns true once the NOTIFY is handed to a transaction; returns false if the dialog is
        /// expired or building or sending throws.
        /// </summary>
        private bool SendNotifyForEvent(SIPEventPresence a_presence)
        {
            try
            {
                if (IsExpired())
                {
                    return false;
                }

                var notifyRequest = CreateNotifyRequest(a_presence);

                // The remaining seconds of the subscription: with m_expiry 3600 and the last
                // SUBSCRIBE 100 seconds ago this gives 3500. A passed deadline clamps to 0.
                int expires = Math.Max(0,Convert.ToInt32(m_lastSubscribe.AddSeconds(m_expiry).Subtract(DateTime.UtcNow).TotalSeconds % int.MaxValue));

                notifyRequest.Header.SubscriptionState = "active;expires=" + expires;
                SendReliableRequest(notifyRequest,
                    Notify_NonInviteTransactionFinalResponseReceived,
                    Notify_NonInviteTransactionTimedOut,
                    Notify_NonInviteTransactionException);
                PresenceManager.Trace(this, () =>
                    $"Notification event sent (package={SubscriptionEventPackage}, cseq={notifyRequest.Header.CSeq}).", ATLogLevel.DEBUG);

                return true;
            }
            catch (Exception exc)
            {
                Log.Presence.ERROR(() =>
                {
                    var logMessage = new StringBuilder(200);
                    logMessage.AppendFormat("InboundSubscription: {0}", SubscriptionId);
                    logMessage.AppendLine();
                    logMessage.AppendFormat("InboundSubscriptionSip: {0}", CallId);
                    logMessage.AppendLine();
                    logMessage.AppendFormat("UserGuid: {0}", XPhoneUserId);
                    logMessage.AppendLine();
                    logMessage.AppendFormat("InternalSip: {0}", ResourceUri.ToParameterlessString());
                    logMessage.AppendLine();
                    logMessage.AppendFormat("ExternalSip: {0}", SubscriberUri.ToParameterlessString());
                    logMessage.AppendLine();
                    logMessage.Append("routeSet: " + (m_routeSet != null ? (m_routeSet.Length != 0 ? m_routeSet.ToString() : $"<{nameof(SIPRouteSet.Length)} == 0>") : "<null>"));
                    logMessage.AppendLine();
                    logMessage.Append("m_remoteTarget: " + (m_remoteTarget != null ? m_remoteTarget.ToString() : "<null>"));
                    logMessage.AppendLine();
                    logMessage.Append(string.Format("Exception in SendNotifyForEvent\r\nException: {0}", exc));
                    return logMessage.ToString();
                });
                return false;
            }
        }

        /// <summary>
        /// Expires the subscription and returns true, so SendReliableRequest rethrows into
        /// SendNotifyForEvent, which returns false and lets the drain loop check the queue again.
        /// </summary>
        private bool Notify_NonInviteTransactionException(SIPTransaction a_sipTransaction, Exception a_exception)
        {
            try
            {
                if (a_sipTransaction is SIPNonInviteTransaction transaction)
                {
                    transaction.NonInviteTransactionTimedOut -= Notify_NonInviteTransactionTimedOut;
                    transaction.NonInviteTransactionFinalResponseReceived -= Notify_NonInviteTransactionFinalResponseReceived;
                }

                Log.Presence.WARNING(() => string.Format("{0}: A notify request throws an exception.", SubscriberUri));
                Expire();
            }
            catch (Exception exc)
            {
                Log.Presence.ERROR(() => string.Format("Exception in Notify_NonInviteTransactionException\r\nException: {0}", exc));
            }
            // It is always true
            return true;
        }

        /// <summary>
        /// Expires the dialog; the drain in finally then finds it expired and resets
        /// m_startNewNotifyTask.
        /// </summary>
        private void Notify_NonInviteTransactionTimedOut(SIPTransaction a_sipTransaction)
        {
            try
            {
                if (a_sipTransaction is SIPNonInviteTransaction transaction)
                {
                    transaction.NonInviteTransactionTimedOut -= Notify_NonInviteTransactionTimedOut;
                    transaction.NonInviteTransactionFinalResponseReceived -= Notify_NonInviteTransactionFinalResponseReceived;
                }
                Log.Presence.WARNING(() => string.Format("{0}: A notify request received an timeout.", SubscriberUri));
                Expire();
            }
            catch(Exception exc)
            {
                Log.Presence.ERROR(() => string.Format("Exception in Notify_NonInviteTransactionTimedOut\r\nException: {0}", exc));
            }
            finally
            {
                HandleEnqueuedEvents();
            }
        }

        private void Notify_NonInviteTransactionFinalResponseReceived(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteEndPoint, SIPTransaction a_sipTransaction, SIPResponse a_sipResponse)
        {
            try
            {
                if (a_sipTransaction is SIPNonInviteTransaction transaction)
                {
                    transaction.NonInviteTransactionTimedOut -= Notify_NonInviteTransactionTimedOut;
                    transaction.NonInviteTransactionFinalResponseReceived -= Notify_NonInviteTransactionFinalResponseReceived;
                }

                // Any response of 300 or above ends the subscription locally; 2xx responses only
                // continue the drain.
                if (a_sipResponse.StatusCode >= 300)
                {
                    // A subscription dedective MUST treat any error response to a NOTIFY which indicates that the
                    // subscriber is no longer cognizant of the dialog identified by the notify(such as
                    // a 481 response) as terminating the subscription.
                    // from rfc6665
                    Log.Presence.WARNING(() => "NOTIFY request failed. Error response received." + Environment.NewLine
                        + "ResponseStatus: " + a_sipResponse.Status.ToString() + Environment.NewLine
                        + "ReasonPhrase: " + (a_sipResponse.ReasonPhrase ?? "null") + "." + Environment.NewLine
                        + "Subscriber:" + SubscriberUri.ToParameterlessString());
                    // To be standards compliant we should actually send an UNSUB to the remote party but we just mark the subscription as Expired. 
                    Expire();
                }
            }
            catch(Exception exc)
            {
                Log.Presence.ERROR(() => string.Format("Exception in Notify_NonInviteTransactionFinalResponseReceived\r\nException: {0}", exc));
            }
            finally
            {
                // Runs even if the handling above throws, because this callback is the only place
                // the next queued NOTIFY gets sent.
                HandleEnqueuedEvents();
            }
        }

        /// <summary>
        /// The modifier runs before the telemetry id and verification level are added and before
        /// the response is sent.
        /// </summary>
        private void SendResponse(SIPRequest a_request, SIPResponseStatusCodesEnum a_status, string a_reason = null, Action<SIPResponse> a_modifyResponse = null)
        {
            var response = SIPTransport.GetResponse(a_request, a_status, a_reason);
            a_modifyResponse?.Invoke(response);
            response.Header.SetMicrosoftTelemetryId(m_telemetryId);
            response.Header.SetMicrosoftVerificationLevel();
            m_presenceManager.SipTransport.SendResponse(response);
        }

        /// <summary>
        /// Sends the NOTIFY in a non-invite transaction whose outcome arrives through the given
        /// callbacks.
        /// </summary>
        private void SendReliableRequest(
            SIPRequest a_notifyRequest,
            SIPTransactionResponseReceivedDelegate a_finalResponseReceivedCb,
            SIPTransactionTimedOutDelegate a_timedOutCb,
            Func<SIPTransaction, Exception, bool> a_exceptionCb)
        {
            var notifyTransaction = m_presenceManager.SipTransport.CreateNonInviteTransaction(a_notifyRequest, null, a_notifyRequest.LocalSIPEndPoint, null, 500, 4000);

            // Handlers are attached before sending so that even an early response or timeout
            // reaches them.
            notifyTransaction.NonInviteTransactionFinalResponseReceived += a_finalResponseReceivedCb;
            notifyTransaction.NonInviteTransactionTimedOut += a_timedOutCb;

            try
            {
                notifyTransaction.SendReliableRequest();
            }
            catch (Exception exc)
            {
                // A send failure is reported to the callback; when it returns true, as every
                // callback here does, the exception is rethrown to the caller.
                if (a_exceptionCb(notifyTransaction, exc))
                {
                    throw;
                }
            }
        }
    }
}
