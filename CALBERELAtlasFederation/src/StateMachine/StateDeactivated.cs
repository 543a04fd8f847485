/*
 * Resting state after deactivation: entering it closes the SIP transport, and Activate or a
 * restarting Stop lead to waiting for activation.
 */
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Federation.StateMachine
{
  internal class StateDeactivated : StateBase
  {
    public override string Name => "StateDeactivated";

    public override States State => States.Deactivated;

    public override void SetToCurrent(IPrimaryStateMachine a_machine)
    {
      try
      {
        a_machine.Context.StartReadingOrWriting();
        a_machine.Context.CloseSipTransport();

        if (a_machine.Context.RestartPending)
        {
          // Activate runs on a pool thread rather than inside this transition while the lock is
          // held; the task is not awaited.
          var _ = Task.Run(() =>
          {
            a_machine.Activate();
          });
        }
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
      if (a_restart)
        return a_machine.StateWaitingForActive;
      return a_machine.StateDeactivated;
    }

  }
}
