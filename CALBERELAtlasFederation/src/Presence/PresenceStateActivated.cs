/*
 * Runs the presence state machine's active phase. It leaves by Stop, which records the restart
 * choice and returns the waiting-for-deactivated state, or by ErrorOccured, which records the
 * error and returns the waiting-going-to-error state. While this state is current, it forwards SIP
 * SUBSCRIBE and NOTIFY requests to the shared presence context, along with user template, license,
 * branch template and XMPP address changes. Each context call sits between a start and finish pair
 * inside try/finally. The context's DoStart runs only when the primary state is reported as
 * Activated.
 */
using System;

using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Resource;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Presence
{
    internal class PresenceStateActivated : PresenceStateBase
    {
        #region Public properties

        public override StateMachine.States State
        {
            get { return StateMachine.States.Activated; }
        }

        public override String Name
        {
            get { return "PresenceManagerStateActivated"; }
        }

        #endregion

        #region Public Methods

        public override void SetToCurrent(IPresenceStateMachine a_manager)
        {
            // Only logs. Entering this state does no context work, unlike the waiting states,
            // whose SetToCurrent drives the context.
            Log.Presence.TRACEHIGH(() => "SetToCurrent in " + Name);
        }

        /// <summary>
        /// the primary state currently changed
        /// </summary>
        /// <param name="a_state">state to which the primary state was changed</param>
        public override void PrimaryStateChanged(IPresenceStateMachine a_manager, StateMachine.States a_state)
        {
            //----------------------
            if (a_state == StateMachine.States.Activated)
            {
                // Starting the context depends on the primary state, and any primary state other
                // than Activated is ignored here.
                a_manager.Context.DoStart();
            }
        }

        /// <param name="a_restart">
        /// true:  restart the module after deactivation
        /// false: don't restart automatically
        /// </param>
        public override IPresenceState Stop(IPresenceStateMachine a_manager, Boolean a_restart = true)
        {
            Log.Presence.TRACEHIGH(() => "Stop in " + Name);

            //-----------------------------------
            // store state
            a_manager.Context.RestartPending = a_restart;

            // The flag is kept on the shared context rather than in this state object, so it
            // outlives the transition. Because a_restart defaults to true, a bare Stop call
            // records a restart request.
            return a_manager.StateWaitingForDeactivated;
        }

        public override IPresenceState ErrorOccured(
            IPresenceStateMachine a_manager,
            ATResourceString a_error)
        {
            // The error is stored before the waiting-going-to-error state is returned.
            // PresenceStateError.Start later sets it back to null.
            Log.Presence.TRACE(() => "ErrorOccured in " + Name);

            //-----------------------------------
            // store the error in context
            a_manager.Context.Error = a_error;

            //-----------------------------------
            return a_manager.StateWaitingGoingToError;
        }

        public override Boolean SipTransportRequestReceived(
            IPresenceStateMachine a_manager,
            SIPEndPoint a_localSipEndPoint,
            SIPEndPoint a_remoteSipEndPoint,
            SIPRequest a_sipRequest)
        {
            // Context is read once, so StartReading, the dispatch and FinishReading all act on the
            // same object.
            IPresenceContext context = a_manager.Context;
            context.StartReading();
            try
            {
                // Only SUBSCRIBE and NOTIFY return true. Every other method falls through to
                // false, the answer the base class gives for every request in states that keep its
                // behavior.
                switch (a_sipRequest.Method)
                {
                    case SIPMethodsEnum.SUBSCRIBE:
                        //-----------------------------
                        context.HandleInboundSubscriptionRequest(
                            a_localSipEndPoint,
                            a_remoteSipEndPoint,
                            a_sipRequest);
                        return true;
                    case SIPMethodsEnum.NOTIFY:
                        //-----------------------------
                        context.RaiseOutboundSubscriptionNotification(
                            a_localSipEndPoint,
                            a_remoteSipEndPoint,
                            a_sipRequest);
                        return true;
                }

                //------------------------------
                return false;

            }
            finally
            {
                // Runs on every exit path: both true returns inside the switch, the false return
                // and any exception thrown by the context handlers.
                context.FinishReading();
            }
        }

        public override void UserTemplateChanged(
            IPresenceStateMachine a_manager,
            object a_sender,
            ATOnUserTemplateChangedEventArgs a_args)
        {
            //-----------------------------------
            a_manager.Context.StartReading();
            try
            {
                a_manager.Context.HandleUserTemplateChanged(
                    a_sender,
                    a_args);
            }
            finally
            {
                //-----------------------------------
                a_manager.Context.FinishReading();
            }
        }

        /// <summary>
        /// The other change handlers take the read bracket, but this one takes the read-or-write
        /// bracket. Its finish call must therefore be the matching FinishReadingOrWriting.
        /// </summary>
        public override void UserLicenseChanged(
            IPresenceStateMachine a_manager,
            ATLicenseServices.LicenseChangeFlags a_flags,
            ATSingleLicenseClient.enumLicenseState a_licenseState,
            ATGuid a_userGuid)
        {
            //-----------------------------------
            a_manager.Context.StartReadingOrWriting();
            try
            {
                a_manager.Context.HandleUserLicenseChanged(
                    a_flags,
                    a_licenseState,
                    a_userGuid);
            }
            finally
            {
                a_manager.Context.FinishReadingOrWriting();
            }
        }

        public override void BranchTemplateChanged(
            IPresenceStateMachine a_manager,
            object a_sender,
            ATOnTemplateChangedEventArgs a_args)
        {
            //-----------------------------------
            a_manager.Context.StartReading();
            try
            {
                a_manager.Context.HandleBranchTemplateChanged(
                    a_sender,
                    a_args);
            }
            finally
            {
                //-----------------------------------
                a_manager.Context.FinishReading();
            }
        }

        public override void UserXmppAddressChanged(
            IPresenceStateMachine a_manager,
            ATGuid a_userGuid,
            ATUri a_newXmppAddress,
            ATUri a_oldXmppAddress)
        {
            //-----------------------------------
            a_manager.Context.StartReading();
            try
            {
                a_manager.Context.HandleUserXmppAddressChanged(
                    a_userGuid,
                    a_newXmppAddress,
                    a_oldXmppAddress);
            }
            finally
            {
                //-----------------------------------
                a_manager.Context.FinishReading();
            }
        }

        #endregion
    }
}
