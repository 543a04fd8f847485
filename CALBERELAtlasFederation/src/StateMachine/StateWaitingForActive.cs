/*
 * State in which the primary machine brings the federation up. On entry it reads and validates the
 * configuration, opens the SIP transport and starts every sub-state machine activating in the
 * background. After that it waits for sub-machine state changes to move to Activated or toward
 * Error, or to stay. Every context access is wrapped in a Start/Finish pair that finally always
 * closes.
 */
using CALBEREL.Atlas;
using CALBEREL.Atlas.Federation;
using CALBEREL.Atlas.Resource;
using SIPSorcery.SIP;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Federation.StateMachine
{
    class StateWaitingForActive : StateBase
    {
        private static readonly List<States> StateActivated = new List<States> { States.Activated };
        private static readonly List<States> StateError = new List<States> { States.Error };

        public override string Name              => nameof(StateWaitingForActive);
        public override States State             => States.WaitingForActive;

        public override void SetToCurrent(IPrimaryStateMachine a_machine)
        {
            try
            {
                // Paired with FinishReadingOrWriting in finally, so the early returns below still
                // release the context.
                a_machine.Context.StartReadingOrWriting();

                if(!a_machine.Context.ReadConfiguration())
                {
                    // The error is posted on another task instead of re-entering the machine from
                    // inside SetToCurrent, and the remaining steps are skipped.
                    Task.Run(() => a_machine.NotifyErrorOccured(ResX.Ids_CantReadConfigurationObj));
                    return;
                }

                var validationResult = a_machine.Context.ValidateConfig();
                if(!validationResult.Item1)
                {
                    Task.Run(() => a_machine.NotifyErrorOccured(validationResult.Item2));
                    return;
                }

                if(!a_machine.Context.OpenSipTransport())
                {
                    Task.Run(() => a_machine.NotifyErrorOccured(ResX.Ids_CantInitializeSipTransportObj));
                    return;
                }

                // Activations are started but not awaited; their outcome arrives later through
                // OnStateMachinesStateChanged.
                a_machine.Context.SubStateMachines.ForEach(a_sub => Task.Run(() => a_sub.Activate(a_machine.Context.SipTransport, a_machine.Context.Configuration)));
            }
            finally
            {
                a_machine.Context.FinishReadingOrWriting();
            }
        }

        /// <summary>
        /// Records the error in the context and moves to the waiting-going-to-error state, which
        /// stops activated sub-machines.
        /// </summary>
        public override IState ErrorOccured(IPrimaryStateMachine a_machine, ATResourceString a_error)
        {
            try
            {
                a_machine.Context.StartReadingOrWriting();
                a_machine.Context.Error = a_error;
                Log.Presence.ERROR(() => $"Error occured in state: '{ Name }'\r\nError message: '{ a_error }'");
                return a_machine.StateWaitingGoingToError;
            }
            finally
            {
                a_machine.Context.FinishReadingOrWriting();
            }
        }

        public override IState OnStateMachinesStateChanged(IPrimaryStateMachine a_machine)
        {
            try
            {
                a_machine.Context.StartReading();
                // All sub-machines must be Activated to succeed, while a single Error is enough to
                // fail. Example: one Activated and one still activating keeps this state.
                if(a_machine.Context.IsStateFromAllStateMachinesLike(StateActivated)) { return a_machine.StateActivated; }
                if(a_machine.Context.IsStateFromAnyStateMachinesLike(StateError)) { return a_machine.StateWaitingGoingToError; }
                return a_machine.StateWaitingForActive;
            }
            finally
            {
                a_machine.Context.FinishReading();
            }
        }
    }
}
