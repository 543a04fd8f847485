/*
 * State that shuts the federation down. On entry each sub-machine is told to stop in the
 * background, passing RestartPending. Once every sub-machine reports Deactivated or Error, the SIP
 * transport is closed, and after a fixed five-second delay NotifyDeactivatedDone moves the machine
 * to Deactivated. While waiting, incoming SIP requests and responses are still offered to the
 * sub-machines.
 */
using System;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Federation;
using CALBEREL.Atlas.Federation.Extensions;
using SIPSorcery.SIP;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Federation.StateMachine
{
    class StateWaitingForDeactivated : StateBase
    {
        private static readonly List<States> StatesDeactivatedOrError = new List<States> { States.Deactivated, States.Error };
        /// <summary>
        /// Delay between closing the SIP transport and reporting deactivation done.
        /// </summary>
        private readonly TimeSpan m_wait5Seconds = TimeSpan.FromSeconds(5);

        public override string Name              => nameof(StateWaitingForDeactivated);
        public override States State             => States.WaitingForDeactivated;

        public override void SetToCurrent(IPrimaryStateMachine a_machine)
        {
            try
            {
                a_machine.Context.StartReading();
                // Stops are fire-and-forget; their completion is seen through
                // OnStateMachinesStateChanged.
                a_machine.Context.SubStateMachines.ForEach((ISubStateMachine m) => Task.Run(() => m.Stop(a_machine.Context.RestartPending)));
            }
            finally
            {
                a_machine.Context.FinishReading();
            }
        }

        /// <summary>
        /// Returns this same state on both paths; leaving happens only through DeactivatedDone.
        /// Example: two sub-machines Deactivated and one in Error close the transport and schedule
        /// the notification.
        /// </summary>
        public override IState OnStateMachinesStateChanged(IPrimaryStateMachine a_machine)
        {
            if(this.AreStateMachinesBusy(a_machine)) { return a_machine.StateWaitingForDeactivated; }

            this.WaitToEnsureThatCloseCompleted(a_machine);

            return a_machine.StateWaitingForDeactivated;
        }

        private bool AreStateMachinesBusy(IPrimaryStateMachine a_machine)
        {
            try
            {
                a_machine.Context.StartReading();
                // Error counts as finished, so a failed sub-machine does not hold up shutdown.
                return !a_machine.Context.IsStateFromAllStateMachinesLike(StatesDeactivatedOrError);
            }
            finally
            {
                a_machine.Context.FinishReading();
            }
        }

        private void WaitToEnsureThatCloseCompleted(IPrimaryStateMachine a_machine)
        {
            try
            {
                a_machine.Context.StartReadingOrWriting();
                a_machine.Context.CloseSipTransport();
                // The continuation runs after the delay on another task; this method returns
                // without waiting for it.
                Task.Delay(m_wait5Seconds).ContinueWith((Task x) => a_machine.NotifyDeactivatedDone());
            }
            finally
            {
                a_machine.Context.FinishReadingOrWriting();
            }
        }

        public override IState DeactivatedDone(IPrimaryStateMachine a_machine)
        {
            Log.Common.TRACEHIGH(() => "DeactivatedDone in " + this.Name);
            return a_machine.StateDeactivated;
        }

        public override bool SipTransportRequestReceived(IPrimaryStateMachine a_machine, SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest)
        {
            return this.ProcessReceived(a_machine, (ISubStateMachine a_subMachine) => a_subMachine.SipTransportRequestReceived(a_localSipEndPoint, a_remoteSipEndPoint, a_sipRequest));
        }

        /// <summary>
        /// Offers the message to the sub-machines in list order; the first one returning true
        /// handles it and the rest are skipped. Returns false if none accepts it or the list is
        /// empty. The read bracket is held across all the calls.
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
