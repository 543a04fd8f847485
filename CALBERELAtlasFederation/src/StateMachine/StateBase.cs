/*
 * Supplies the default handler set for the states of a primary state machine, with each handler
 * receiving the machine as an argument rather than storing it, so this class keeps no fields.
 * Transition handlers return the next IState. Their defaults trace at exception level and then
 * throw, so a derived state must override every transition it accepts. Notification handlers only
 * trace at high verbosity and return nothing or false, so a state can ignore the events it has no
 * interest in.
 */
using System;
using CALBEREL.Atlas.ATData.AtlasJson;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.User;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.StateMachine
{
  /// <summary>
  /// Default behaviour for every state: transition requests throw unless a state overrides them,
  /// while notifications are only traced and, for SIP messages, reported as not handled.
  /// </summary>
  internal abstract class StateBase : IState
  {
    /// <summary>
    /// Name is read inside every trace lambda and in each exception message below, so it appears in
    /// all default output.
    /// </summary>
    public abstract string Name { get; }
    public abstract States State { get; }

    /// <summary>
    /// Activate, ErrorOccured, ErrorDone and DeactivatedDone throw NotImplementedException, whereas
    /// Stop and OnStateMachinesStateChanged throw InvalidOperationException.
    /// </summary>
    public virtual IState Activate(IPrimaryStateMachine a_machine)
    {
      // Tracing comes before the throw, so the rejected call is logged whichever way the caller
      // handles the exception.
      Log.Common.TRACE(() => Name, () => @"Activate in " + Name + " not possible", ATLogEventType.Exception);
      throw new NotImplementedException(@"Activate in " + Name + " not possible");
    }

    /// <summary>
    /// a_restart is not read by this default; only an override can act on it.
    /// </summary>
    public virtual IState Stop(IPrimaryStateMachine a_machine, bool a_restart)
    {
      Log.Common.TRACE(() => Name, () => @"Stop in " + Name + " not possible",ATLogEventType.Exception);
      throw new InvalidOperationException("Stop in " + Name + " not possible");
    }

    public virtual IState OnStateMachinesStateChanged(IPrimaryStateMachine a_machine)
    {
      Log.Common.TRACE(() => Name, () =>  @"OnStateMachinesStateChanged in " + Name + " not possible", ATLogEventType.Exception);
      throw new InvalidOperationException("OnStateMachinesStateChanged in " + Name + " not possible");
    }
    
    /// <summary>
    /// Unlike the transition defaults, this neither throws nor returns a state, so a state needing
    /// no setup on becoming current can leave it unoverridden.
    /// </summary>
    public virtual void SetToCurrent(IPrimaryStateMachine a_machine)
    {
      Log.Common.TRACEHIGH(() => Name, () => @"SetToCurrent in " + Name);

    }

    public virtual bool SipTransportRequestReceived(IPrimaryStateMachine a_machine, SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest)
    {
      Log.Common.TRACEHIGH(() => Name, () => @"SipTransportRequestReceived in " + Name);
      // Returning false lets the caller treat the message as not handled by this state.
      return false;
    }

    /// <summary>
    /// As with requests, false reports the response as not handled by this state.
    /// </summary>
    public virtual bool SipTransportResponseReceived(IPrimaryStateMachine a_machine, SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPResponse a_sipResponse)
    {
      Log.Common.TRACEHIGH(() => Name, () => @"SipTransportResponseReceived in " + Name);
      return false;
    }

    /// <summary>
    /// This and the three notification defaults that follow ignore all their arguments apart from
    /// tracing the state's Name.
    /// </summary>
    public virtual void BranchTemplateChanged(object a_sender, ATOnTemplateChangedEventArgs a_args, IPrimaryStateMachine a_machine)
    {
      Log.Common.TRACEHIGH(() => Name, () => @"BranchTemplateChanged in " + Name);
    }

    public virtual void UserTemplateChanged(object a_sender, ATOnUserTemplateChangedEventArgs a_args, IPrimaryStateMachine a_machine)
    {
      Log.Common.TRACEHIGH(() => Name, () => @"UserTemplateChanged in " + Name);
    }

    public virtual void UserLicenseChanged(IPrimaryStateMachine a_machine, ATLicenseServices.LicenseChangeFlags a_flags, ATSingleLicenseClient.enumLicenseState a_licenseState, ATGuid a_userGuid)
    {
      Log.Common.TRACEHIGH(() => Name, () => @"UserLicenseChanged in " + Name);
    }

    public virtual void UserXmppAddressChanged(IPrimaryStateMachine a_machine, ATGuid a_userGuid, ATUri a_newXmppAddress, ATUri a_oldXmppAddress)
    {
      Log.Common.TRACEHIGH(() => Name, () => @"UserXmppAddressChanged in " + Name);
    }

    /// <summary>
    /// a_error is not included in the trace or the exception text, so only the state's Name
    /// identifies the failure.
    /// </summary>
    public virtual IState ErrorOccured(IPrimaryStateMachine a_machine, ATResourceString a_error)
    {
      Log.Common.TRACE(() => Name, () => @"ErrorOccured in " + Name + " not possible", ATLogEventType.Exception);
      throw new NotImplementedException(@"ErrorOccured in " + Name + " not possible");
    }

    public virtual IState ErrorDone(IPrimaryStateMachine a_machine)
    {
      Log.Common.TRACE(() => Name, () => @"ErrorDone in " + Name + " not possible", ATLogEventType.Exception);
      // Unlike Activate and ErrorOccured, this exception and the one in DeactivatedDone carry no
      // message, so only the preceding trace line names the state.
      throw new NotImplementedException();
    }

    public virtual IState DeactivatedDone(IPrimaryStateMachine a_machine)
    {
      Log.Common.TRACE(()=>Name, () => @"DeactivatedDone in " + Name + " not possible", ATLogEventType.Exception);
      throw new NotImplementedException();
    }
    

  }
}
