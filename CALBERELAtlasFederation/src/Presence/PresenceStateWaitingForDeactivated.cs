/*
 * Provides the step between Stop and Deactivated. Entering it calls the context's DoStop, and
 * StopDone returns the deactivated state, whose entry clears the transport, configuration and
 * route. ErrorOccured and the other base transitions throw InvalidOperationException here.
 */
using System;

using CALBEREL.Atlas.Federation.Extensions;

namespace CALBEREL.Atlas.Federation.Presence
{
    internal class PresenceStateWaitingForDeactivated : PresenceStateBase
    {
        #region Public properties

        public override StateMachine.States State
        {
            get { return StateMachine.States.WaitingForDeactivated; }
        }

        public override String Name
        {
            get { return "PresenceManagerStateWaitingForDeactivated"; }
        }

        #endregion

        #region Public Methods

        public override void SetToCurrent(IPresenceStateMachine a_manager)
        {
            Log.Presence.TRACEHIGH(() => "SetToCurrent in " + Name);

            // Called without a start/finish bracket on the context.
            a_manager.Context.DoStop();
        }

        public override IPresenceState StopDone(IPresenceStateMachine a_manager)
        {
            Log.Presence.TRACEHIGH(() => "StopDone in " + Name);

            //--------------------------
            return a_manager.StateDeactivated;
        }

        #endregion
    }
}
