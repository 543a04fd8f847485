/*
 * Provides the step between Start and Activated. Entering it calls the context's
 * DoPrepareForStart, and StartDone returns the activated state. Start, Stop, StopDone,
 * ErrorOccured and ErrorDone fall to the base class, which throws InvalidOperationException.
 */
using System;

using CALBEREL.Atlas.Federation.Extensions;

namespace CALBEREL.Atlas.Federation.Presence
{
    internal class PresenceStateWaitingForActive : PresenceStateBase
    {
        #region Public properties

        public override StateMachine.States State
        {
            get { return StateMachine.States.WaitingForActive; }
        }

        public override String Name
        {
            get { return "PresenceManagerStateWaitingForActive"; }
        }

        #endregion

        #region Public Methods

        public override void SetToCurrent(IPresenceStateMachine a_manager)
        {
            Log.Presence.TRACEHIGH(() => "SetToCurrent in " + Name);
            // No read or write bracket is taken around this call, unlike on entry to the
            // deactivated and error states.
            a_manager.Context.DoPrepareForStart();
        }

        public override IPresenceState StartDone(IPresenceStateMachine a_manager)
        {
            Log.Presence.TRACEHIGH(() => "StartDone in " + Name);

            //--------------------
            return a_manager.StateActivated;
        }

        #endregion
    }
}
