/*
 * Hosts the running chat module: SIP requests, new chat sessions and new messages are passed to
 * the shared context under its read section. User template, branch template, license and XMPP
 * address events go to the context's handlers under the read-or-write section. Stop moves to
 * WaitingForDeactivated. An error is first stored on the context and then moves to
 * WaitingGoingToError. Every section taken here is released in a finally block, so a handler that
 * throws does not leave the context held.
 */
using System;
using System.Threading.Tasks;
using CALBEREL.Atlas.IM;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Federation.StateMachine;
using CALBEREL.Atlas.License;
using SIPSorcery.SIP;

namespace CALBEREL.Atlas.Federation.Chat
{
    class ChatStateActivated : ChatStateBase
    {
        public override States State { get { return States.Activated; } }
        public override string Name { get { return nameof(ChatStateActivated); } }

        /// <summary>the manager is stopping the service module</summary>
        /// <returns>new state WaitingForDeactivated</returns>
        public override IChatState Stop(IChatStateMachine a_machine)
        {
            // Stopping touches no context data here; the next state, WaitingForDeactivated, closes
            // all dialogs on its own task when it becomes current and then signals stop-done.
            Log.Chat.TRACEHIGH(() => "Stop in " + Name);
            return a_machine.StateWaitingForDeactivated;
        }

        /// <summary>An error occured e.g. by error in sip stack</summary>
        /// <returns>new state WaitingGoingToError</returns>
        public override IChatState ErrorOccured(IChatStateMachine a_machine, ATResourceString a_error)
        {
            Log.Chat.TRACEHIGH(() => $"ErrorOccured in {Name} - Error: {a_error}");
            try
            {
                // The error is written to the shared context under the read-or-write section so
                // that later states can find it there; the finally block releases the section even
                // if storing fails.
                a_machine.Context.StartReadingOrWriting();
                a_machine.Context.Error = a_error;
                return a_machine.StateWaitingGoingToError;
            }
            finally
            {
                a_machine.Context.FinishReadingOrWriting();
            }
        }

        public override bool SipTransportRequestReceived(IChatStateMachine a_machine, SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest)
        {
            try
            {
                a_machine.Context.StartReading();
                // The result reports whether the context handled the request, whereas the base
                // state returns false for every request.
                return a_machine.Context.DoSipTransportRequestReceived(a_localSipEndPoint, a_remoteSipEndPoint, a_sipRequest);
            }
            finally
            {
                a_machine.Context.FinishReading();
            }
        }

        public override Task<IMSendMessageInfo> NewMessage(IChatStateMachine a_machine, DateTime a_sessionId, System.Collections.Generic.List<IMMessage> a_messages)
        {
            try
            {
                a_machine.Context.StartReading();
                // The read section covers only the synchronous part of DoNewMessage: FinishReading
                // runs as soon as the Task is handed back, so work that continues after that point
                // runs outside the section.
                return a_machine.Context.DoNewMessage(a_sessionId, a_messages);
            }
            finally
            {
                a_machine.Context.FinishReading();
            }
        }

        public override Task<IMSendMessageInfo> NewSession(IChatStateMachine a_machine, DateTime a_sessionId, Tuple<ATUri, string> a_from, System.Collections.Generic.List<ATUri> a_to, IMSessionInfo a_sessionInfo, IMMessage a_message, System.Collections.Generic.List<DateTime> a_mergeToMUC, ATUri a_creator)
        {
            try
            {
                a_machine.Context.StartReading();
                // The same rule as for NewMessage holds: the reading section ends when
                // DoNewSession returns its Task, not when that Task completes.
                return a_machine.Context.DoNewSession(a_sessionId, a_from, a_to, a_sessionInfo, a_message, a_mergeToMUC, a_creator);
            }
            finally
            {
                a_machine.Context.FinishReading();
            }
        }

        public override void UserTemplateChanged(IChatStateMachine a_machine, object a_sender, ATOnUserTemplateChangedEventArgs a_args)
        {
            // Configuration, license and address events take the read-or-write section, unlike the
            // message paths, which take only the read section; outside this state the base class
            // only logs these events.
            a_machine.Context.StartReadingOrWriting();
            try
            {
                a_machine.Context.HandleUserTemplateChanged(a_sender, a_args);
            }
            finally
            {
                a_machine.Context.FinishReadingOrWriting();
            }
        }

        public override void UserLicenseChanged(IChatStateMachine a_machine, ATLicenseServices.LicenseChangeFlags a_flags, ATSingleLicenseClient.enumLicenseState a_licenseState, ATGuid a_userGuid)
        {
            a_machine.Context.StartReadingOrWriting();
            try
            {
                a_machine.Context.HandleUserLicenseChanged(a_flags, a_licenseState, a_userGuid);
            }
            finally
            {
                a_machine.Context.FinishReadingOrWriting();
            }
        }

        public override void BranchTemplateChanged(IChatStateMachine a_machine, object a_sender, ATOnTemplateChangedEventArgs a_args)
        {
            a_machine.Context.StartReadingOrWriting();
            try
            {
                a_machine.Context.HandleBranchTemplateChanged(a_sender, a_args);
            }
            finally
            {
                a_machine.Context.FinishReadingOrWriting();
            }
        }

        public override void UserXmppAddressChanged(IChatStateMachine a_machine, ATGuid a_userGuid, ATUri a_newXmppAddress, ATUri a_oldXmppAddress)
        {
            a_machine.Context.StartReadingOrWriting();
            try
            {
                a_machine.Context.HandleUserXmppAddressChanged(a_userGuid, a_newXmppAddress, a_oldXmppAddress);
            }
            finally
            {
                a_machine.Context.FinishReadingOrWriting();
            }
        }
    }
}
