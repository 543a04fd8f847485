/*
 * Runs the chat part of federation as a state machine and routes chat traffic through whichever
 * state is current. The six state objects are created once, and the current one is swapped only by
 * CallStateAndChangeState while holding the state write lock. Lifecycle calls and completion
 * notices ask the current state for its successor. Template, license, address and SIP request
 * events, and the IM callbacks for new sessions and messages, are passed to the current state
 * under the read lock. The Handle* methods hang up or close the SIP dialogues of affected users,
 * and the static Trace overloads filter chat log output by the internal and external SIP URIs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using CALBEREL.Atlas;
using CALBEREL.Atlas.Config;
using CALBEREL.Atlas.ExtensionMethods;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Federation.StateMachine;
using CALBEREL.Atlas.IM;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.Visualization.Config;

using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Chat
{
    /// <summary>
    /// Acts as the IM callback target, the context the chat states work on, a sub state machine for
    /// the federation, and the state set the states switch between.
    /// </summary>
    internal class ChatManager : IIMClientSrvCallbackContract, IChatStateContext, ISubStateMachine, IChatStateMachine
    {
        /// <summary>
        /// Each state is a single instance held for the whole lifetime, so a transition only
        /// repoints m_actualState and never creates a new state object.
        /// </summary>
        private readonly IChatState m_stateActivated;
        private readonly IChatState m_stateDeactivated;
        private readonly IChatState m_stateError;
        private readonly IChatState m_stateWaitingForActive;
        private readonly IChatState m_stateWaitingForDeactivated;
        private readonly IChatState m_stateWaitingGoingToError;
        /// <summary>
        /// Guards m_actualState: transitions take it for writing, and event dispatch takes it for
        /// reading.
        /// </summary>
        private readonly ReaderWriterLockSlim m_stateLock;
        /// <summary>
        /// Guards the shared context data (transport, configuration, route, error) that states use
        /// through StartReading/FinishReading and the write pair; it is separate from the state
        /// lock.
        /// </summary>
        private readonly ReaderWriterLockSlim m_contextLock;
        /// <summary>
        /// The current state; written only inside CallStateAndChangeState under the write lock.
        /// </summary>
        private IChatState m_actualState;

        private readonly SessionManager m_sessionManager;
        private readonly SessionManagerSip m_sessionManagerSip;
        /// <summary>
        /// Raised after each call whose state returned a non-null state, outside the state lock.
        /// </summary>
        public event Action<States, ISubStateMachine> OnStateChanged;

        public ChatManager()
        {
            m_stateLock = new ReaderWriterLockSlim();
            m_contextLock = new ReaderWriterLockSlim();
            // This subscription to a static event is what lets a server shutdown set
            // IsShuttingDown even when Deinitialize is not called.
            ATLoaderServices.ServerStateChanged += ATLoaderServices_ServerStateChanged;
            m_stateActivated = new ChatStateActivated();
            m_stateDeactivated = new ChatStateDeactivated();
            m_stateError = new ChatStateError();
            m_stateWaitingForActive = new ChatStateWaitingForActive();
            m_stateWaitingForDeactivated = new ChatStateWaitingForDeactivated();
            m_stateWaitingGoingToError = new ChatStateWaitingGoingToError();

            // The SIP session manager is built first because SessionManager receives it in its
            // constructor.
            m_sessionManagerSip = new SessionManagerSip(this);
            m_sessionManager = new SessionManager(this, m_sessionManagerSip);

            // Starts deactivated, and runs that state's entry logic directly because no transition
            // call is made for the initial state.
            m_actualState = m_stateDeactivated;
            m_actualState.SetToCurrent(this);
        }

        private void ATLoaderServices_ServerStateChanged(ATServerState a_serverState)
        {
            if (a_serverState == ATServerState.ServerStateShutdownInProgress)
                IsShuttingDown = true;
        }

        /// <summary>
        /// Set by Deinitialize or by a shutdown notice, and reset by Initialize; DoNewSession hands
        /// it to SessionManager.NewSession.
        /// </summary>
        private bool IsShuttingDown { get; set; }

        /// <summary>
        /// Clears the shutdown flag before registering this object with the IM services, so
        /// callbacks that arrive during registration do not see a stale true.
        /// </summary>
        public void Initialize()
        {
            IsShuttingDown = false;
            IMServices.Instance.Initialize(this);
        }

        /// <summary>
        /// Sets the flag first so that sessions requested while IM services shut down are created
        /// with the shutdown flag set.
        /// </summary>
        public void Deinitialize()
        {
            IsShuttingDown = true;
            IMServices.Instance.Deinitialize();
        }

        #region IChatStateMachine

        IChatState IChatStateMachine.StateActivated
        {
            get { return m_stateActivated; }
        }

        IChatState IChatStateMachine.StateDeactivated
        {
            get { return m_stateDeactivated; }
        }

        IChatState IChatStateMachine.StateError
        {
            get { return m_stateError; }
        }

        IChatState IChatStateMachine.StateWaitingForActive
        {
            get { return m_stateWaitingForActive; }
        }

        IChatState IChatStateMachine.StateWaitingForDeactivated
        {
            get { return m_stateWaitingForDeactivated; }
        }

        IChatState IChatStateMachine.StateWaitingGoingToError
        {
            get { return m_stateWaitingGoingToError; }
        }

        /// <summary>
        /// Completion notices go through the same transition path as Activate and Stop, so the
        /// current state decides what the notice means, for example WaitingForActive moving on to
        /// Activated.
        /// </summary>
        void IChatStateMachine.NotifyStartDone()
        {
            CallStateAndChangeState
                (
                    (a_state, a_ctx) => { return a_state.StartDone(a_ctx); }
                );
        }

        void IChatStateMachine.NotifyStopDone()
        {
            CallStateAndChangeState
                (
                    (a_state, a_ctx) => { return a_state.StopDone(a_ctx); }
                );
        }

        /// <summary>
        /// The error text is captured by the lambda and handed to the current state, which chooses
        /// the next state.
        /// </summary>
        void IChatStateMachine.NotifyErrorOccured(ATResourceString a_error)
        {
            CallStateAndChangeState
                (
                    (a_state, a_ctx) => { return a_state.ErrorOccured(a_ctx, a_error); }
                );
        }

        void IChatStateMachine.NotifyErrorDone()
        {
            CallStateAndChangeState
                (
                    (a_state, a_ctx) => { return a_state.ErrorDone(a_ctx); }
                );
        }

        #endregion IChatStateMachine

        #region IChatStateContext

        /// <summary>
        /// The manager is its own context; states reach shared data and session operations through
        /// this instance.
        /// </summary>
        public IChatStateContext Context
        {
            get { return this; }
        }

        /// <summary>
        /// Errors from the lock, such as a second entry on the same thread (ReaderWriterLockSlim
        /// does not allow recursion by default), are logged and not passed to the caller.
        /// </summary>
        public void StartReading()
        {
            try
            {
                m_contextLock.EnterReadLock();
            }
            catch (Exception l_ex)
            {
                Log.Chat.ERROR(l_ex);
            }
        }

        /// <summary>
        /// Must pair with a preceding StartReading on the same thread; exiting a read lock that is
        /// not held throws, and that exception is logged here.
        /// </summary>
        public void FinishReading()
        {
            try
            {
                m_contextLock.ExitReadLock();
            }
            catch (Exception l_ex)
            {
                Log.Chat.ERROR(l_ex);
            }
        }

        /// <summary>
        /// Takes the exclusive lock; as with the read variant, failures are only logged.
        /// </summary>
        public void StartReadingOrWriting()
        {
            try
            {
                m_contextLock.EnterWriteLock();
            }
            catch (Exception l_ex)
            {
                Log.Chat.ERROR(l_ex);
            }
        }

        public void FinishReadingOrWriting()
        {
            try
            {
                m_contextLock.ExitWriteLock();
            }
            catch (Exception l_ex)
            {
                Log.Chat.ERROR(l_ex);
            }
        }

        public SIPTransport SipTransport { get; set; }

        public CFGFederationSettings Configuration { get; set; }

        public SIPRoute OwnRoute { get; set; }

        public ATResourceString Error { get; set; }

        /// <summary>
        /// Called by states during transitions to drop every open dialogue through the session
        /// manager.
        /// </summary>
        void IChatStateContext.CloseAllDialoges()
        {
            m_sessionManager.CloseAllDialogues();
        }

        /// <summary>
        /// Lets a state hand an incoming SIP request to the SIP session manager once it has decided
        /// the request may be handled in that state.
        /// </summary>
        bool IChatStateContext.DoSipTransportRequestReceived
        (
            SIPEndPoint a_localSipEndPoint,
            SIPEndPoint a_remoteSipEndPoint,
            SIPRequest a_sipRequest
        )
        {
            return m_sessionManagerSip.SipTransportRequestReceived(a_localSipEndPoint, a_remoteSipEndPoint, a_sipRequest);
        }

        /// <summary>
        /// Passes the manager's shutdown flag along with the session data, so the session manager
        /// knows whether the server is shutting down.
        /// </summary>
        Task<IMSendMessageInfo> IChatStateContext.DoNewSession
        (
            DateTime a_sessionId,
            Tuple<ATUri, string> a_from,
            List<ATUri> a_to,
            IMSessionInfo a_sessionInfo,
            IMMessage a_message,
            List<DateTime> a_mergeToMUC,
            ATUri a_creator
        )
        {
            return m_sessionManager.NewSession(a_sessionId, a_from, a_to, a_sessionInfo, a_message, a_mergeToMUC, a_creator, IsShuttingDown);
        }

        Task<IMSendMessageInfo> IChatStateContext.DoNewMessage
        (
            DateTime a_sessionId,
            List<IMMessage> a_messages
        )
        {
            return m_sessionManager.NewMessage(a_sessionId, a_messages);
        }

        void IChatStateContext.RejectInvite
        (
            SIPRequest a_sipRequest,
            string a_reason
        )
        {
            m_sessionManagerSip.RejectInvite(a_sipRequest, a_reason);
        }

        #endregion IChatStateContext

        #region ISubStateMachine

        /// <summary>
        /// Reads Error under the context read lock, the same lock states use when they write it.
        /// </summary>
        ATResourceString ISubStateMachine.LastError
        {
            get
            {
                return m_contextLock.ProcessInReadLock<ATResourceString>
                (
                    () =>
                    {
                        return this.Error;
                    }
                );
            }
        }

        string ISubStateMachine.Name
        {
            get { return "Chat StateMachine"; }
        }

        /// <summary>
        /// Transport and configuration go to the current state's Start, which returns the next
        /// state, for example a waiting state until NotifyStartDone arrives.
        /// </summary>
        void ISubStateMachine.Activate
        (
            SIPTransport a_transport,
            CFGFederationSettings a_configuration
        )
        {
            CallStateAndChangeState
                (
                    (a_state, a_context) => { return a_state.Start(a_context, a_transport, a_configuration); }
                );
        }

        /// <summary>
        /// The restart flag is not passed on; Stop is handled the same way whatever its value.
        /// </summary>
        void ISubStateMachine.Stop(bool a_restart)
        {
            CallStateAndChangeState
                (
                    (a_state, a_context) => { return a_state.Stop(a_context); }
                );
        }

        /// <summary>
        /// Central transition routine: under the state write lock it calls the given member on the
        /// current state and, if a different state comes back, activates it and makes it current.
        /// </summary>
        private void CallStateAndChangeState(Func<IChatState, IChatStateMachine, IChatState> a_call)
        {
            IChatState l_newState = null;
            try
            {
                m_stateLock.EnterWriteLock();
                // A null result means the call causes no transition; the method returns, and the
                // finally block raises no event.
                l_newState = a_call(m_actualState, this);
                if (l_newState == null)
                    return;

                // States are compared by their State value. When the result equals the current
                // state, no entry logic runs, but the finally block still raises OnStateChanged
                // because l_newState is not null.
                if (m_actualState.State == l_newState.State)
                    return;

                // Entry logic of the new state runs while m_actualState still points to the old
                // one and the write lock is held, so no event dispatch sees the new state before
                // it is set up.
                l_newState.SetToCurrent(this);

                Log.Chat.TRACEHIGH(() => String.Format("Change State from '{0}' to '{1}'", m_actualState.State, l_newState.State));
                m_actualState = l_newState;
            }
            catch (Exception l_ex)
            {
                Log.Chat.ERROR(l_ex);
            }
            finally
            {
                try
                {
                    // Exit errors are logged so that the event below is still raised.
                    m_stateLock.ExitWriteLock();
                }
                catch (Exception l_ex)
                {
                    Log.Chat.ERROR(l_ex);
                }
                // Raised after the lock is released, so handlers can read ActualState; taking the
                // read lock while still holding the write lock on the same thread would throw.
                if (l_newState != null && OnStateChanged != null)
                    OnStateChanged(l_newState.State, this);
            }
        }

        /// <summary>
        /// Dispatches an event to the current state under the read lock without a transition, so
        /// several events may run at once but never during a transition.
        /// </summary>
        private void CallStateWithoutChangeState
        (
            Action<IChatState, IChatStateContext> a_call
        )
        {
            m_stateLock.ProcessInReadLock
                (
                    () => { a_call(m_actualState, this); }
                );
        }

        States ISubStateMachine.ActualState
        {
            get
            {
                return m_stateLock.ProcessInReadLock
                (
                    () => { return m_actualState.State; }
                );
            }
        }

        #endregion ISubStateMachine

        /// <summary>
        /// Primary state changes need no handling here; the body is empty.
        /// </summary>
        public void PrimaryStateChanged(States a_primaryState)
        {
        }

        bool ISubStateMachine.SipTransportResponseReceived
        (
            SIPEndPoint a_localSipEndPoint,
            SIPEndPoint a_remoteSipEndPoint,
            SIPResponse a_sipResponse
        )
        {
            // The chat machine handles no SIP responses; returning false leaves them to other sub
            // state machines.
            return false;
        }

        /// <summary>
        /// Each of the following forwards an event to the current state, so whether an event has an
        /// effect depends on the state, for example on whether chat is active.
        /// </summary>
        void ISubStateMachine.BranchTemplateChanged
        (
            object a_sender,
            ATOnTemplateChangedEventArgs a_args
        )
        {
            CallStateWithoutChangeState
                (
                    (a_state, a_context) =>
                    {
                        a_state.BranchTemplateChanged(this, a_sender, a_args);
                    }
                );
        }

        void ISubStateMachine.UserTemplateChanged
        (
            object a_sender,
            ATOnUserTemplateChangedEventArgs a_args
        )
        {
            CallStateWithoutChangeState
                (
                    (a_state, a_context) =>
                    {
                        a_state.UserTemplateChanged(this, a_sender, a_args);
                    }
                );
        }

        void ISubStateMachine.UserLicenseChanged
        (
            License.ATLicenseServices.LicenseChangeFlags a_flags,
            License.ATSingleLicenseClient.enumLicenseState a_licenseState,
            ATGuid a_userGuid
        )
        {
            CallStateWithoutChangeState
                (
                    (a_state, a_context) =>
                    {
                        a_state.UserLicenseChanged(this, a_flags, a_licenseState, a_userGuid);
                    }
                );
        }

        void ISubStateMachine.UserXmppAddressChanged
        (
            ATGuid a_userGuid,
            ATUri a_newXmppAddress,
            ATUri a_oldXmppAddress
        )
        {
            CallStateWithoutChangeState
                (
                    (a_state, a_context) =>
                    {
                        a_state.UserXmppAddressChanged(this, a_userGuid, a_newXmppAddress, a_oldXmppAddress);
                    }
                );
        }

        bool ISubStateMachine.SipTransportRequestReceived
        (
            SIPEndPoint a_localSipEndPoint,
            SIPEndPoint a_remoteSipEndPoint,
            SIPRequest a_sipRequest
        )
        {
            // The result is set inside the lambda; the local keeps it after the read lock is
            // released so it can be returned.
            bool l_isProcessed = false;
            CallStateWithoutChangeState
                (
                    (a_state, a_context) =>
                    {
                        l_isProcessed = a_state.SipTransportRequestReceived(this, a_localSipEndPoint, a_remoteSipEndPoint, a_sipRequest);
                    }
                );

            return l_isProcessed;
        }

        #region IIMClientSrvCallbackContract

        Task<IMSendMessageInfo> IIMClientSrvCallbackContract.NewSession(DateTime a_sessionId, Tuple<ATUri, string> a_from, List<ATUri> a_to, IMSessionInfo a_sessionInfo, IMMessage a_message, List<DateTime> a_mergeToMUC, ATUri a_creator)
        {
            // New sessions go through the current state, which may refuse them or call
            // DoNewSession; this is the path from IM callback through state to session manager.
            return m_stateLock.ProcessInReadLock(() =>
            {
                return this.m_actualState.NewSession(this, a_sessionId, a_from, a_to, a_sessionInfo, a_message, a_mergeToMUC, a_creator);
            });
        }

        void IIMClientSrvCallbackContract.MemberStateChanged(DateTime a_sessionId, Dictionary<ATUri, IMChatState> a_members)
        {
            // Member state changes skip the state machine and go straight to the session manager,
            // with no state lock taken.
            m_sessionManager.MemberStateChanged(a_sessionId, a_members);
        }

        Task<IMSendMessageInfo> IIMClientSrvCallbackContract.NewMessage(DateTime a_sessionId, List<IMMessage> a_messages)
        {
            // New messages are filtered by the current state like new sessions; only the state can
            // forward them to DoNewMessage.
            return m_stateLock.ProcessInReadLock(() =>
            {
                return this.m_actualState.NewMessage(this, a_sessionId, a_messages);
            });
        }

        void IIMClientSrvCallbackContract.CloseSession(DateTime a_sessionId, ATUri a_closer)
        {
            // Closing a session also skips the state machine, so the session manager handles it in
            // every state.
            m_sessionManager.CloseSession(a_sessionId, a_closer);
        }

        void IIMClientSrvCallbackContract.TagChanged(DateTime a_sessionId, string a_tag)
        {
            // Tag changes are traced only and have no further effect.
            Log.Chat.TRACE(() => "ChatManager.TagChanged: "
                + IMChatSession.FormatSessionId(a_sessionId) + ", Tag=" + a_tag);
        }

        void IIMClientSrvCallbackContract.SubjectChanged(DateTime a_sessionId, string a_subject)
        {
            Log.Chat.TRACE(() => "ChatManager.SubjectChanged: "
                + IMChatSession.FormatSessionId(a_sessionId) + ", Subject=" + a_subject);
        }

        #endregion IIMClientSrvCallbackContract

        #region Methods for HandleTemplate & HandleLicense

        /// <summary>
        /// Reacts to a user's template change by ending chat sessions that the new template does
        /// not allow; a null argument is ignored.
        /// </summary>
        public void HandleUserTemplateChanged(object a_sender, ATOnUserTemplateChangedEventArgs a_args)
        {
            if (a_args == null)
                return;

            switch (a_args.Action)
            {
                case ATOnUserTemplateChangedEventArgs.EnAction.Added:

                    // A user added to a template keeps their sessions only if federation chat is
                    // still available; otherwise each of their SIP sessions is hung up. The ?.
                    // covers a null list of sessions.
                    if (!FederationServices.Instance.IsFederationChatFunctionAvailable(a_args.User))
                    {
                        List<DateTime> sessionIds = m_sessionManagerSip.GetXPhoneSessionIdsByUserId(a_args.User);
                        sessionIds?.ForEach((id) => m_sessionManagerSip.HangUpDialogue(id));
                    }
                    break;

                case ATOnUserTemplateChangedEventArgs.EnAction.Removed:
                    // A removed user has all their chat sessions closed, not just those that lost
                    // the chat function.
                    this.CloseChatSessionsForUser(a_args.User);
                    break;

                default:
                    // Any other action is only traced for the user.
                    Trace(a_args.User, () => $"Applying action: '{a_args.Action}' for user: '{a_args.User}'");
                    break;
            }
        }

        private void CloseChatSessionsForUser(ATGuid a_userId)
        {
            try
            {
                // The SIP session ids of the user go to the session manager together with the user
                // id, so it can close the dialogues tied to those ids.
                List<DateTime> dateTimes = m_sessionManagerSip.GetXPhoneSessionIdsByUserId(a_userId);
                m_sessionManager.CloseDialoguesByUser(a_userId, dateTimes);
            }
            catch (Exception l_ex)
            {
                Log.Chat.ERROR(l_ex);
            }
        }

        public void HandleUserLicenseChanged
        (
            License.ATLicenseServices.LicenseChangeFlags a_flags,
            License.ATSingleLicenseClient.enumLicenseState a_licenseState,
            CALBEREL.Atlas.ATGuid a_userGuid
        )
        {
            // Only a state of NotAvailable counts as missing; every other license state leaves the
            // user's sessions alone.
            if (this.IsMissing(a_licenseState))
            {
                List<DateTime> sessionIds = m_sessionManagerSip.GetXPhoneSessionIdsByUserId(a_userGuid);
                sessionIds?.ForEach((id) => m_sessionManagerSip.HangUpDialogue(id));
            }
        }

        private bool IsMissing(License.ATSingleLicenseClient.enumLicenseState a_licenseState)
        {
            return a_licenseState == License.ATSingleLicenseClient.enumLicenseState.NotAvailable;
        }

        /// <summary>
        /// Finds every user in the changed configuration groups and hangs up the sessions of those
        /// who can no longer use federation chat.
        /// </summary>
        public void HandleBranchTemplateChanged(object a_sender, ATOnTemplateChangedEventArgs a_args)
        {
            if (!IsValid(a_args))
                return;

            // The affected users are found by the config groups in the event, not by the sender.
            List<ATGuid> affectedUsers = FederationManagerServices.UserManager.UserGetByConfigGroup(a_args.ConfigGroups);

            foreach (ATGuid user in affectedUsers)
            {
                if (!FederationServices.Instance.IsFederationChatFunctionAvailable(user))
                {
                    List<DateTime> sessionIds = m_sessionManagerSip.GetXPhoneSessionIdsByUserId(user);
                    sessionIds?.ForEach((id) => m_sessionManagerSip.HangUpDialogue(id));
                }
            }
        }

        /// <summary>
        /// Accepts only events for the Federation or InstantMessaging function, compared by exact
        /// case-sensitive match; a null argument is rejected.
        /// </summary>
        private static bool IsValid(ATOnTemplateChangedEventArgs a_args)
        {
            if (a_args == null)
                return false;

            return a_args.Function == "Federation" || a_args.Function == "InstantMessaging";
        }

        public void HandleUserXmppAddressChanged(ATGuid a_userGuid, ATUri a_newXmppAddress, ATUri a_oldXmppAddress)
        {
            try
            {
                // Traced at medium level so the address change shows up at a lower trace level
                // than the HIGH default.
                Trace(a_userGuid, () => $"XmppAddress changed new: {a_newXmppAddress} old: {a_oldXmppAddress}", ATLogLevel.MEDIUM);

                foreach (DateTime sessionId in m_sessionManagerSip.GetXPhoneSessionIdsByUserId(a_userGuid))
                {
                    // For each session of the user, the dialogue is hung up first, and then the
                    // session is moved from the old address to the new one.
                    this.m_sessionManagerSip.HangUpDialogue(sessionId);
                    this.m_sessionManagerSip.UpdateUserAddress(sessionId, a_newXmppAddress, a_oldXmppAddress);
                }
            }
            catch (Exception l_ex)
            {
                Log.Presence.ERROR(l_ex);
            }
        }

        #endregion

        #region Log Trace

        /// <summary>
        /// Each public Trace overload turns its context object into two deferred URI lookups, an
        /// internal and an external one, for the URI filter. Here the To URI is internal and the
        /// From URI is external.
        /// </summary>
        internal static void Trace
        (
            SIPRequest a_sipRequest,
            Func<object> a_messageFunc,
            ATLogLevel a_level = ATLogLevel.HIGH,
            ATLogEventType a_type = ATLogEventType.STATISTIC,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0
        )
        {
            Trace(
                () => a_sipRequest?.Header?.To?.ToURI,
                () => a_sipRequest?.Header?.From?.FromURI,
                a_messageFunc,
                a_level,
                a_type,
                a_memberName,
                a_filePath,
                a_lineNumber
            );
        }

        internal static void Trace
        (
            ImSessionSip a_imSessionSip,
            Func<object> a_messageFunc,
            ATLogLevel a_level = ATLogLevel.HIGH,
            ATLogEventType a_type = ATLogEventType.STATISTIC,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0
        )
        {
            // For a SIP session, the local user field gives the internal URI and the remote user
            // field the external one.
            Trace(
                () => a_imSessionSip?.LocalSipUserField?.URI,
                () => a_imSessionSip.RemoteSipUserField.URI,
                a_messageFunc,
                a_level,
                a_type,
                a_memberName,
                a_filePath,
                a_lineNumber
            );
        }

        internal static void Trace
        (
            IMMessage a_imSessionSip,
            Func<object> a_messageFunc,
            ATLogLevel a_level = ATLogLevel.HIGH,
            ATLogEventType a_type = ATLogEventType.STATISTIC,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0
        )
        {
            // For a message, the internal URI is the sender mapped to a local XMPP account, and
            // the external URI is the sender itself.
            Trace(
                () => a_imSessionSip is null ? null : a_imSessionSip.Sender.ToLocalUserXmppAccount(true)?.ToSipUri(),
                () => a_imSessionSip.Sender.ToSipUri(),
                a_messageFunc,
                a_level,
                a_type,
                a_memberName,
                a_filePath,
                a_lineNumber
            );
        }

        internal static void Trace
        (
            ATUri a_imSessionSip,
            Func<object> a_messageFunc,
            ATLogLevel a_level = ATLogLevel.HIGH,
            ATLogEventType a_type = ATLogEventType.STATISTIC,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0
        )
        {
            // A single URI has only an internal side; the external lookup returns null.
            Trace(
                () => a_imSessionSip.ToLocalUserXmppAccount(true)?.ToSipUri(),
                () => null,
                a_messageFunc,
                a_level,
                a_type,
                a_memberName,
                a_filePath,
                a_lineNumber
            );
        }

        private static void Trace
        (
            ATGuid a_userId,
            Func<object> a_messageFunc,
            ATLogLevel a_level = ATLogLevel.HIGH,
            ATLogEventType a_type = ATLogEventType.STATISTIC,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0
        )
        {
            // Resolves the user's SIP URI from the user guid only when the trace level is active,
            // because the lookup is deferred.
            Trace(
                () => UserManagerServices.GetSipUriByUserGuid(a_userId),
                () => null,
                a_messageFunc,
                a_level,
                a_type,
                a_memberName,
                a_filePath,
                a_lineNumber
            );
        }

        internal static void Trace
        (
            Dictionary<ATUri, IMChatState> a_members,
            Func<object> a_messageFunc,
            ATLogLevel a_level = ATLogLevel.HIGH,
            ATLogEventType a_type = ATLogEventType.STATISTIC,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0
        )
        {
            // The level check comes before the member scan because, unlike the other overloads,
            // the URIs are computed eagerly here.
            if (!Log.Chat.IsActive(a_level))
                return;

            (SIPURI, SIPURI) sipUris = GetMembersAsSipUri(a_members);

            Trace(
                () => sipUris.Item1,
                () => sipUris.Item2,
                a_messageFunc,
                a_level,
                a_type,
                a_memberName,
                a_filePath,
                a_lineNumber
            );
        }

        /// <summary>
        /// Takes the first entry as the internal URI and the second as the external one, then
        /// stops. Three members A, B, C give (A, B), one member gives (A, null), and an empty
        /// dictionary gives (null, null).
        /// </summary>
        private static (SIPURI, SIPURI) GetMembersAsSipUri(Dictionary<ATUri, IMChatState> a_members)
        {
            SIPURI l_internal = null;
            SIPURI l_external = null;

            foreach (KeyValuePair<ATUri, IMChatState> imChatState in a_members)
            {
                if (null == l_internal)
                {
                    l_internal = imChatState.Key.ToLocalUserXmppAccount(true).ToSipUri();
                }
                else
                {
                    l_external = imChatState.Key.ToLocalUserXmppAccount(true).ToSipUri();
                }

                if (null != l_external)
                    break;
            }

            return (l_internal, l_external);
        }

        private static void Trace
        (
            Func<SIPURI> a_getInternal,
            Func<SIPURI> a_getExternal,
            Func<object> a_messageFunc,
            ATLogLevel a_level = ATLogLevel.HIGH,
            ATLogEventType a_type = ATLogEventType.STATISTIC,
            [CallerMemberName] string a_memberName = "",
            [CallerFilePath] string a_filePath = "",
            [CallerLineNumber] int a_lineNumber = 0
        )
        {
            // Checked first so that none of the URI lookups run when this level is off.
            if (!Log.Chat.IsActive(a_level))
                return;

            // Both lookups run only here, after the level check, and their results decide whether
            // the filter hides the message.
            if (HideTrace(a_getInternal.Invoke(), a_getExternal.Invoke()))
                return;

            Log.Chat.TRACE(a_messageFunc, a_type, a_level, a_memberName, a_filePath, a_lineNumber);
        }

        private static bool HideTrace(SIPURI a_internal, SIPURI a_external)
        {
            string l_filter = ATConfigFile.FederationTraceUriFilter;
            // With no filter set, or only whitespace, nothing is hidden.
            if (String.IsNullOrWhiteSpace(l_filter))
                return false;
            l_filter = l_filter.ToLowerInvariant();

            // URIs are compared without parameters, so parameters cannot cause a match; a null URI
            // becomes an empty string, which never contains a non-empty filter.
            string l_inner = a_internal == null ? "" : a_internal.ToParameterlessString().ToLowerInvariant();
            string l_outer = a_external == null ? "" : a_external.ToParameterlessString().ToLowerInvariant();

            return !(l_inner.Contains(l_filter) || l_outer.Contains(l_filter));
        }

        #endregion
    }
}
