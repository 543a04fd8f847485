/*
 * Resting state after deactivation: when it becomes current, it drops the SIP transport,
 * configuration and own route from the shared context. Start stores new values from its arguments
 * and moves to WaitingForActive. Stop is accepted here and returns null instead of throwing.
 */
using CALBEREL.Atlas.Visualization.Config;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Federation.StateMachine;

namespace CALBEREL.Atlas.Federation.Chat
{
    class ChatStateDeactivated : ChatStateBase
    {
        public override States State { get { return States.Deactivated; } }
        public override string Name { get { return nameof(ChatStateDeactivated); } }

        public override void SetToCurrent(IChatStateMachine a_manager)
        {
            Log.Chat.TRACEHIGH(() => Name, () => "SetToCurrent in " + Name);
            var context = a_manager.Context;
            context.StartReadingOrWriting();
            try
            {
                // All three are cleared under the read-or-write section, which is released in
                // finally, so code reading them under the same section sees them change in one
                // step.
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
                // OwnRoute is derived from the new configuration; if GetSIPRoute throws, the
                // finally block still releases the section.
                a_machine.Context.OwnRoute = a_configuration.GetSIPRoute();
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
