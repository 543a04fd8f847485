/*
 * Provides the idle state, where Start is accepted and Stop does nothing. Entering it clears the
 * transport, configuration and own route from the shared context. Start stores a new transport and
 * configuration, derives the own route from that configuration and returns the waiting-for-active
 * state.
 */
using System;

using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Visualization.Config;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Presence
{
    internal class PresenceStateDeactivated : PresenceStateBase
    {
        #region Public properties

        public override StateMachine.States State
        {
            get { return StateMachine.States.Deactivated; }
        }

        public override String Name
        {
            get { return "PresenceManagerStateDeactivated"; }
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
                // All three fields are cleared inside one read-or-write bracket, so they become
                // null together.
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
                // The route is derived from the new configuration and replaces the one cleared on
                // entry.
                context.OwnRoute = a_configuration.GetSIPRoute();

                //-----------------------------------
                return a_manager.StateWaitingForActive;
            }
            finally
            {
                // Returning from inside try still runs this finally, so the bracket is closed
                // before the caller receives the next state.
                context.FinishReadingOrWriting();
            }
        }

        public override IPresenceState Stop(IPresenceStateMachine a_manager, Boolean a_restart = true)
        {
            // The base Stop throws InvalidOperationException, but this override returns null, so
            // stopping an idle machine does not raise.
            Log.Presence.TRACEHIGH(() => "Stop in " + Name);

            //-----------------------------------
            return null;
        }

        #endregion
    }
}
