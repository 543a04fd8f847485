/*
 * Default behaviour shared by the chat states. Each lifecycle transition (Start, Stop, StartDone,
 * StopDone, ErrorOccured, ErrorDone) logs and throws InvalidOperationException, so a state accepts
 * only the transitions it overrides. Incoming sessions and messages are answered with a Failed
 * send result, and SIP requests are reported as not handled. Template, license and address events
 * are only traced. Each call receives the state machine, and derived states reach shared data
 * through its Context.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas.IM;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Visualization.Config;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Federation.StateMachine;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Log;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Chat
{
    abstract class ChatStateBase : IChatState
    {
        /// <summary>
        /// Called when the machine makes this state current; the default only traces, and derived
        /// states override it to reset context data or to start follow-up work.
        /// </summary>
        public virtual void SetToCurrent(IChatStateMachine a_machine)
        {
            Log.Chat.TRACEHIGH(() => Name, () => "SetToCurrent in " + Name);
        }

        public abstract States State { get; }
        public abstract string Name { get; }

        /// <summary>the manager is starting the service module</summary>
        /// <returns>new state WaitingForActive</returns>
        public virtual IChatState Start(IChatStateMachine a_machine, SIPTransport a_sipTransport, CFGFederationSettings a_configuration)
        {
            Log.Chat.TRACE(() => Name, () => "Start in " + Name + " not possible");
            throw new InvalidOperationException(Name + " - Activate not possible");
        }

        /// <summary>the manager is stopping the service module</summary>
        /// <returns>new state WaitingForDeactivated</returns>
        public virtual IChatState Stop(IChatStateMachine a_machine)
        {
            Log.Chat.TRACE(() => Name, () => "Stop in " + Name + " not possible");
            throw new InvalidOperationException(Name + " - Stop not possible");
        }

        /// <summary>This is called by the state machine when the activation is finished</summary>
        /// <returns>new state Activated</returns>
        public virtual IChatState StartDone(IChatStateMachine a_machine)
        {
            Log.Chat.TRACE(() => Name, () => "StartDone in " + Name + " not possible");
            throw new InvalidOperationException(Name + " - StartDone not possible");
        }

        /// <summary>This is called by the state machine when the deactivation is finished</summary>
        /// <returns>new state Deactivated</returns>
        public virtual IChatState StopDone(IChatStateMachine a_machine)
        {
            Log.Chat.TRACE(() => Name, () => "StopDone in " + Name + " not possible");
            throw new InvalidOperationException(Name + " - StopDone not possible");
        }

        /// <summary>An error occured e.g. by error in sip stack</summary>
        /// <returns>new state WaitingGoingToError</returns>
        public virtual IChatState ErrorOccured(IChatStateMachine a_machine, ATResourceString a_error)
        {
            Log.Chat.TRACE(() => Name, () => "ErrorOccured in " + Name + " not possible");
            throw new InvalidOperationException(Name + " - ErrorOccured not possible");
        }

        /// <summary>This is called by the state machine when stopping the service module because error occured is finished</summary>
        public virtual IChatState ErrorDone(IChatStateMachine a_machine)
        {
            Log.Chat.TRACE(() => Name, () => "ErrorDone in " + Name + " not possible");
            throw new InvalidOperationException(Name + " - ErrorDone not possible");
        }

        /// <summary> Reject all incoming messages. </summary>
        public virtual Task<IMSendMessageInfo> NewSession(IChatStateMachine a_machine, DateTime a_sessionId, Tuple<ATUri, string> a_from, System.Collections.Generic.List<ATUri> a_to, IMSessionInfo a_sessionInfo, IMMessage a_message, System.Collections.Generic.List<DateTime> a_mergeToMUC, ATUri a_creator)
        {
            Log.Chat.TRACEHIGH(() => Name, () => $"NewSession in {Name}. Ignore new session.");
            // The sender is converted to its XMPP user form before it is compared with the entries
            // of a_to.
            ATUri sender = a_from.Item1.ToXMPPUser();
            // The recipient is the first address in a_to that is not the sender; an empty list, or
            // one holding only the sender, gives null.
            var recipient = a_to.FirstOrDefault(m => m != sender);
            if (sender.BelongsToXPhoneUser())
            {
                // A null recipient makes the null-conditional yield null, and null != true, so a
                // missing recipient is treated the same as one that is not a valid federation
                // partner.
                if (recipient?.IsValidFederationPartner() != true)
                {
                    // if message does not come from federation signal the client that the message could not be sent
                    IMServices.Instance.Execute(s => s.SrvDetachSessionAsync(a_sessionId, false, null));
                    // In this branch the session is detached through IMServices, and the caller
                    // receives a completed Task that holds null rather than a Failed send info.
                    return Task.FromResult<IMSendMessageInfo>(null);
                }
            }
            // senderId selects the language of the failure text; if the message sender maps to no
            // user id, GetValueOrDefault yields the default ATGuid and the text is looked up for
            // that id.
            ATGuid senderId = UserManagerServices.GetXPhoneUserId(a_message.Sender).GetValueOrDefault();
            return Task.FromResult(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Failed,
                IMSendMessageProtocol.XMPP, 0, ResX.Ids_MsgActionCannotBeCompletedObj.GetInUserLanguage(senderId)));
        }

        /// <summary> Reject all incoming messages. </summary>
        public virtual Task<IMSendMessageInfo> NewMessage(IChatStateMachine a_machine, DateTime a_sessionId, System.Collections.Generic.List<IMMessage> a_messages)
        {
            Log.Chat.TRACEHIGH(() => Name, () => $"NewMessage in {Name}. Ignore Message.");
            // a_messages must hold at least one message, because First throws
            // InvalidOperationException on an empty list; only the first message's id and sender
            // are used, so a batch of several messages gets one Failed result.
            ATGuid senderId = UserManagerServices.GetXPhoneUserId(a_messages.First().Sender).GetValueOrDefault();
            return Task.FromResult(new IMSendMessageInfo(a_messages.First().MessageId, IMMessageState.Failed,
                IMSendMessageProtocol.XMPP, 0, ResX.Ids_MsgActionCannotBeCompletedObj.GetInUserLanguage(senderId)));
        }

        public virtual bool SipTransportRequestReceived(IChatStateMachine a_machine, SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest)
        {
            // Returning false reports the request as not handled; Activated and
            // WaitingForDeactivated override this method.
            Log.Chat.TRACEHIGH(() => Name, () => $"SipTransportRequestReceived in {Name}. Request ignored.");
            return false;
        }

        public virtual void UserTemplateChanged(IChatStateMachine a_manager, object a_sender, ATOnUserTemplateChangedEventArgs a_args)
        {
            // These events are dropped after tracing and nothing is queued, so changes that arrive
            // while the module is not active are not replayed by this class.
            Log.Chat.TRACE(() => Name, () => "UserTemplateChanged in " + Name + " not processed");
        }

        public virtual void UserLicenseChanged(IChatStateMachine a_machine, ATLicenseServices.LicenseChangeFlags a_flags, ATSingleLicenseClient.enumLicenseState a_licenseState, ATGuid a_userGuid)
        {
            Log.Chat.TRACE(() => Name, () => "UserLicenseChanged in " + Name + " not processed");
        }

        public virtual void BranchTemplateChanged(IChatStateMachine a_machine, object a_sender, ATOnTemplateChangedEventArgs a_args)
        {
            Log.Chat.TRACE(() => Name, () => "BranchTemplateChanged in " + Name + " not processed");
        }

        public virtual void UserXmppAddressChanged(IChatStateMachine a_machine, ATGuid a_userGuid, ATUri a_newXmppAddress, ATUri a_oldXmppAddress)
        {
            Log.Chat.TRACE(() => Name, () => "UserXmppAddressChanged in " + Name + " not processed");
        }
    }
}
