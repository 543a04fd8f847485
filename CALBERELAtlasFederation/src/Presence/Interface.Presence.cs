/*
 * Declares the contracts of the presence state machine. IPresenceStateMachine exposes one
 * IPresenceState object per lifecycle stage, four Notify methods and a shared IPresenceContext.
 * Each IPresenceState method receives that machine as a_manager, and the lifecycle methods return
 * an IPresenceState. The context holds the data the states share (transport, configuration, own
 * route, error text, restart flag) and the Do, Handle and Raise operations on it. States are
 * reported with the States enum of the StateMachine namespace, the same enum the primary machine
 * uses.
 */
using SIPSorcery.SIP;
using CALBEREL.Atlas.Visualization.Config;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Federation.StateMachine;


namespace CALBEREL.Atlas.Federation.Presence
{
    //######################################################################################################################
    // Interface IPresenceContext
    //----------------------------------------------------------------------------------------------------------------------

    /// <summary> 
    /// Interface of the temporaly state machine context.
    /// </summary> 
    internal interface IPresenceContext
    {
        /// <summary>
        /// Reading and reading-or-writing each have a separate start call and finish call, so
        /// nothing in the interface itself ties a finish to its start.
        /// </summary>
        void StartReading();
        void FinishReading();
        void StartReadingOrWriting();
        void FinishReadingOrWriting();
        ATResourceString Error { get; set; }
        /// <summary>
        /// Unlike IStateContext, these members have setters, so any code holding the context can
        /// replace the transport, configuration, route and error.
        /// </summary>
        SIPTransport SipTransport { get; set; }
        CFGFederationSettings Configuration { get; set; }
        SIPRoute OwnRoute { get; set; }
        bool RestartPending { get; set; }

        void DoPrepareForStart();
        void DoStart();
        void DoStop();

        void RaiseOutboundSubscriptionNotification(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest);

        void HandleInboundSubscriptionRequest(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest); 

        void HandleUserTemplateChanged(object a_sender, ATOnUserTemplateChangedEventArgs a_args);

        void HandleUserLicenseChanged(ATLicenseServices.LicenseChangeFlags a_flags, ATSingleLicenseClient.enumLicenseState a_licenseState, ATGuid a_userGuid);

        void HandleBranchTemplateChanged(object a_sender, ATOnTemplateChangedEventArgs a_args);

        void HandleUserXmppAddressChanged(ATGuid a_userGuid, ATUri a_newXmppAddress, ATUri a_oldXmppAddress);
    }




    //######################################################################################################################
    // Interface IPresenceState
    //----------------------------------------------------------------------------------------------------------------------

    internal interface IPresenceState
    {
        States State { get; }
        void SetToCurrent (IPresenceStateMachine a_manager);
        /// <summary>
        /// Start, Stop, StartDone, StopDone, ErrorOccured and ErrorDone each return an
        /// IPresenceState, while SetToCurrent and the event handlers return nothing.
        /// </summary>
        IPresenceState Start(IPresenceStateMachine a_manager, SIPTransport a_transport, CFGFederationSettings a_configuration);
        /// <summary>
        /// When Stop is called through this interface and a_restart is omitted, C# supplies the
        /// default true at the call site, whatever an implementation declares.
        /// </summary>
        IPresenceState Stop(IPresenceStateMachine a_manager, bool a_restart = true);
        IPresenceState StartDone(IPresenceStateMachine a_manager);
        IPresenceState StopDone(IPresenceStateMachine a_manager);
        IPresenceState ErrorOccured(IPresenceStateMachine a_manager, ATResourceString a_error);
        IPresenceState ErrorDone(IPresenceStateMachine a_manager);

        /// <summary>
        /// ISubStateMachine declares a matching PrimaryStateChanged without the manager argument,
        /// and the other handlers here mirror its handlers the same way.
        /// </summary>
        void PrimaryStateChanged(IPresenceStateMachine a_manager, States a_state);
        
        bool SipTransportRequestReceived(IPresenceStateMachine a_manager, SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest);

        bool SipTransportResponseReceived(IPresenceStateMachine a_manager, SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPResponse a_sipResponse);

        void UserTemplateChanged(IPresenceStateMachine a_manager, object a_sender, ATOnUserTemplateChangedEventArgs a_args);

        void UserLicenseChanged(IPresenceStateMachine a_manager, ATLicenseServices.LicenseChangeFlags a_flags, ATSingleLicenseClient.enumLicenseState a_licenseState, ATGuid a_userGuid);

        void BranchTemplateChanged(IPresenceStateMachine a_manager, object a_sender, ATOnTemplateChangedEventArgs a_args);

        void UserXmppAddressChanged(IPresenceStateMachine a_manager, ATGuid a_userGuid, ATUri a_newXmppAddress, ATUri a_oldXmppAddress);
    }



    //######################################################################################################################
    // Interface IPresenceStateMachine
    //----------------------------------------------------------------------------------------------------------------------

    internal interface IPresenceStateMachine
    {
        /// <summary>
        /// There are six state properties, one for each of the six States members.
        /// </summary>
        IPresenceState StateActivated { get; }
        IPresenceState StateDeactivated { get; }
        IPresenceState StateError { get; }
        IPresenceState StateWaitingForActive { get; }
        IPresenceState StateWaitingForDeactivated { get; }
        /// <summary>
        /// The property is named StateWaitingGoingToError, while the enum member is
        /// States.WaitingForGoingToError.
        /// </summary>
        IPresenceState StateWaitingGoingToError { get; }

        void NotifyStartDone();
        void NotifyStopDone();
        void NotifyErrorOccured(ATResourceString a_error);
        void NotifyErrorDone();
        IPresenceContext Context { get; }
    }
}
