/*
 * Handles the federation's active state: entering it notifies clients and starts health
 * observation, and stopping moves to waiting for deactivation. While active, incoming SIP requests
 * and responses are offered to the sub state machines until one handles them, and user, license,
 * template and XMPP address changes go to every sub state machine. Work on the shared context runs
 * under the context's reading or reading-or-writing lock, released in finally blocks.
 * RestartPending links Stop with the next entry, so a restart sends clients neither the stop nor
 * the start notice.
 */
using CALBEREL.Atlas.ATData.AtlasJson;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.User;
using SIPSorcery.SIP;
using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.Federation.StateMachine
{
  internal class StateActivated : StateBase
  {
    public override string Name => "StateActivated";

    public override States State => States.Activated;

    public override void SetToCurrent(IPrimaryStateMachine a_machine)
    {
      // Clients hear about activation only on a fresh start; a restart never told them of the
      // stop, so no notice is sent now.
      if (!a_machine.Context.RestartPending)
      {
        FederationSettingsManager.Instance.SendStateToClients(true);
      }

      // Cleared here so that a later stop without restart notifies clients again.
      a_machine.Context.RestartPending = false;

      a_machine.Context.StartHealthObservation();
    }

    public override IState Stop(IPrimaryStateMachine a_machine, bool a_restart)
    {
      try
      {
        a_machine.Context.StopHealthObservation();

        a_machine.Context.StartReadingOrWriting();
        // Read later by StateDeactivated, which starts activation again when it is set, and by
        // SetToCurrent here, which then skips the notice.
        a_machine.Context.RestartPending = a_restart;
        if (!a_machine.Context.RestartPending)
        {
          FederationSettingsManager.Instance.SendStateToClients(false);
        }

        return a_machine.StateWaitingForDeactivated;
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
        // Leaves the active state as soon as any state machine waits to go to error; otherwise the
        // machine stays active.
        if (a_machine.Context.IsStateFromAnyStateMachinesLike(StateWaitingGoingToError))
        {
          return a_machine.StateWaitingGoingToError;
        }

        return a_machine.StateActivated;
      }
      finally
      {
        a_machine.Context.FinishReading();
      }
    }

    public override IState ErrorOccured(IPrimaryStateMachine a_machine, ATResourceString a_error)
    {
      try
      {
        a_machine.Context.StartReadingOrWriting();
        // The error goes to the change log and is kept in the context before the move toward the
        // error state.
        a_machine.Context.WriteToChangeLog(a_error);
        a_machine.Context.Error = a_error;
        return a_machine.StateWaitingGoingToError;
      }
      finally
      {
        a_machine.Context.FinishReadingOrWriting();
      }
    }

    /// <summary>
    /// Single-entry filter passed to IsStateFromAnyStateMachinesLike in
    /// OnStateMachinesStateChanged.
    /// </summary>
    private static readonly List<States> StateWaitingGoingToError = new List<States> { States.WaitingForGoingToError };

    public override bool SipTransportRequestReceived(IPrimaryStateMachine a_machine, SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest)
    {
      return ProcessReceived(a_machine, 
        (a_subMachine) => a_subMachine.SipTransportRequestReceived(a_localSipEndPoint, a_remoteSipEndPoint, a_sipRequest));
    }

    /// <summary>
    /// Offers a message to each sub state machine in list order under the read lock and stops at
    /// the first that returns true. With no sub machines, or none taking it, the result is false.
    /// An exception from a sub machine reaches the caller after the lock is released.
    /// </summary>
    private bool ProcessReceived(IPrimaryStateMachine a_machine, Func<ISubStateMachine, bool> a_invokeSub)
    {
      bool l_handled = false;
      try
      {
        a_machine.Context.StartReading();
        foreach (var subMachine in a_machine.Context.SubStateMachines)
        {
          l_handled = a_invokeSub(subMachine);
          if (l_handled)
            break;
        }
      }
      finally
      {
        a_machine.Context.FinishReading();
      }
      return l_handled;
    }

    public override bool SipTransportResponseReceived(IPrimaryStateMachine a_machine, SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPResponse a_sipResponse)
    {
      return ProcessReceived(a_machine,
        (a_subMachine) => a_subMachine.SipTransportResponseReceived (a_localSipEndPoint, a_remoteSipEndPoint, a_sipResponse));
    }

    public override void UserTemplateChanged(object a_sender, ATOnUserTemplateChangedEventArgs a_args, IPrimaryStateMachine a_machine)
    {
      try
      {
        a_machine.Context.StartReading();
        // Unlike ProcessReceived, every sub machine gets the event; one that throws stops the
        // rest, and the exception reaches the caller.
        a_machine.Context.SubStateMachines.ForEach(a_sub=> a_sub.UserTemplateChanged(a_sender, a_args));
      }
      finally
      {
        a_machine.Context.FinishReading();
      }
    }

    public override void UserLicenseChanged(IPrimaryStateMachine a_machine, ATLicenseServices.LicenseChangeFlags a_flags, ATSingleLicenseClient.enumLicenseState a_licenseState, ATGuid a_userGuid)
    {
      try
      {
        a_machine.Context.StartReading();
        a_machine.Context.SubStateMachines.ForEach(a_sub => a_sub.UserLicenseChanged(a_flags, a_licenseState, a_userGuid));
      }
      finally
      {
        a_machine.Context.FinishReading();
      }
    }

    public override void BranchTemplateChanged(object a_sender, ATOnTemplateChangedEventArgs a_args, IPrimaryStateMachine a_machine)
    {
      try
      {
        a_machine.Context.StartReading();
        a_machine.Context.SubStateMachines.ForEach(a_sub=> a_sub.BranchTemplateChanged(a_sender, a_args));
      }
      finally
      {
        a_machine.Context.FinishReading();
      }
    }

    public override void UserXmppAddressChanged(IPrimaryStateMachine a_machine, ATGuid a_userGuid, ATUri a_newXmppAddress, ATUri a_oldXmppAddress)
    {
      try
      {
        a_machine.Context.StartReading();
        a_machine.Context.SubStateMachines.ForEach(
          a_sub => a_sub.UserXmppAddressChanged(a_userGuid, a_newXmppAddress, a_oldXmppAddress));
      }
      finally
      {
        a_machine.Context.FinishReading();
      }
    }
  }
}
