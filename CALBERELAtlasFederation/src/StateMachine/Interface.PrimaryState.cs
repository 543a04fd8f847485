/*
 * Declares the primary federation state machine and the parts it coordinates. IPrimaryStateMachine
 * exposes one IState per lifecycle stage and an IStateContext, and IState methods take that
 * machine. The context holds the shared SIP transport and configuration, lists the
 * ISubStateMachine objects, and checks their states against a list of States values.
 * ISubStateMachine declares the same SIP, template, license and XMPP handlers as IState, without
 * the machine argument. States starts at 1 (Deactivated = 1 through WaitingForGoingToError = 6),
 * so default(States), which is 0, names no member.
 */
using System.Collections.Generic;

using SIPSorcery.SIP;
using CALBEREL.Atlas.Visualization.Config;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Resource;


namespace CALBEREL.Atlas.Federation.StateMachine
{
    //######################################################################################################################
    // Interface IPrimaryStateMachine
    //----------------------------------------------------------------------------------------------------------------------

    internal interface IPrimaryStateMachine
    {
        void Activate();

        /// <summary>
        /// There are six state properties, one for each of the six States members.
        /// </summary>
        IState StateActivated { get; }
        IState StateDeactivated { get; }
        IState StateError { get; }
        IState StateWaitingForActive { get; }
        IState StateWaitingForDeactivated { get; }
        IState StateWaitingGoingToError { get; }

        IStateContext Context { get; }

        void NotifyErrorOccured(ATResourceString a_error);
        void NotifyErrorDone();
        void NotifyDeactivatedDone();
    }




    //######################################################################################################################
    // Interface IState
    //----------------------------------------------------------------------------------------------------------------------
    internal interface IState
    {
        /// <summary>
        /// Activate, Stop, OnStateMachinesStateChanged, ErrorOccured, ErrorDone and DeactivatedDone
        /// return an IState, and the remaining members return void or bool.
        /// </summary>
        IState Activate(IPrimaryStateMachine a_machine);

        /// <summary>
        /// Unlike ISubStateMachine.Stop and IPresenceState.Stop, a_restart has no default here, so
        /// every caller must pass it. The machine parameter is named a_context.
        /// </summary>
        IState Stop(IPrimaryStateMachine a_context, bool a_restart);

        /// <summary> Gets the current state. </summary>
        States State { get; }

        IState OnStateMachinesStateChanged(IPrimaryStateMachine a_machine);

        void SetToCurrent(IPrimaryStateMachine a_machine);

        bool SipTransportRequestReceived(IPrimaryStateMachine a_machine, SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest);

        bool SipTransportResponseReceived(
            IPrimaryStateMachine a_machine,
            SIPEndPoint a_localSipEndPoint,
            SIPEndPoint a_remoteSipEndPoint,
            SIPResponse a_sipResponse);

        /// <summary>
        /// The machine argument comes last in BranchTemplateChanged and UserTemplateChanged but
        /// first in UserLicenseChanged and UserXmppAddressChanged, so mind the order when calling
        /// or implementing them.
        /// </summary>
        void BranchTemplateChanged(object a_sender, ATOnTemplateChangedEventArgs a_args, IPrimaryStateMachine a_machine);

        void UserTemplateChanged(object a_sender, ATOnUserTemplateChangedEventArgs a_args, IPrimaryStateMachine a_machine);

        void UserLicenseChanged(IPrimaryStateMachine a_machine, ATLicenseServices.LicenseChangeFlags a_flags, ATSingleLicenseClient.enumLicenseState a_licenseState, ATGuid a_userGuid);

        void UserXmppAddressChanged(IPrimaryStateMachine a_machine, ATGuid a_userGuid, ATUri a_newXmppAddress, ATUri a_oldXmppAddress);

        IState ErrorOccured(IPrimaryStateMachine a_machine, ATResourceString a_error);

        IState ErrorDone(IPrimaryStateMachine a_machine);


        IState DeactivatedDone(IPrimaryStateMachine a_machine);
    }

    //######################################################################################################################
    // Interface IStateContext
    //----------------------------------------------------------------------------------------------------------------------
    internal interface IStateContext
    {
        void StartReading();
        void FinishReading();
        void StartReadingOrWriting();
        void FinishReadingOrWriting();

        /// <summary>
        /// The sub-machines are exposed as an IReadOnlyList, so this interface offers no way to add
        /// or remove entries.
        /// </summary>
        IReadOnlyList<ISubStateMachine> SubStateMachines { get; }

