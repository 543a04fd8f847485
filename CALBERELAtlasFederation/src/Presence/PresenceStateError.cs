/*
 * Provides the error state. Entering it clears the transport, configuration and own route from the
 * shared context. Start is the way out: it stores a new transport, configuration and derived
 * route, sets the stored error to null and returns the waiting-for-active state. Stop returns null
 * instead of throwing as the base class does.
 */
using System;

using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Visualization.Config;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Presence
{
    internal class PresenceStateError : PresenceStateBase
    {
        #region Public properties

        public override StateMachine.States State
        {
            get { return StateMachine.States.Error; }
        }

        public override String Name
        {
            get { return "PresenceManagerStateError"; }
        }

        #endregion

        #region Public Methods

        public override void SetToCurrent(IPresenceStateMachine a_manager)
        {
            Log.Presence.TRACEHIGH(() => Name, () => "SetToCurrent in " + Name);

            IPresenceContext context = a_manager.Context;
            context.StartReadingOrWriting();
            try
            {
                // The stored error is not touched here, so it stays readable while this state is
                // current; only Start resets it.
                context.SipTransport = null;
                context.Configuration = null;
                context.OwnRoute = null;
            }
            finally
            {
                context.FinishReadingOrWriting();
            }
        }

        public override IPresenceState Start(
            IPresenceStateMachine a_manager,
            SIPTransport a_transport,
            CFGFederationSettings a_configuration)
        {
            Log.Presence.TRACEHIGH(() => "Start in " + Name);

            IPresenceContext context = a_manager.Context;
            context.StartReadingOrWriting();
            try
            {
                //-----------------------------------
                // store sip transport
                context.SipTransport = a_transport;

                //-----------------------------------
                // store configuration
                context.Configuration = a_configuration;
                // This Start differs from the deactivated state's Start only by also setting
                // context.Error to null, which drops the error recorded by ErrorOccured in the
                // activated state.
                context.OwnRoute = a_configuration.GetSIPRoute();

                //-----------------------------------
                context.Error = null;

                //-----------------------------------
                return a_manager.StateWaitingForActive;
            }
            finally
            {
                // Releases the context on a normal return and on an exception alike.
                context.FinishReadingOrWriting();
            }
        }

        public override IPresenceState Stop(IPresenceStateMachine a_manager, Boolean a_restart = true)
        {
            Log.Presence.TRACEHIGH(() => "Stop in " + Name);

            //-----------------------------------
            return null;
        }

        #endregion

    }
}
