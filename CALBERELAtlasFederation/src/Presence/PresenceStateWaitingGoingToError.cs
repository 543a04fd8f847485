/*
 * Provides the step between an error and the error state. Entering it stops the context under the
 * read-or-write bracket and then queues NotifyErrorDone, so ErrorDone can return the error state
 * without further outside input.
 */
using System;
using System.Threading.Tasks;

using CALBEREL.Atlas.Federation.Extensions;

namespace CALBEREL.Atlas.Federation.Presence
{
    internal class PresenceStateWaitingGoingToError : PresenceStateBase
    {
        #region Public properties

        public override StateMachine.States State
        {
            get { return StateMachine.States.WaitingForGoingToError; }
        }

        public override String Name
        {
            get { return "PresenceManagerStateWaitingGoingToError"; }
        }

        #endregion

        #region Public Methods

        public override void SetToCurrent(IPresenceStateMachine a_manager)
        {
            Log.Presence.TRACEHIGH(() => "SetToCurrent in " + Name);

            IPresenceContext context = a_manager.Context;
            context.StartReadingOrWriting();
            try
            {
                context.DoStop();

                // NotifyErrorDone is queued on the thread pool rather than called directly, so
                // SetToCurrent returns without waiting for it. The queued call may run before or
                // after the bracket below is released.
                Task.Run(() =>
                {
                    a_manager.NotifyErrorDone();
                });
            }
            finally
            {
                context.FinishReadingOrWriting();
            }
        }

        public override IPresenceState ErrorDone(IPresenceStateMachine a_manager)
        {
            Log.Presence.TRACEHIGH(() => "ErrorDone in " + Name);

            //-----------------------------------
            return a_manager.StateError;
        }

        #endregion

    }
}