        /// <summary>
        /// SipTransport and Configuration are get-only here, unlike in IPresenceContext, and
        /// OpenSipTransport and CloseSipTransport are the members that act on the transport.
        /// </summary>
        SIPTransport SipTransport { get; }

        CFGFederationSettings Configuration { get; }

        bool RestartPending { get; set; }

        /// <summary>
        /// Both methods take a List&lt;States&gt; rather than a single value, so a test against
        /// several states, for example Error and WaitingForGoingToError, is a single call.
        /// </summary>
        bool IsStateFromAllStateMachinesLike(List<States> a_states);
        bool IsStateFromAnyStateMachinesLike(List<States> a_state);

        bool IsModuleStop { get; }

        void CloseSipTransport();

        bool OpenSipTransport();
        /// <summary>
        /// ReadConfiguration returns only a bool, while ValidateConfig returns the named tuple
        /// (IsValid, Error), which carries the reason as an ATResourceString along with the result.
        /// </summary>
        bool ReadConfiguration();
        (bool IsValid, ATResourceString Error) ValidateConfig();

        /// <summary>
        /// Error is settable here as in IPresenceContext, while IsModuleStop is get-only.
        /// </summary>
        ATResourceString Error { get; set; }

        void StartHealthObservation();
        void StopHealthObservation();
        void WriteToChangeLog(ATResourceString a_message);
    }





    //######################################################################################################################
    // Interface ISubStateMachine
    //----------------------------------------------------------------------------------------------------------------------

    internal interface ISubStateMachine
    {
        /// <summary>
        /// Initialize and Deinitialize take no arguments, so a sub-machine receives the transport
        /// and configuration only through Activate.
        /// </summary>
        void Initialize();

        void Deinitialize();

        void Activate(SIPTransport a_transport, CFGFederationSettings a_configuration);

        /// <summary>
        /// When a caller omits a_restart through this interface, C# passes true, the opposite of
        /// leaving the flag unset.
        /// </summary>
        void Stop(bool a_restart = true);

        /// <summary>
        /// ActualState and LastError are read-only, so a sub-machine's state can be read here or
        /// received through OnStateChanged, and it cannot be set through this interface.
        /// </summary>
        States ActualState { get; }

        ATResourceString LastError { get; }

        /// <summary>
        /// Handlers receive a States value and the ISubStateMachine that raised the event, so one
        /// handler can be attached to every entry of SubStateMachines and still tell them apart.
        /// </summary>
        event System.Action<States, ISubStateMachine> OnStateChanged;

        string Name { get; }

        /// <summary>
        /// The primary machine's state arrives here as a plain States value, with no machine
        /// reference.
        /// </summary>
        void PrimaryStateChanged(States a_state);

        /// <summary>
        /// The SIP handlers return bool, as the matching IState and IPresenceState handlers do.
        /// </summary>
        bool SipTransportRequestReceived(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest);

        bool SipTransportResponseReceived(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPResponse a_sipResponse);

        void BranchTemplateChanged(object a_sender, ATOnTemplateChangedEventArgs a_args);

        void UserTemplateChanged(object a_sender, ATOnUserTemplateChangedEventArgs a_args);

        void UserLicenseChanged(ATLicenseServices.LicenseChangeFlags a_flags, ATSingleLicenseClient.enumLicenseState a_licenseState, ATGuid a_userGuid);

        /// <summary>
        /// The XMPP change passes both the new and the old ATUri, so a handler can act on the old
        /// address as well as the new one.
        /// </summary>
        void UserXmppAddressChanged(ATGuid a_userGuid, ATUri a_newXmppAddress, ATUri a_oldXmppAddress);
    }



    //######################################################################################################################
    // Enum States
    //----------------------------------------------------------------------------------------------------------------------

    /// <summary> Begins states with 1.
    /// </summary> 
    public enum States
    {
        /// <summary> The component is deactivated. </summary>
        Deactivated = 1,

        /// <summary> Waiting the component is transformed from deactivated to activated. </summary>
        WaitingForActive ,

        /// <summary> The component has error and is not running. </summary>
        Error,

        /// <summary> The component is active and working. </summary>
        Activated,

        /// <summary> Waiting the component is transformed from activated to deactivated. </summary>
        WaitingForDeactivated ,

        /// <summary> The component has error and is waiting until the stop is ready happens before changing to the error state. </summary>
        WaitingForGoingToError
    }
}
