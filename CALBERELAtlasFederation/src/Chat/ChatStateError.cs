/*
 * State entered after an error: when it becomes current, it drops the SIP transport, configuration
 * and own route from the shared context but leaves the stored error in place. Start restarts the
 * module by storing new values, clearing the error and moving to WaitingForActive. Stop returns
 * null instead of throwing.
 */
using CALBEREL.Atlas.Visualization.Config;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Federation.StateMachine;

namespace CALBEREL.Atlas.Federation.Chat
{
    class ChatStateError : ChatStateBase
    {
        public override States State { get { return States.Error; } }
        public override string Name { get { return nameof(ChatStateError); } }

        public override void SetToCurrent(IChatStateMachine a_manager)
        {
            Log.Chat.TRACEHIGH(() => Name, () => "SetToCurrent in " + Name);
            var context = a_manager.Context;
            context.StartReadingOrWriting();
            try
            {
                // Context.Error set by ErrorOccured stays in place here; only the transport,
                // configuration and route are cleared.
                context.SipTransport = null;
                context.Configuration = null;
                context.OwnRoute = null;
            }
            finally
            {
                context.FinishReadingOrWriting();
            }
        }

        public override IChatState Start(IChatStateMachine a_machine, SIPSorcery.SIP.SIPTransport a_sipTransport, CFGFederationSettings a_configuration)
        {
            Log.Chat.TRACEHIGH(() => "Start in " + Name);
            try
            {
                a_machine.Context.StartReadingOrWriting();
                a_machine.Context.SipTransport = a_sipTransport;
                a_machine.Context.Configuration = a_configuration;
                a_machine.Context.OwnRoute = a_configuration.GetSIPRoute();
                // Clearing the error keeps the previous failure from carrying into the new
                // activation; Deactivated's Start does not touch Error.
                a_machine.Context.Error = null;
                return a_machine.StateWaitingForActive;
            }
            finally
            {
                a_machine.Context.FinishReadingOrWriting();
            }
        }

        public override IChatState Stop(IChatStateMachine a_machine)
        {
            Log.Chat.TRACEHIGH(() => "Stop in " + Name);
            return null;
        }
    }
}
