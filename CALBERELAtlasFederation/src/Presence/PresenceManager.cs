/*
 * Coordinates federated presence by owning an outbound and an inbound subscription manager, each
 * paired with a SIP-level manager, and by attaching or detaching transports and terminating
 * inbound subscriptions per user when template, license, address or SIP events arrive. Lifecycle
 * steps are called in order: DoPrepareForStart starts the SIP and inbound managers and reports
 * start done; DoStart re-attaches stored outbound subscriptions on a background task with random
 * delays; DoStop waits for that task, stops both sides and reports stop done. Each report goes
 * through CallStateAndChangeState, so lifecycle steps end in state transitions. Three locks guard
 * the shared data: m_stateLock for the state, m_contextLock for the context and transport attach
 * or detach, and m_errorLock for the last error.
 */
using CALBEREL.Atlas.ExtensionMethods;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Federation.FederationEvent;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.Visualization.Config;
using SIPSorcery.SIP;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Federation.Presence
{
    internal partial class PresenceManager : StateMachine.ISubStateMachine, IPresenceContext, IPresenceStateMachine
    {
        #region Private

        /// <summary>
        /// Taken in write mode by CallStateAndChangeState and in read mode by
        /// CallStateWithoutChangeState. The default ReaderWriterLockSlim allows no recursion, so
        /// re-entering those helpers on a thread that already holds the lock throws
        /// LockRecursionException.
        /// </summary>
        private readonly ReaderWriterLockSlim m_stateLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Starts as a completed task, so DoStop, which continues from it, goes ahead at once when
        /// DoStart has never run.
        /// </summary>
        private Task m_doStartTask = Task.CompletedTask;
        private readonly UserServiceConnector m_userServiceConnector;
        private readonly OutboundSubscriptionsManager m_outboundSubscriptionsManager;
        private readonly OutboundSubscriptionsManagerSip m_outboundSubscriptionsManagerSip;
        private readonly InboundSubscriptionsManager m_inboundSubscriptionsManager;
        private readonly InboundSubscriptionManagerSip m_inboundSubscriptionManagerSip;

        /// <summary>
        /// Read mode is taken through StartReading/FinishReading, write mode through
        /// StartReadingOrWriting/FinishReadingOrWriting and the attach and detach wrappers below.
        /// ReaderWriterLockSlim tracks ownership per thread, so each enter must be matched by its
        /// exit on the same thread.
        /// </summary>
        private readonly ReaderWriterLockSlim m_contextLock = new ReaderWriterLockSlim();
        private readonly ReaderWriterLockSlim m_errorLock = new ReaderWriterLockSlim();

        private ATResourceString m_error;

        /// <summary>
        /// Shared source of the random start delays used by DoStart and
        /// StartOutboundPresenceForUser.
        /// </summary>
        private readonly Random m_random = new Random();

        #endregion


        #region PresenceManager

        internal PresenceManager()
        {
            // The connector is built on the outbound subscription manager, and the inbound SIP
            // manager is wired to the inbound subscription manager, so the managers must exist
            // before the objects that take them.
            m_outboundSubscriptionsManager = new OutboundSubscriptionsManager(this);
            m_outboundSubscriptionsManagerSip = new OutboundSubscriptionsManagerSip(this);
            m_userServiceConnector = new UserServiceConnector(m_outboundSubscriptionsManager);
            m_inboundSubscriptionsManager = new InboundSubscriptionsManager(this);
            m_inboundSubscriptionManagerSip = new InboundSubscriptionManagerSip(this, m_inboundSubscriptionsManager);

            // Starts deactivated; SetToCurrent is called on this first state just as
            // CallStateAndChangeState does for every later one.
            m_actualState = StateDeactivated;
            m_actualState.SetToCurrent(this);
        }

        public void Initialize()
        {
            m_userServiceConnector.Initialize();
        }
        public void Deinitialize()
        {
            // Outbound SIP subscriptions are cleared before the user service connector is
            // deinitialized.
            m_outboundSubscriptionsManagerSip.Clear();
            m_userServiceConnector.Deinitialize();
        }

        #endregion



        #region StateMachine.ISubStateMachine

        public StateMachine.States ActualState => m_actualState.State;

        /// <summary>
        /// Reads through Error, so it takes the error read lock.
        /// </summary>
        public ATResourceString LastError => Error;

        public bool RestartPending { get; set; }

        public string Name => "Presence Manager State Machine";

        public event Action<StateMachine.States, StateMachine.ISubStateMachine> OnStateChanged;

        #endregion



        #region IPresenceContext

        public ATResourceString Error
        {
            // Get takes m_errorLock in read mode and set in write mode.
            get => m_errorLock.ProcessInReadLock(() => m_error);
            set => m_errorLock.ProcessInWriteLock(() => m_error = value);
        }
        public SIPTransport SipTransport { get; set; } = null;
        public CFGFederationSettings Configuration { get; set; } = null;
        public SIPRoute OwnRoute { get; set; } = null;

        /// <summary>
        /// Each Notify method passes an event to the current state under the state write lock; the
        /// state returns the next state, or null or a state with the same State value to stay where
        /// it is.
        /// </summary>
        public void NotifyStartDone()
        {
            CallStateAndChangeState((a_state, a_mng) => a_state.StartDone(a_mng));
        }
        public void NotifyStopDone()
        {
            CallStateAndChangeState((a_state, a_mng) => a_state.StopDone(a_mng));
        }
        public void NotifyErrorOccured(ATResourceString a_error)
        {
            CallStateAndChangeState((a_state, a_mng) => a_state.ErrorOccured(a_mng, a_error));
        }
        public void NotifyErrorDone()
        {
            CallStateAndChangeState((a_state, a_mng) => a_state.ErrorDone(a_mng));
        }


        /// <summary>
        /// These four must be used in matched pairs, StartReading with FinishReading and
        /// StartReadingOrWriting with FinishReadingOrWriting, on the same thread.
        /// </summary>
        public void StartReading()
        {
            m_contextLock.EnterReadLock();
        }
        public void FinishReading()
        {
            m_contextLock.ExitReadLock();
        }
        public void StartReadingOrWriting()
        {
            m_contextLock.EnterWriteLock();
        }
        public void FinishReadingOrWriting()
        {
            m_contextLock.ExitWriteLock();
        }

        internal FederationEvent.IFederationEventProxy CreateProxy()
        {
            var proxy = m_userServiceConnector.CreateProxy();
            Log.Presence.TRACE(() => "Neuer IFederationEventProxy wurde erstellt");
            return proxy;
        }

        #endregion IPresenceContext


        #region Client Events


        /// <summary>
        /// The bound grows linearly, 3 ms per subscription, capped at five minutes. Example: 1000
        /// subscriptions give 300000*1000/100000 = 3000 ms; 250000 give 750000, capped to 300000; 0
        /// gives 0, and Random.Next(0, 1) then always yields 0. The arithmetic is done in double,
        /// so large counts cannot overflow before the cap.
        /// </summary>
        private int GetDelayedStartTimeMax(int a_nbSubscriptionsToStart)
        {
            double max = 5 * 60 * 1000;        // 5 minutes

            // the maximum is reached with 100 000 subscriptions
            var waitTime = (max * a_nbSubscriptionsToStart / 100000.0);
            return (int)Math.Min(max, waitTime);
        }


        /// <summary>
        /// State: any state
        /// </summary>
        public void HandleBranchTemplateChanged(object a_sender, ATOnTemplateChangedEventArgs a_args)
        {
            // A null argument returns before the try block.
            if (a_args == null)
                return;

            try
            {
                // Only templates with function "Federation" or "Presence" affect presence; any
                // other change is ignored.
                if (a_args.Function != "Federation" && a_args.Function != "Presence")
                {
                    // template change not relevant 
                    return;
                }

                // a branch template has been changed, update subscriptions

                foreach (var xphoneUserId in FederationManagerServices.UserManager.UserGetByConfigGroup(a_args.ConfigGroups))
                {
                    // Every user in the changed config groups is re-evaluated: users who keep the
                    // presence function get their outbound subscriptions attached, the others lose
                    // outbound subscriptions and have inbound ones terminated with reason
                    // Deactivated.
                    if (FederationServices.Instance.IsFederationPresenceFunctionAvailable(xphoneUserId))
                    {
                        Trace(xphoneUserId, () => $"Branch template changed for user {xphoneUserId} - enable presence", ATLogLevel.TRACE);
                        StartOutboundPresenceForUser(xphoneUserId);
                    }
                    else
                    {
                        Trace(xphoneUserId, () => $"Branch template changed for user {xphoneUserId} - stop presence", ATLogLevel.TRACE);
                        StopOutboundPresenceForUser(xphoneUserId);
                        StopInboundPresenceForUser(xphoneUserId, InboundSubscriptionSip.TerminationReason.Deactivated);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so a failure ends the loop for the
                // remaining users but never reaches the event source.
                Log.Presence.ERROR(e);
            }
        }

        /// <summary>
        /// State: any state
        /// </summary>
        public void HandleUserTemplateChanged(object a_sender, ATOnUserTemplateChangedEventArgs a_args)
        {
            try
            {
                if (a_args == null)
                    return;

                // Add re-checks the presence function and either starts outbound presence or stops
                // both directions; Remove always stops both with reason Deleted; other actions
                // only trace.
                switch (a_args.Action)
                {
                    case ATOnUserTemplateChangedEventArgs.EnAction.Add:
                    {
                        // a user template has been added, update subscriptions
                        if (FederationServices.Instance.IsFederationPresenceFunctionAvailable(a_args.User))
                        {
                            Trace(a_args.User, () => $"Applying action: '{a_args.Action}' for user: '{a_args.User}' - enable presence", ATLogLevel.TRACE);
                            StartOutboundPresenceForUser(a_args.User);
                        }
                        else
                        {
                            Trace(a_args.User, () => $"Applying action: '{a_args.Action}' for user: '{a_args.User}' - stop presence", ATLogLevel.TRACE);
                            StopOutboundPresenceForUser(a_args.User);
                            StopInboundPresenceForUser(a_args.User, InboundSubscriptionSip.TerminationReason.Deleted);
                        }

                        break;
                    }

                    case ATOnUserTemplateChangedEventArgs.EnAction.Remove:
                    {
                        // a user template has been removed, update subscriptions
                        Trace(a_args.User, () => $"Applying action: '{a_args.Action}' for user: '{a_args.User}' - stop presence", ATLogLevel.TRACE);
                        StopOutboundPresenceForUser(a_args.User);
                        StopInboundPresenceForUser(a_args.User, InboundSubscriptionSip.TerminationReason.Deleted);

                        break;
                    }

                    default:
                    {
                        Trace(a_args.User, () => $"Applying action: '{a_args.Action}' for user: '{a_args.User}' - nothing to do", ATLogLevel.TRACE);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Presence.ERROR(e);
            }
        }

        public void HandleUserXmppAddressChanged(ATGuid a_userGuid, ATUri a_newXmppAddress, ATUri a_oldXmppAddress)
        {
            try
            {
                // Outbound subscriptions are detached and re-attached, with a random delay from
                // StartOutboundPresenceForUser, and inbound ones are terminated with reason
                // Deleted; inbound subscriptions are not re-created here.
                Trace(a_userGuid, () => $"XmppAddress changed new: {a_newXmppAddress} old: {a_oldXmppAddress}", ATLogLevel.TRACE);
                
                // If we have a different SIP URI, we need to re-establish the subscription
                // and notify it's peer.
                StopOutboundPresenceForUser(a_userGuid);
                StopInboundPresenceForUser(a_userGuid, InboundSubscriptionSip.TerminationReason.Deleted);
                StartOutboundPresenceForUser(a_userGuid);
            }
            catch (Exception e)
            {
                Log.Presence.ERROR(e);
            }
        }


        public void RaiseOutboundSubscriptionNotification(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest)
        {
            try
            {
                // The To URI serves as the internal side and the From URI as the external side for
                // the trace filter.
                Trace(a_sipRequest.Header.To.ToURI, a_sipRequest.Header.From.FromURI, () => $"Notifying {a_sipRequest.Header.To.ToURI.ToParameterlessString()}({a_sipRequest.Header.To.ToName}) for presence info of {a_sipRequest.Header.From.FromURI.ToParameterlessString()}({a_sipRequest.Header.From.FromName})");
                m_outboundSubscriptionsManagerSip.HandleNotification(a_sipRequest);
            }
            catch (Exception exc)
            {
                // Failures are logged with the request URI and swallowed.
                Log.Presence.ERROR(() => $"Notify failed: {a_sipRequest.URI}\r\nException: {exc}");
            }
        }

        public void HandleUserLicenseChanged(License.ATLicenseServices.LicenseChangeFlags a_flags, License.ATSingleLicenseClient.enumLicenseState a_licenseState, ATGuid a_userGuid)
        {
            try
            {
                // Only LicenseRemoved and LicenseAdded are acted on; a_licenseState is not
                // consulted.
                switch (a_flags)
                {
                    case License.ATLicenseServices.LicenseChangeFlags.LicenseRemoved:
                    {
                        // a license has been removed, update subscriptions
                        Trace(a_userGuid, () => "License removed from user " + a_userGuid.ToString() + " - stop presence", ATLogLevel.TRACE);

                        StopOutboundPresenceForUser(a_userGuid);
                        // Inbound subscriptions end with reason NoLicense here, unlike the
                        // template paths.
                        StopInboundPresenceForUser(a_userGuid, InboundSubscriptionSip.TerminationReason.NoLicense);
                        break;
                    }

                    case License.ATLicenseServices.LicenseChangeFlags.LicenseAdded:
                    {
                        // a license has been added, update subscriptions
                        Trace(a_userGuid, () => "License added to user " + a_userGuid.ToString() + " - enable presence", ATLogLevel.TRACE);

                        // Passing true skips the HasValidLicense query in
                        // StartOutboundPresenceForUser; the presence-function check and the
                        // subscription lookup still apply.
                        StartOutboundPresenceForUser(a_userGuid, true);
                        break;
                    }

                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Presence.ERROR(e);
            }
        }

        public void HandleInboundSubscriptionRequest(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest)
        {
            try
            {
                Trace(a_sipRequest.Header.To.ToURI, a_sipRequest.Header.From.FromURI, () => $"Processing inbound subscription request for presence information");
                // The request goes to the inbound SIP manager; any exception is logged with the To
                // URI and is not passed back to the caller.
                m_inboundSubscriptionManagerSip.AddSubscribeRequest(a_localSipEndPoint, a_remoteSipEndPoint, a_sipRequest);
            }
            catch (Exception exc)
            {
                Log.Presence.ERROR(() => $"Subscribe failed: {a_sipRequest.Header.To.ToURI}\r\nException: {exc}");
            }
        }

        #endregion


        #region Private methods
        /// <summary>
        /// Starts the outbound SIP manager, then the inbound manager, then the inbound SIP manager.
        /// If one throws, those after it are not started, the error is only logged, and start done
        /// is still reported.
        /// </summary>
        public void DoPrepareForStart()
        {
            try
            {
                m_outboundSubscriptionsManagerSip.Start();
                m_inboundSubscriptionsManager.Start();
                m_inboundSubscriptionManagerSip.Start();
            }
            catch (Exception ex)
            {
                Log.Presence.ERROR(() => $"PresenceManager.DoPrepareForStart failed\r\nException: {ex}");
            }

            // NotifyStartDone runs on a pool task and takes m_stateLock on that thread; if the
            // caller holds that lock, a direct call would throw LockRecursionException instead of
            // waiting.
            Task.Run(() =>
            {
                NotifyStartDone();
            });
        }

        public void DoStart()
        {
            // The task is kept in m_doStartTask so DoStop can continue from it.
            m_doStartTask = Task.Run(() =>
            {
                try
                {
                    var subscriptions = m_outboundSubscriptionsManager.GetAllSubscriptions();
                    // The bound comes from the total count, and each subscription gets a delay
                    // drawn from 0 to waitMax ms inclusive; with 20000 subscriptions waitMax is
                    // 60000 ms, spreading the attaches over up to one minute.
                    var waitMax = GetDelayedStartTimeMax(subscriptions.Count);
                    foreach (var subscription in subscriptions)
                    {
                        // Check that the user still has a valid license for presence.
                        if (FederationServices.Instance.IsFederationPresenceFunctionAvailable(subscription.XPhoneUserGuid)
                        && FederationLicenseManager.HasValidLicense(subscription.XPhoneUserGuid))
                        {
                            // Subscriptions whose user lacks the presence function or a valid
                            // license are skipped, not removed.
                            m_outboundSubscriptionsManagerSip.AttachTransport(subscription, m_random.Next(0, waitMax + 1));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the loop, so the remaining subscriptions are not attached,
                    // and it is only logged.
                    Log.Presence.ERROR(() => $"PresenceManager.DoStart failed\r\nException: {ex}");
                }
            });
        }

        public void DoStop()
        {
            // ContinueWith without options runs whether the start task completed, faulted or was
            // cancelled, so stopping always follows a running DoStart rather than overlapping it.
            m_doStartTask.ContinueWith(a_t =>
            {
                // Inbound and outbound sides stop in parallel; on each side the SIP manager stops
                // first and the subscription manager after it. RestartPending goes only to the
                // inbound SIP stop.
                var inboundTask = m_inboundSubscriptionManagerSip.Stop(RestartPending).ContinueWith(a_task =>
                {
                    m_inboundSubscriptionsManager.Stop();
                });
                var outboundTask = m_outboundSubscriptionsManagerSip.Stop().ContinueWith(a_task =>
                {
                    m_outboundSubscriptionsManager.Stop();
                });

                // NotifyStopDone runs once both chains have ended, whatever their outcome.
                Task.WhenAll(inboundTask, outboundTask).ContinueWith(t => { NotifyStopDone(); });
            });
        }

        /// <summary>
        /// Attach a transport to the provided outbound subscription
        /// </summary>
        /// <param name="a_outboundSubscription">Subscription to attach a transport to</param>
        internal void OutboundSubscriptionAttachTransport(OutboundSubscription a_outboundSubscription)
        {
            // Holding the context write lock keeps the state check and the attach together against
            // other holders of that lock; the delay here is 0, so no random spread applies.
            StartReadingOrWriting();
            try
            {
                // Make sure we are still running and have a valid license to prevent corner cases like
                // server got restarted right before license status hell broke loose.
                if (m_actualState is PresenceStateActivated
                    && FederationServices.Instance.IsFederationPresenceFunctionAvailable(a_outboundSubscription.XPhoneUserGuid)
                    && FederationLicenseManager.HasValidLicense(a_outboundSubscription.XPhoneUserGuid))
                {
                    m_outboundSubscriptionsManagerSip.AttachTransport(a_outboundSubscription, 0);
                }
            }
            finally
            {
                FinishReadingOrWriting();
            }
        }

        /// <summary>
        /// Detach the transport from a provided outbound subscription.
        /// </summary>
        /// <param name="a_outboundSubscription">Subscription to detach from</param>
        internal void OutboundSubscriptionDetachTransport(OutboundSubscription a_outboundSubscription)
        {
            StartReadingOrWriting();
            try
            {
                // Detach runs under the same context write lock as attach, so calls through these
                // two wrappers never interleave.
                m_outboundSubscriptionsManagerSip.DetachTransport(a_outboundSubscription);
            }
            finally
            {
                FinishReadingOrWriting();
            }
        }

        private void StartOutboundPresenceForUser(ATGuid a_userGuid, bool a_skipLicenseCheck = false)
        {
            // Checks run in order: presence function, then existence of subscriptions, then
            // license unless skipped; each failing check traces and returns without attaching.
            if (!FederationServices.Instance.IsFederationPresenceFunctionAvailable(a_userGuid))
            {
                Trace(a_userGuid, () => $"StartOutboundPresenceForUser {a_userGuid} - federation is disabled");
                return;
            }

            // The bound uses the total subscription count, not this user's; with 100000 stored
            // subscriptions even a single user's attach may be delayed by up to 300000 ms.
            var waitMax = GetDelayedStartTimeMax(m_outboundSubscriptionsManager.GetSubscriptionCount());
            var subscriptions = m_outboundSubscriptionsManager.GetSubscriptionsByUserGuids(new List<ATGuid>() { a_userGuid });
            if (subscriptions.Count == 0)
            {
                Trace(a_userGuid, () => $"StartOutboundPresenceForUser {a_userGuid} - no subscription found");
                return;
            }

            if (!a_skipLicenseCheck && !FederationLicenseManager.HasValidLicense(a_userGuid))
            {
                Trace(a_userGuid, () => $"StartOutboundPresenceForUser {a_userGuid} - user has no license");
                return;
            }

            foreach (var subscription in subscriptions)
            {
                Trace(subscription, () => $"StartOutboundPresenceForUser {a_userGuid} - subscription found");
                m_outboundSubscriptionsManagerSip.AttachTransport(subscription, m_random.Next(0, waitMax + 1));
            }
        }

        private void StopOutboundPresenceForUser(ATGuid a_userId)
        {
            var subscriptions = m_outboundSubscriptionsManager.GetSubscriptionsByUserGuids(new List<ATGuid>() { a_userId });
            if (subscriptions.Count > 0)
            {
                subscriptions.ForEach(a_s =>
                {
                    Trace(a_s, () => "StopOutboundPresenceForUser - subscription found");
                    // The deactivated event is raised only when DetachTransport returns true.
                    if (m_outboundSubscriptionsManagerSip.DetachTransport(a_s))
                    {
                        a_s.RaiseEventDeactivated();
                    }
                });
            }
            else
            {
                Trace(a_userId, () => $"StopOutboundPresenceForUser - no subscriptions found for user {a_userId}");
            }
        }

        private void StopInboundPresenceForUser(ATGuid a_userId, InboundSubscriptionSip.TerminationReason a_reason)
        {
            // Termination for this user is delegated to the inbound SIP manager with the given
            // reason.
            m_inboundSubscriptionManagerSip.TerminateSubscription(a_userId, a_reason);
        }
        #endregion
    }
}
