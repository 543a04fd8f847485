/*
 * Holds the machine in error: entering it closes the SIP transport, and changes of other state
 * machines keep it here. Only Activate or a restarting Stop leave it, toward waiting for
 * activation.
 */
using CALBEREL.Atlas.ATData.AtlasJson;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.User;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.StateMachine
{
  internal class StateError : StateBase
  {
    public override string Name => "StateError";

    public override States State => States.Error;

    public override void SetToCurrent(IPrimaryStateMachine a_machine)
    {
      try
      {
        a_machine.Context.StartReadingOrWriting();
        a_machine.Context.CloseSipTransport();
      }
      finally
      {
        a_machine.Context.FinishReadingOrWriting();
      }
    }

    public override IState Activate(IPrimaryStateMachine a_machine)
    {
      return a_machine.StateWaitingForActive;
    }

    public override IState Stop(IPrimaryStateMachine a_machine, bool a_restart)
    {
      // A plain stop keeps the machine in error instead of moving it to deactivated.
      if (!a_restart)
      {
        return a_machine.StateError;
      }

      return a_machine.StateWaitingForActive;
    }

    public override IState OnStateMachinesStateChanged(IPrimaryStateMachine a_machine)
    {
      return a_machine.StateError;
    }
  }
}
