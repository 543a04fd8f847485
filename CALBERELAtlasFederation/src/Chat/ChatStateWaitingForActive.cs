using System.Threading.Tasks;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Federation.StateMachine;

namespace CALBEREL.Atlas.Federation.Chat
{
    /// <summary>
    /// Transient state between Start and Activated; it advances itself through NotifyStartDone on a
    /// worker task.
    /// </summary>
    class ChatStateWaitingForActive : ChatStateBase
    {
        public override States State { get { return States.WaitingForActive; } }
        public override string Name { get { return nameof(ChatStateWaitingForActive); } }

        public override void SetToCurrent(IChatStateMachine a_machine)
        {
            Log.Chat.TRACEHIGH(() => "SetToCurrent in " + Name);
            // raise an event will cause to set a new state (synchronously). Because we are here in a state change there will happen big trouble.
            // 1. Stack overflow because of recoursion
            // 2. race conditions if a new state is given and we continue here
            // Because of that create own Task.
            Task.Run(() => a_machine.NotifyStartDone());
        }

        public override IChatState StartDone(IChatStateMachine a_machine)
        {
            Log.Chat.TRACEHIGH(() => "StartDone in " + Name);
            // A StartDone arriving after another transition has already begun would throw in that
            // other state instead.
            return a_machine.StateActivated;
        }

        public override IChatState ErrorOccured(IChatStateMachine a_machine, ATResourceString a_error)
        {
            Log.Chat.TRACEHIGH(() => "ErrorOccured in " + Name);
            // WaitingGoingToError closes the dialogs and signals error-done on its own task when
            // it becomes current, so the Error state is entered with no open SIP dialogs.
            return a_machine.StateWaitingGoingToError;
        }
    }
}
