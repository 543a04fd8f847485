/*
 * Declares the contracts for a chat federation component built on a state pattern. IChatState
 * objects receive every lifecycle event, session or message request, incoming SIP request and user
 * or branch change together with the IChatStateMachine, and each lifecycle method returns the
 * IChatState to move to next. The machine exposes one instance per state and Notify callbacks for
 * finished start, stop and error handling, and it hands states the shared IChatStateContext. The
 * context holds data that must outlive a single state and does the real work through its Do and
 * Handle methods. Two session-manager interfaces cover creating chat sessions and tracking SIP
 * sessions while they open.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Security.Cryptography;
using SIPSorcery.Sys;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Federation;
using CALBEREL.Atlas.IM;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Visualization.Config;

namespace CALBEREL.Atlas.Federation.Chat
{
    #region IChatState

    interface IChatState
    {
        StateMachine.States State { get; }

        void SetToCurrent(IChatStateMachine a_machine);

        /// <summary>
        /// Start gets the SIP transport and configuration that the context also exposes as
        /// SipTransport and Configuration properties.
        /// </summary>
        IChatState Start(IChatStateMachine a_machine, SIPTransport a_sipTransport, CFGFederationSettings a_configuration);

        IChatState Stop(IChatStateMachine a_machine);

        IChatState StartDone(IChatStateMachine a_machine);

        IChatState StopDone(IChatStateMachine a_machine);

        IChatState ErrorOccured(IChatStateMachine a_machine, ATResourceString a_error);

        IChatState ErrorDone(IChatStateMachine a_machine);

        /// <summary>
        /// The state methods for sessions and messages match the context's DoNewSession and
        /// DoNewMessage signatures plus the machine argument, so a state can pass them straight on
        /// or answer them itself.
        /// </summary>
        Task<IMSendMessageInfo> NewSession(IChatStateMachine a_machine, DateTime a_sessionId, Tuple<ATUri, string> a_from, List < ATUri > a_to, IMSessionInfo a_sessionInfo, IMMessage a_message, List < DateTime > a_mergeToMUC, ATUri a_creator);

        Task<IMSendMessageInfo> NewMessage(IChatStateMachine a_machine, DateTime a_sessionId, List < IMMessage > a_messages);

        /// <summary>
        /// Returns a bool, like the context's DoSipTransportRequestReceived that it lines up with.
        /// </summary>
        bool SipTransportRequestReceived(IChatStateMachine a_machine, SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest);

        void UserTemplateChanged(IChatStateMachine a_machine, Object a_sender, ATOnUserTemplateChangedEventArgs a_args);

        void UserLicenseChanged(IChatStateMachine a_machine, License.ATLicenseServices.LicenseChangeFlags a_flags, ATSingleLicenseClient.enumLicenseState a_licenseState, ATGuid a_userGuid);

        void BranchTemplateChanged(IChatStateMachine a_machine, Object a_sender, ATOnTemplateChangedEventArgs a_args);

        void UserXmppAddressChanged(IChatStateMachine a_machine, ATGuid a_userGuid, ATUri a_newXmppAddress, ATUri a_oldXmppAddress);
    }

    #endregion

    #region IChatStateContext

    public enum KeyboardActivityStatus
    {
        idle,
        type,
    }

    interface IChatStateContext
    {
        /// <summary>
        /// The reading calls and the reading-or-writing calls are each declared as a start/finish
        /// pair.
        /// </summary>
        void StartReading();

        void FinishReading();
        void StartReadingOrWriting();

        void FinishReadingOrWriting();

        /// <summary>
        /// Error, transport, configuration and route sit on the shared context, not on the state
        /// objects, so their values stay available after the machine switches state.
        /// </summary>
        ATResourceString Error { get; set; }

        SIPTransport SipTransport { get; set; }

        CFGFederationSettings Configuration { get; set; }

        SIPRoute OwnRoute { get; set; }

        Task<IMSendMessageInfo> DoNewSession(DateTime a_sessionId, Tuple<ATUri, string> a_from, List < ATUri > a_to, IMSessionInfo a_sessionInfo, IMMessage a_message, List < DateTime > a_mergeToMUC, ATUri a_creator);

        Task<IMSendMessageInfo> DoNewMessage(DateTime a_sessionId, List < IMMessage > a_messages);

        bool DoSipTransportRequestReceived(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest);

        void CloseAllDialoges();

        void RejectInvite(SIPRequest a_sipRequest, string a_reason);

        void HandleUserTemplateChanged(Object a_sender, ATOnUserTemplateChangedEventArgs a_args);

        void HandleUserLicenseChanged(License.ATLicenseServices.LicenseChangeFlags a_flags, ATSingleLicenseClient.enumLicenseState a_licenseState, ATGuid a_userGuid);

        void HandleBranchTemplateChanged(Object a_sender, ATOnTemplateChangedEventArgs a_args);

        void HandleUserXmppAddressChanged(ATGuid a_userGuid, ATUri a_newXmppAddress, ATUri a_oldXmppAddress);
    }

    #endregion

    #region IChatStateMachine

    /// <summary>
    /// The six state properties let a state return another state object as its transition result.
    /// </summary>
    interface IChatStateMachine
    {
        IChatState StateActivated { get; }
        IChatState StateDeactivated { get; }
        IChatState StateError { get; }
        IChatState StateWaitingForActive { get; }
        IChatState StateWaitingForDeactivated { get; }
        IChatState StateWaitingGoingToError { get; }

        void NotifyStartDone();

        void NotifyStopDone();

        void NotifyErrorOccured(ATResourceString a_error);

        void NotifyErrorDone();


        IChatStateContext Context { get; }
    }

    #endregion

    #region FDSessionManager

    /// <summary>
    /// A created chat session is identified by the DateTime that CreateXPhoneChatSession returns,
    /// and SendMessageToXPhoneUser takes that same value as its session id.
    /// </summary>
    interface ISessionManager
    {
        DateTime CreateXPhoneChatSession(ATUri a_sender, List < ATUri > a_members, String a_message);

        void SendMessageToXPhoneUser(ATUri a_sender, DateTime a_sessionId, String a_message);
    }

    /// <summary>
    /// SIP sessions are tracked here by string id, unlike the DateTime ids used by ISessionManager.
    /// </summary>
    interface ISessionManagerSip
    {
        void SipSessionIdAvailable(ImSessionSip a_sipSession);

        void SessionIsOpening(String a_sessionId);

        void SessionOpenedOrOpenFailed(String a_sessionId);
    }

    #endregion
}
