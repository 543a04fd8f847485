/*
 * Transitional state on the way to Error. On entry it sends state false to clients, stops health
 * observation and stops only the sub-machines that are currently Activated. It reaches Error once
 * all sub-machines are Deactivated or Error, or directly through ErrorDone when none were
 * activated. SIP requests and responses are still passed to the sub-machines meanwhile.
 */
using System;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Federation;
using SIPSorcery.SIP;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas.Federation.Extensions;

namespace CALBEREL.Atlas.Federation.StateMachine
{
    class StateWaitingGoingToError : StateBase
    {
        private static readonly List<States> StatesDeactivatedAndError = new List<States> { States.Deactivated, States.Error };

        public override string Name              => nameof(StateWaitingGoingToError);
        public override States State             => States.WaitingForGoingToError;

        public override void SetToCurrent(IPrimaryStateMachine a_machine)
        {
            try
            {
                // These two calls run before the read bracket opens, although the finally below
                // still calls FinishReading.
                FederationSettingsManager.Instance.SendStateToClients(false);
                a_machine.Context.StopHealthObservation();

                a_machine.Context.StartReading();
                // ToList takes a snapshot; sub-machines in any other state are left alone. Stop
                // receives true here, where the deactivation state passes RestartPending.
                var activatedSubs = a_machine.Context.SubStateMachines.Where((ISubStateMachine m) => m.ActualState == States.Activated).ToList();
                if(activatedSubs.Any())
                {
                    activatedSubs.ForEach((ISubStateMachine m) => Task.Run(() => m.Stop(true)));
                }
                else
                {
                    // With nothing to stop, ErrorDone is posted on another task to finish the move
                    // to Error.
                    Task.Run(() => a_machine.NotifyErrorDone());
                }
            }
            finally
            {
                a_machine.Context.FinishReading();
            }
        }

        public override IState OnStateMachinesStateChanged(IPrimaryStateMachine a_machine)
        {
            try
            {
                a_machine.Context.StartReading();
                // Example: one sub-machine Deactivated and one in Error gives Error; one still
                // Activated keeps this state.
                if(a_machine.Context.IsStateFromAllStateMachinesLike(StatesDeactivatedAndError)) { return a_machine.StateError; }
                return a_machine.StateWaitingGoingToError;
            }
            finally
            {
                a_machine.Context.FinishReading();
            }
        }

        public override IState ErrorDone(IPrimaryStateMachine a_machine)
        {
            Log.Common.TRACEHIGH(() => "StartDone in " + this.Name);
            return a_machine.StateError;
        }

        public override bool SipTransportRequestReceived(IPrimaryStateMachine a_machine, SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest)
        {
            return this.ProcessReceived(a_machine, (ISubStateMachine a_subMachine) => a_subMachine.SipTransportRequestReceived(a_localSipEndPoint, a_remoteSipEndPoint, a_sipRequest));
        }

        /// <summary>
        /// Same first-true dispatch as in the deactivation state: list order, stop at the first
        /// sub-machine that accepts, false when none do.
        /// </summary>
        private bool ProcessReceived(IPrimaryStateMachine a_machine, Func<ISubStateMachine, bool> a_invokeSub)
        {
            bool ret = false;
            try
            {
                a_machine.Context.StartReading();
                foreach(var subMachine in a_machine.Context.SubStateMachines)
                {
                    ret = a_invokeSub(subMachine);
                    if(ret) { break; }
                }
                return ret;
            }
            finally
            {
                a_machine.Context.FinishReading();
            }
        }

        public override bool SipTransportResponseReceived(IPrimaryStateMachine a_machine, SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPResponse a_sipResponse)
        {
            return this.ProcessReceived(a_machine, (ISubStateMachine a_subMachine) => a_subMachine.SipTransportResponseReceived(a_localSipEndPoint, a_remoteSipEndPoint, a_sipResponse));
        }
    }
}
