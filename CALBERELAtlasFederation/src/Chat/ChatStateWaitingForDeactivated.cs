using System.Threading.Tasks;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Federation.StateMachine;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Chat
{
    /// <summary>
    /// Transient state during Stop: it closes dialogs on a worker task and then reports StopDone.
    /// </summary>
    class ChatStateWaitingForDeactivated : ChatStateBase
    {
        public override States State { get { return States.WaitingForDeactivated; } }
        public override string Name { get { return nameof(ChatStateWaitingForDeactivated); } }

        public override void SetToCurrent(IChatStateMachine a_machine)
        {
            Log.Chat.TRACEHIGH(() => "SetToCurrent in " + Name);
            // raise an event will cause to set a new state (synchronously). Because we are here in a state change there will happen big trouble.
            // 1. Stack overflow because of recoursion
            // 2. race conditions if a new state is given and we continue here
            // Because of that create own Task.
            Task.Run(() =>
            {
                try
                {
                    a_machine.Context.StartReading();
                    a_machine.Context.CloseAllDialoges();
                }
                catch (System.Exception exc)
                {
                    // A failure while closing dialogs is only logged, so the module still reaches
                    // Deactivated.
                    Log.Chat.ERROR(exc);
                }
                finally
                {
                    a_machine.Context.FinishReading();
                }
                // Called after FinishReading, outside the lock, so the transition triggered by
                // StopDone never runs while the read lock is held.
                a_machine.NotifyStopDone();
            });
        }

        public override IChatState StopDone(IChatStateMachine a_machine)
        {
            Log.Chat.TRACEHIGH(() => "StopDone in " + Name);
            return a_machine.StateDeactivated;
        }

        public override bool SipTransportRequestReceived(IChatStateMachine a_machine, SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest)
        {
            // While deactivating, only INVITEs are actively rejected; other requests return false
            // and are left to the SIP layer.
            if (a_sipRequest.IsInvite())
            {
                a_machine.Context.StartReading();
                try
                {
                    a_machine.Context.RejectInvite(a_sipRequest, "Connect Servers Federationmodule is in deactivation.");
                }
                finally
                {
                    a_machine.Context.FinishReading();
                }
                // True marks the INVITE as handled because a rejection was sent.
                return true;
            }
            return false;
        }
    }
}
