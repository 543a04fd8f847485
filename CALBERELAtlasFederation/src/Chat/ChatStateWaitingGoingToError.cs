using System;
using System.Threading.Tasks;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Federation.StateMachine;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Chat
{
    /// <summary>
    /// Closes all dialogs and then switches to the error state.
    /// </summary>
    internal class ChatStateWaitingGoingToError : ChatStateBase
    {
        public override States State => States.WaitingForGoingToError;

        public override string Name => "ChatStateWaitingGoingToError";

        public override void SetToCurrent(IChatStateMachine a_machine)
        {
            Log.Chat.TRACEHIGH(() => "SetToCurrent in " + Name);

            // The closing runs on a pool thread, so this method returns before any dialog is
            // closed and before the switch to the error state.
            Task.Run(() =>
            {
                try
                {
                    // The read section is always released in finally, even when closing a dialog
                    // throws.
                    a_machine.Context.StartReading();

                    a_machine.Context.CloseAllDialoges();
                }
                catch (Exception exc)
                {
                    Log.Chat.ERROR(exc);
                }
                finally
                {
                    a_machine.Context.FinishReading();
                }

                // This is outside the read section, so entering Error can take the write lock; an
                // exception from closing is logged above and does not skip the notification.
                a_machine.NotifyErrorDone();
            });
        }

        public override IChatState ErrorDone(IChatStateMachine a_machine)
        {
            Log.Chat.TRACEHIGH(() => "ErrorDone in " + Name);

            // Any error-done notification in this state leads to the error state.
            return a_machine.StateError;
        }

        public override bool SipTransportRequestReceived(IChatStateMachine a_machine, SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest)
        {
            bool result;
            // Only invitations are rejected here; returning false leaves every other request to be
            // handled elsewhere.
            if (a_sipRequest.IsInvite())
            {
                a_machine.Context.StartReading();

                try
                {
                    a_machine.Context.RejectInvite(a_sipRequest, "Connect Servers Federationmodule is changing to error state.");
                }
                finally
                {
                    a_machine.Context.FinishReading();
                }

                // method is handled
                result = true;
            }
            else
            {
                // method was not handled
                result = false;
            }

            return result;
        }
    }
}
