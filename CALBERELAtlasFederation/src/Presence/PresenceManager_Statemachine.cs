/*
 * Runs the presence state machine: m_actualState holds the current state object, and each public
 * entry point hands its event to that object through one of two helpers. Activate, Stop and the
 * Notify methods go through CallStateAndChangeState under the write lock and install the state the
 * callback returns. Every other entry point goes through CallStateWithoutChangeState under the
 * read lock and leaves the state unchanged. OnStateChanged is raised only after a real transition
 * and only once the lock is released.
 */
using System;
using CALBEREL.Atlas.Federation.Extensions;

namespace CALBEREL.Atlas.Federation.Presence
{
    partial class PresenceManager
    {
        private IPresenceState m_actualState;

        /// <summary>
        /// Each access creates a new state object, so states are compared by their State value, not
        /// by reference.
        /// </summary>
        public IPresenceState StateActivated => new PresenceStateActivated();
        public IPresenceState StateDeactivated => new PresenceStateDeactivated();
        public IPresenceState StateError => new PresenceStateError();
        public IPresenceState StateWaitingForActive => new PresenceStateWaitingForActive();
        public IPresenceState StateWaitingForDeactivated => new PresenceStateWaitingForDeactivated();
        public IPresenceState StateWaitingGoingToError => new PresenceStateWaitingGoingToError();

        public IPresenceContext Context => this;


        /// <summary>
        /// The callback runs under the write lock and returns the next state or null. Null, or a
        /// state with the same State value, leaves m_actualState unchanged and raises no event; the
        /// early return still releases the lock through finally.
        /// </summary>
        private void CallStateAndChangeState(Func<IPresenceState, IPresenceStateMachine, IPresenceState> a_call)
        {
            IPresenceState newState = null;

            try
            {
                m_stateLock.EnterWriteLock();
                newState = a_call(m_actualState, this);

                if (newState != null)
                {
                    if (m_actualState.State == newState.State)
                    {
                        return;
                    }

                    // SetToCurrent runs before m_actualState is replaced, so while it runs
                    // ActualState still reports the old state.
                    newState.SetToCurrent(this);

                    Log.Presence.TRACEHIGH(() => { return $"Change State from '{m_actualState.State}' to '{newState.State}'"; });
                    m_actualState = newState;
                }
            }
            catch (Exception e)
            {
                Log.Presence.ERROR(e);
                throw;
            }
            finally
            {
                try
                {
                    m_stateLock.ExitWriteLock();
                }
                catch (Exception e)
                {
                    Log.Presence.ERROR(e);
                    throw;
                }
            }

            // Raised after the write lock is released, so a handler can call back into the state
            // machine on this thread without a recursion error.
            if (newState != null)
            {
                OnStateChanged?.Invoke(newState.State, this);
            }
        }
        /// <summary>
        /// Read-lock variant for events that do not change state; several can run at once, but they
        /// wait while a transition holds the write lock. Callback exceptions are logged and
        /// rethrown; an exception while releasing the lock is only logged, unlike in the write
        /// variant.
        /// </summary>
        private void CallStateWithoutChangeState(Action<IPresenceState, IPresenceStateMachine> a_call)
        {
            try
            {
                m_stateLock.EnterReadLock();
                a_call.Invoke(m_actualState, this);
            }
            catch (Exception e)
            {
                Log.Presence.ERROR(e);
                throw;
            }
            finally
            {
                try
                {
                    m_stateLock.ExitReadLock();
                }
                catch (Exception e)
                {
                    Log.Presence.ERROR(e);
                }
            }
        }
        /// <summary>
        /// Same as the void variant but returns the callback's result.
        /// </summary>
        private T CallStateWithoutChangeState<T>(Func<IPresenceState, IPresenceStateMachine, T> a_call)
        {
            try
            {
                m_stateLock.EnterReadLock();
                return a_call(m_actualState, this);
            }
            catch (Exception e)
            {
                Log.Presence.ERROR(e);
                throw;
            }
            finally
            {
                try
                {
                    m_stateLock.ExitReadLock();
                }
                catch (Exception e)
                {
                    Log.Presence.ERROR(e);
                }
            }
        }

        public void Activate(SIPSorcery.SIP.SIPTransport a_transport, Visualization.Config.CFGFederationSettings a_configuration)
        {

            CallStateAndChangeState((a_state, a_context) => a_state.Start(a_context, a_transport, a_configuration));
        }

        public void Stop(bool a_restart)
        {
            CallStateAndChangeState((a_state, a_context) => a_state.Stop(a_context, a_restart));
        }

        public void PrimaryStateChanged(Federation.StateMachine.States a_primaryState)
        {
            CallStateWithoutChangeState((a_state, a_context) => a_state.PrimaryStateChanged(a_context, a_primaryState));
        }

        public bool SipTransportRequestReceived(SIPSorcery.SIP.SIPEndPoint a_localSipEndPoint, SIPSorcery.SIP.SIPEndPoint a_remoteSipEndPoint, SIPSorcery.SIP.SIPRequest a_sipRequest)
        {
            // The current state decides whether the request was handled.
            return CallStateWithoutChangeState((a_state, a_context) => a_state.SipTransportRequestReceived(a_context, a_localSipEndPoint, a_remoteSipEndPoint, a_sipRequest));
        }

        public bool SipTransportResponseReceived(SIPSorcery.SIP.SIPEndPoint a_localSipEndPoint, SIPSorcery.SIP.SIPEndPoint a_remoteSipEndPoint, SIPSorcery.SIP.SIPResponse a_sipResponse)
        {
            // Responses are never claimed, and the state is not consulted.
            return false;
        }

        public void BranchTemplateChanged(object a_sender, User.ATOnTemplateChangedEventArgs a_args)
        {
            CallStateWithoutChangeState((a_state, a_context) => a_state.BranchTemplateChanged(a_context, a_sender, a_args));
        }

        public void UserTemplateChanged(object a_sender, User.ATOnUserTemplateChangedEventArgs a_args)
        {
            CallStateWithoutChangeState((a_state, a_context) => a_state.UserTemplateChanged(a_context, a_sender, a_args));

        }

        public void UserLicenseChanged(License.ATLicenseServices.LicenseChangeFlags a_flags, License.ATSingleLicenseClient.enumLicenseState a_licenseState, ATGuid a_userGuid)
        {
            CallStateWithoutChangeState((a_state, a_context) => a_state.UserLicenseChanged(a_context, a_flags, a_licenseState, a_userGuid));
        }

        public void UserXmppAddressChanged(ATGuid a_userGuid, ATUri a_newXmppAddress, ATUri a_oldXmppAddress)
        {
            CallStateWithoutChangeState((a_state, a_context) => a_state.UserXmppAddressChanged(a_context, a_userGuid, a_newXmppAddress, a_oldXmppAddress));
        }
    }
}
