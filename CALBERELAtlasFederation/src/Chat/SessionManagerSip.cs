/*
 * Bridges chat between XPhone sessions and SIP federation partners, keeping ImSessionSip objects
 * in two lookup tables. One table is keyed by the XPhone session id (a DateTime), the other by the
 * SIP dialog identity (Call-ID, To tag, From tag). Inbound SIP traffic enters through
 * SipTransportRequestReceived, which sends in-dialog requests to ProcessInDialogueRequest and new
 * INVITEs through Invite, whose checks end by queuing session creation on a low-priority
 * scheduler. Outgoing sessions start in AddSession and join the dialog table once the session
 * reports its SIP id through SipSessionIdAvailable. A third table tracks outgoing dialogs still
 * opening, so WaitUntilDialogsAreOpen can block until they settle or time out.
 */
using CALBEREL.Atlas.Log;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.IM;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Config;
using CALBEREL.Atlas.ExtensionMethods;
using CALBEREL.Atlas.Federation;
using CALBEREL.Atlas.Log;
using SIPSorcery.SIP;
using SIPSorcery.Sys;

namespace CALBEREL.Atlas.Federation.Chat
{
    /// <summary>
    /// Instances are handed to the ImSessionSip factory methods as `this`, so sessions reach back
    /// into this manager through the explicit ISessionManagerSip members near the end of the class.
    /// </summary>
    class SessionManagerSip : ISessionManagerSip
    {
        /// <summary>
        /// Supplies the SipTransport used for every response and transaction, and the Configuration
        /// used to validate remote domains.
        /// </summary>
        private readonly IChatStateContext m_context;
        /// <summary>
        /// Not set by the constructor; stays null until Init runs, and every path that creates or
        /// feeds an XPhone chat session depends on it.
        /// </summary>
        private ISessionManager m_sessionManager;
        /// <summary>
        /// Holds sessions started by AddSession, plus inbound dialogs once CreateXPhoneChatSession
        /// has given them an XPhone id.
        /// </summary>
        private readonly ConcurrentDictionary<DateTime, ImSessionSip> m_xphoneSessionIdToSipSessions;
        /// <summary>
        /// Key is built by CreateSipSessionId in the order (Call-ID, To tag, From tag). Dialogs are
        /// added when an inbound INVITE is accepted or when a session reports its id.
        /// </summary>
        private readonly ConcurrentDictionary<Tuple<string, string, string>, ImSessionSip> m_sipSessionIdToSipSession;
        /// <summary>
        /// Maps a session id string to the moment it entered the opening state. RemoveTimedOut and
        /// HasOpeningDialogs match keys against IMChatSession.FormatSessionId output.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> m_sessionsInOpening; 
        
        /// <summary>
        /// Pause between two passes of Check while waiting for opening dialogs.
        /// </summary>
        private readonly TimeSpan m_waitOnNextCheck = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Upper bound on how long WaitUntilDialogsAreOpen blocks its caller, however long Check
        /// keeps finding opening dialogs.
        /// </summary>
        private readonly TimeSpan m_timeOut = TimeSpan.FromMinutes(2);

        /// <summary>
        /// All three tables start empty; Init must follow before any message is processed.
        /// </summary>
        public SessionManagerSip(IChatStateContext a_context)
        {
            m_context = a_context;

            m_xphoneSessionIdToSipSessions = new ConcurrentDictionary<DateTime, ImSessionSip>();
            m_sipSessionIdToSipSession = new ConcurrentDictionary<Tuple<string, string, string>, ImSessionSip>();
            m_sessionsInOpening = new ConcurrentDictionary<string, DateTime>();
        }

        /// <summary>
        /// Second construction step, separate from the constructor; must run before inbound MESSAGE
        /// or INVITE handling reaches CreateXPhoneChatSession or SendMessageToXPhoneUser.
        /// </summary>
        public void Init(ISessionManager a_sessionManager)
        {
            m_sessionManager = a_sessionManager;
        }

        /// <summary>
        /// Registers a session started from the XPhone side, only in the XPhone-id table. Its
        /// dialog key is not known yet, so it reaches the dialog table later through
        /// SipSessionIdAvailable.
        /// </summary>
        public void AddSession(DateTime a_xphoneSessionId,
                               ATUri a_sender,
                               ATUri a_receiver,
                               Tuple<ATUri, string> a_from,
                               ATGuid a_xphoneUserId)
        {
            var sipSession = ImSessionSip.CreatedByXPhone(this, 
                                                          m_context, 
                                                          a_xphoneSessionId,
                                                          CreateLocalUser(a_sender, a_from), 
                                                          CreateRemoteUser(a_receiver), 
                                                          a_xphoneUserId);
            // TryAdd leaves an existing entry in place, so a duplicate XPhone id keeps the first
            // session and the new one is not tracked.
            m_xphoneSessionIdToSipSessions.TryAdd(a_xphoneSessionId, sipSession);
        }
 
        /// <summary>
        /// The display name comes from a_from.Item2, while the SIP address comes from a_sender
        /// converted with ToSipUri.
        /// </summary>
        private SIPUserField CreateLocalUser(ATUri a_sender, Tuple<ATUri, string> a_from)
        {
            var sipAddress = a_sender.ToSipUri();
            return new SIPUserField(a_from.Item2, sipAddress, null);
        }

 
        /// <summary>
        /// The remote party is described by its SIP address alone, with no display name.
        /// </summary>
        private SIPUserField CreateRemoteUser(ATUri a_receiver)
        {
            var sipAddress = a_receiver.ToSipUri();
            return new SIPUserField(null, sipAddress, null);
        }
 
        /// <summary>
        /// Delegates to the SIP session mapped to this XPhone id. For an unknown id it returns an
        /// already completed task that reports the message as Undelivered.
        /// </summary>
        public Task<IMSendMessageInfo> HandleNewMessage(DateTime a_sessionId, IMMessage a_message)
        {
            ImSessionSip sipSession;
            if (m_xphoneSessionIdToSipSessions.TryGetValue(a_sessionId, out sipSession))
            {
                return sipSession.HandleNewMessage(a_sessionId, a_message);
            }
            
            Log.Chat.TRACE(() => $"Message: {a_message.PrivacyTraceMessage}{Environment.NewLine}" +
                                 $"SessionId: {IMChatSession.FormatSessionId(a_sessionId, null)}{Environment.NewLine}" +
                                 $"From: {a_message.Sender}{Environment.NewLine}" + 
                                 $"Error: {ResX.Ids_MsgActionCannotBeCompleted}", level: ATLogLevel.DEBUG);

            // GetValueOrDefault falls back to the default id when the sender has no XPhone user,
            // and the error text is then localised for that default.
            var fromXPhoneUserId = UserManagerServices.GetXPhoneUserId(a_message.Sender).GetValueOrDefault();
            
            return Task.FromResult(new IMSendMessageInfo(a_message.MessageId, 
                                                         IMMessageState.Undelivered, 
                                                         IMSendMessageProtocol.OfficeCommunicator,
                                                         errorCode: 0,
                                                         errorMessage: ResX.Ids_MsgActionCannotBeCompletedObj.GetInUserLanguage(fromXPhoneUserId)));
        }

        /// <summary>
        /// Returns false only for methods that IsMethodProcessedByChat rejects. Every other request
        /// returns true, even when handling threw, because the catch below only logs.
        /// </summary>
        public bool SipTransportRequestReceived(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteSipEndPoint, SIPRequest a_sipRequest)
        {
            if (!a_sipRequest.IsMethodProcessedByChat()) return false;

            try
            {
                ImSessionSip session = null;
                // A dialog lookup is tried only for these four methods and only when both tags are
                // present. An initial INVITE has no To tag yet, so it finds no session and falls
                // through to the INVITE branch.
                if (a_sipRequest.Method == SIPMethodsEnum.BYE
                    || a_sipRequest.Method == SIPMethodsEnum.INFO
                    || a_sipRequest.Method == SIPMethodsEnum.INVITE
                    || a_sipRequest.Method == SIPMethodsEnum.MESSAGE)
                {
                    if (a_sipRequest.ContainsFromTag() && a_sipRequest.ContainsToTag())
                    {
                        session = GetDialogue(a_sipRequest);
                    }
                }


                // In-dialog requests go straight to the session's dialog. Every branch below
                // handles a request that matched no dialog.
                if (session != null && a_sipRequest.Method != SIPMethodsEnum.ACK && a_sipRequest.Method != SIPMethodsEnum.REFER)
                {
                    // It's an in-dialogue request (e.g BYE, INFO, MESSAGE).
                    ProcessInDialogueRequest(a_localSipEndPoint, a_remoteSipEndPoint, a_sipRequest, session);
                }
                else if (a_sipRequest.Method == SIPMethodsEnum.CANCEL)
                {
                    // A CANCEL carries the same top Via branch as the INVITE it cancels, so the
                    // pending INVITE server transaction is found by that branch combined with the
                    // INVITE method.
                    var invite = (UASInviteTransaction)m_context.SipTransport.GetTransaction(SIPTransaction.GetRequestTransactionId(a_sipRequest.Header.Vias.TopViaHeader.Branch, SIPMethodsEnum.INVITE));
                    if (invite != null)
                    {
                        Log.Chat.TRACEHIGH(() => "Cancelling INVITE for " + a_sipRequest.URI + " from " + a_sipRequest.GetFromUri());

                        // The CANCEL transaction is built with an extra header marking the source
                        // as verified, and GotRequest then feeds the CANCEL into it.
                        var cancelTransaction = m_context.SipTransport.CreateCancelTransaction(a_sipRequest, a_remoteSipEndPoint, a_localSipEndPoint, invite, new List<string> { "ms-asserted-verification-level: ms-source-verified-user=verified" });
                        cancelTransaction.GotRequest(a_localSipEndPoint, a_remoteSipEndPoint, a_sipRequest);
                    }
                    else
                    {
                        ChatManager.Trace(a_sipRequest, () => "No matching dialogue was found for CANCEL to " + a_sipRequest.URI + " from " + a_sipRequest.GetFromUri());
                        // No pending INVITE matches this CANCEL, so it is answered with 481 (call
                        // leg or transaction does not exist).
                        SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, "No matching dialogue was found");
                    }
                }

                else if (a_sipRequest.Method == SIPMethodsEnum.INVITE)
                {
                    // An INVITE without a matching dialog opens a new inbound session after
                    // Invite's checks pass.
                    Invite(a_sipRequest, a_remoteSipEndPoint, a_localSipEndPoint);
                }
                else if (a_sipRequest.Method == SIPMethodsEnum.ACK)
                {
                    // An unmatched ACK is only logged, because SIP never answers an ACK.
                    Log.Chat.TRACEHIGH(() => "No matching dialogue was found for ACK for " + a_sipRequest.URI + " from " + a_sipRequest.GetFromUri());
                }
                else if (a_sipRequest.Method == SIPMethodsEnum.MESSAGE
                         || a_sipRequest.Method == SIPMethodsEnum.REFER
                         || a_sipRequest.Method == SIPMethodsEnum.BYE)
                {
                    // These methods need an existing dialog, so without one they get 481.
                    ChatManager.Trace(a_sipRequest, () => "No matching dialogue was found for " + a_sipRequest.Method + " to " + a_sipRequest.URI + " from " + a_sipRequest.GetFromUri());
                    SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, "No matching dialogue was found");
                }
              
            }
            catch (Exception ex)
            {
                // The exception is swallowed here, so the transport still sees the request as
                // handled.
                Log.Chat.ERROR(ex);
            }
            return true;
        }
        
        
        /// <summary>
        /// Yields null both when the key is absent and when building or looking up the key throws,
        /// for example on a request that lacks the needed headers.
        /// </summary>
        private ImSessionSip GetDialogue(SIPRequest a_sipRequest)
        {

            try
            {
                ImSessionSip sipSession;
                return m_sipSessionIdToSipSession.TryGetValue(CreateSipSessionId(a_sipRequest), out sipSession) ? sipSession : null;
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(() => $"GetDialogue failed{Environment.NewLine}Exception: {exc}");
                return null;
            }
        }

        /// <summary>
        /// Example: Call-ID "c1", To tag "t1", From tag "f1" gives ("c1","t1","f1"). A request with
        /// the two tags swapped produces a different key and finds no session.
        /// </summary>
        private Tuple<string, string, string> CreateSipSessionId(SIPRequest a_sipRequest)
        {
            var callId = a_sipRequest.Header.CallId;
            var toTag = a_sipRequest.Header.To.ToTag;
            var fromTag = a_sipRequest.Header.From.FromTag;

            return new Tuple<string, string, string>(callId, toTag, fromTag);
        }

        /// <summary>
        /// Refreshes the federated sender's activity, then acts by method: BYE closes, a re-INVITE
        /// is rejected, and MESSAGE and INFO are forwarded after licence checks. Exceptions are
        /// logged and rethrown to SipTransportRequestReceived, which logs them again.
        /// </summary>
        private void ProcessInDialogueRequest(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteEndPoint, SIPRequest a_sipRequest, ImSessionSip a_session)
        {
            try
            {
                // Used only in log text.
                var sender = a_sipRequest.Header.From.FromURI + "(" + a_sipRequest.Header.From.FromName + ")";
                // The external user record is looked up or created, and its activity stamped, for
                // every in-dialog request before any method-specific check.
                var senderId = FederationExtUserManagerServices.FedExtUserGetOrCreate(a_sipRequest.Header.From);
                FederationManagerServices.FederationExtUserManager.FedExtUserSetActivity(senderId);

                // Both ends are converted to XMPP form, which the XPhone-side services below
                // expect.
                var fromUri = a_sipRequest.Header.From.FromURI.ToXmppUri();
                var toUri = a_sipRequest.Header.To.ToURI.ToXmppUri();
                ChatManager.Trace(a_sipRequest, () => "Incoming " + a_sipRequest.Method + " request" + Environment.NewLine
                                                      + "From: " + sender + Environment.NewLine
                                                      + "To: " + a_sipRequest.Header.To.ToURI);
                // Returns without sending any SIP response.
                if (a_session == null)
                {
                    ChatManager.Trace(a_sipRequest, () => "Dialog is null for " + a_sipRequest.Method + " request" + Environment.NewLine
                                                          + "From: " + sender + Environment.NewLine
                                                          + "To: " + a_sipRequest.Header.To.ToURI, ATLogLevel.WARNING);
                    return;
                }

                var sipSessionId = CreateSipSessionId(a_sipRequest);
                
                // The 200 OK goes out before local teardown, so the partner is answered even if
                // closing the session throws.
                if (a_sipRequest.Method == SIPMethodsEnum.BYE)
                {
                    SendFinalResponse(a_sipRequest, SIPResponseStatusCodesEnum.Ok, a_remoteEndPoint, a_localSipEndPoint);
                    try
                    {
                        a_session.CloseSessionBecauseOfReceivedBye();
                        // Only the call that actually removes the dialog entry closes the XPhone
                        // session. If CloseSession or CloseDialogues removed it first, nothing is
                        // closed again and a warning is logged.
                        if (m_sipSessionIdToSipSession.TryRemove(sipSessionId, out var removedSession))
                        {    
                            IMServices.Instance.Execute(s => s.CloseSessionAsync(fromUri, a_session.XPhoneSessionId), null, true, true);
                        }
                        else
                        {
                            Log.Chat.WARNING(() => $"DialogId {sipSessionId} is unknown.");
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.Chat.ERROR(() => "Failed processing BYE request from " + sender + " to " + a_sipRequest.Header.To.ToURI + ".\r\nException: " + exc.Message);
                    }
                }
                else if (a_sipRequest.Method == SIPMethodsEnum.INVITE)
                {
                    // A re-INVITE inside an existing chat dialog is not supported and gets 481.
                    ChatManager.Trace(a_sipRequest, () => "RE-INVITE to " + a_sipRequest.URI + " from " + a_sipRequest.GetFromUri() + " rejected.");
                    SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, "No matching dialogue was found");
                }
                else if (a_sipRequest.Method == SIPMethodsEnum.MESSAGE)
                {
                    // An unmapped recipient yields the default id, which must then pass both
                    // checks below.
                    var toXPhoneUserId = UserManagerServices.GetXPhoneUserId(toUri).GetValueOrDefault();

                    if (!FederationLicenseManager.HasValidLicense(toXPhoneUserId))
                    {
                        Log.Chat.TRACE(() => $"{a_sipRequest.Method} Request to '{toUri}' from '{fromUri}' rejected as no valid license for user found.");
                        SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.NotFound, "Requested resource does not exist");
                        return;
                    }

                    if (! FederationServices.Instance.IsFederationChatFunctionAvailable(toXPhoneUserId))
                    {
                        Log.Chat.TRACE(() => $"{a_sipRequest.Method} Request to '{toUri}' from '{fromUri}' rejected as function Federation or Instant Messaging is unavailable for the branch.");
                        SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.NotFound, "Requested resource does not exist");
                        return;
                    }

                    // Delivery runs on the low-priority federation scheduler, and the 200 OK is
                    // only sent there. A long queue delay therefore delays the response, which is
                    // why that method first checks IsTimedOutNow.
                    Task.Factory.StartNew(() => SendMessageAndCreateXPhoneChatSessionIfNeeded(a_localSipEndPoint, a_remoteEndPoint, a_sipRequest),
                                          CancellationToken.None, 
                                          TaskCreationOptions.HideScheduler, 
                                          FederationTaskScheduler.Instance.LowPrio);
                }
                else if (a_sipRequest.Method == SIPMethodsEnum.INFO)
                {
                    var toXPhoneUserId = UserManagerServices.GetXPhoneUserId(toUri).GetValueOrDefault();

                    if (!FederationLicenseManager.HasValidLicense(toXPhoneUserId))
                    {
                        ChatManager.Trace(a_sipRequest, () => $"{a_sipRequest.Method} Request to '{toUri}' from '{fromUri}' rejected as no valid license for user found.");
                        SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.NotFound, "Requested resource does not exist");
                        return;
                    }
                    
                    if (!FederationServices.Instance.IsFederationChatFunctionAvailable(toXPhoneUserId))
                    {
                        ChatManager.Trace(a_sipRequest, () => $"{a_sipRequest.Method} Request to '{toUri}' from '{fromUri}' rejected as function Federation or Instant Messaging is unavailable for the branch.");
                        SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.NotFound, "Requested resource does not exist");
                        return;
                    }
                    
                    // The 200 OK is sent before the body is parsed, so an INFO whose body is not
                    // keyboard activity is still accepted and otherwise ignored.
                    SendFinalResponse(a_sipRequest, SIPResponseStatusCodesEnum.Ok, a_remoteEndPoint, a_localSipEndPoint);
                    var keyboardActivity = KeyboardActivity.Parse(a_sipRequest.Body);
                    if (keyboardActivity != null)
                    {
                        try
                        {
                            // AddOrUpdate is used to act on the session stored under this key. Its
                            // update delegate forwards the typing state to XPhone and records it
                            // on the SIP session, which is returned unchanged.
                            m_sipSessionIdToSipSession.AddOrUpdate(sipSessionId, k => null, (a_k, a_sipChatSession) =>
                            {    
                                IMServices.Instance.Execute(s => s.SetSessionStateAsync(fromUri, a_sipChatSession.XPhoneSessionId, keyboardActivity.GetStatus()), null, false, true);
                                a_sipChatSession.SetRemoteUserKeyboardActivity(keyboardActivity);
                                 
                                return a_sipChatSession;
                            });
                             
                        }
                        catch (Exception exc)
                        {
                            Log.Chat.ERROR(() => "Failed processing INFO request from " + sender + " to " + a_sipRequest.Header.To.ToURI + ".\r\nException: " + exc.Message);
                        }
                    }
                }
                else
                {
                    // Any other method inside a dialog is answered with 405 Method Not Allowed.
                    ChatManager.Trace(a_sipRequest, () => $"Incoming {a_sipRequest.Method} request to {a_sipRequest.URI} from {a_sipRequest.GetFromUri()} not allowed.");
                    SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.MethodNotAllowed, null);
                }
            }
            catch (Exception ex)
            {
                Log.Chat.ERROR(() => $"ProcessInDialogueRequest failed\r\nException: {ex}");
                // Rethrown so that SipTransportRequestReceived also logs the failure.
                throw;
            }
        }

        /// <summary>
        /// Runs on the scheduler thread queued by ProcessInDialogueRequest. It answers the MESSAGE,
        /// then either opens the XPhone chat with this body or appends the body to the existing
        /// XPhone chat.
        /// </summary>
        private void SendMessageAndCreateXPhoneChatSessionIfNeeded(SIPEndPoint a_localSipEndPoint, SIPEndPoint a_remoteEndPoint, SIPRequest a_sipRequest)
        {
            // A request that waited too long in the queue is answered 480 with a retry hint
            // instead of being delivered late.
            if (a_sipRequest.IsTimedOutNow())
            {
                Log.Chat.ERROR(() => $"Inbound Message dropped because of of {(DateTime.Now - a_sipRequest.Created).TotalSeconds:F0}s delay in queue.");
                SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.TemporarilyUnavailable, "Server overloaded, please try again shortly");
                return;
            }

            var fromUri = a_sipRequest.Header.From.FromURI.ToXmppUri();
            var toUri = a_sipRequest.Header.To.ToURI.ToXmppUri();
            var sender = a_sipRequest.Header.From.FromURI + "(" + a_sipRequest.Header.From.FromName + ")";
        
            var sipSessionId = CreateSipSessionId(a_sipRequest);
            try
            {
                // The 200 OK is sent before delivery to XPhone, so a delivery failure is only
                // logged and the partner still sees success.
                SendFinalResponse(a_sipRequest, SIPResponseStatusCodesEnum.Ok, a_remoteEndPoint, a_localSipEndPoint);
 
                    m_sipSessionIdToSipSession.AddOrUpdate(sipSessionId, k => null,
                                                           (a_k, a_sipSession) =>
                                                           {
                                                               // The lock serialises concurrent MESSAGEs for one
                                                               // dialog, so only the first of them can see no
                                                               // XPhone session and create one. The rest send into
                                                               // it.
                                                               lock (a_sipSession)
                                                               {
                                                               // DateTime.MinValue means no XPhone session is
                                                               // assigned yet, for example when the INVITE carried
                                                               // no embedded message. This body then becomes the
                                                               // first message of the new chat.
                                                               if (a_sipSession.XPhoneSessionId == DateTime.MinValue)
                                                               {
                                                                    CreateXPhoneChatSession(fromUri, toUri, a_sipRequest.Body, a_sipSession);
                                                               }
                                                               else
                                                               {
                                                                   m_sessionManager.SendMessageToXPhoneUser(fromUri, a_sipSession.XPhoneSessionId, a_sipRequest.Body);
                                                                }
                                                               }

                                                                return a_sipSession;
                                                           });
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(() => $"Failed processing MESSAGE request from {sender} to {a_sipRequest.Header.To.ToURI}.{Environment.NewLine}Exception: {exc}");
            }
        }
 
        /// <summary>
        /// Answers through a new non-INVITE server transaction rather than a bare send, adding the
        /// Microsoft verification header before the final response goes out.
        /// </summary>
        private void SendFinalResponse(SIPRequest a_sipRequest, SIPResponseStatusCodesEnum a_statusCode, SIPEndPoint a_remoteEndPoint, SIPEndPoint a_localSipEndPoint)
        {
            var okTransaction = m_context.SipTransport.CreateNonInviteTransaction(a_sipRequest, a_remoteEndPoint, a_localSipEndPoint, null, 500, 4000);
            var response = SIPTransport.GetResponse(a_sipRequest, a_statusCode, null);
            response.Header.SetMicrosoftVerificationLevel();
            okTransaction.SendFinalResponse(response);
        }



        /// <summary>
        /// Sends statelessly through the transport. The optional a_modifyHeader runs after the
        /// verification header is set, so its changes are applied last.
        /// </summary>
        private void SendResponse(SIPRequest a_sipRequest, SIPResponseStatusCodesEnum a_statusCode, string a_reasonPhrase, Action<SIPHeader> a_modifyHeader = null)
        {
            var response = SIPTransport.GetResponse(a_sipRequest, a_statusCode, a_reasonPhrase);
            response.Header.SetMicrosoftVerificationLevel();

            if (a_modifyHeader != null)
            {
                a_modifyHeader(response.Header);
            }

            m_context.SipTransport.SendResponse(response);
        }
        
        // ReSharper disable once InconsistentNaming
        private void Invite(SIPRequest a_sipRequest, SIPEndPoint a_remoteSipEndpoint, SIPEndPoint a_localSipEndpoint)
        {
            // Checks run in a fixed order, and the first to fail answers and stops: remote domain
            // (403), recipient domain (404), sender partner (404), empty user (484), unknown
            // recipient (404), blocked sender (480), licence (404), chat function (404).
            ChatManager.Trace(a_sipRequest, () => $"INVITE received, uri={a_sipRequest.URI}, cseq={a_sipRequest.Header.CSeq}, from {a_sipRequest.GetFromUri()}");
            if (a_sipRequest == null)            
                return;

            // Null-conditional access turns missing From or To headers into null URIs, which then
            // fail the checks below.
            var fromUri = a_sipRequest.Header?.From?.FromURI;
            var toUri = a_sipRequest.Header?.To?.ToURI;
                       
            if (!m_context.Configuration.IsRemoteDomainValid(fromUri))
            {
                Log.Chat.WARNING(() => $"{a_sipRequest.Method} Request to '{toUri}' from '{fromUri}' rejected as no matching domain found.");
                SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.Forbidden, "Domain not serviced");
                return;
            }
            
            // Comparing with `!= true` treats a null URI the same as a non-matching one.
            if (toUri?.MatchXPhoneDomain() != true)
            {
                Log.Chat.TRACE(() => $"{a_sipRequest.Method} Request to '{toUri}' from '{fromUri}' rejected.  Uri '{fromUri}' belongs to a XPhone User.");
                SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.NotFound, "Requested resource does not exist");
                return;
            }

            if (fromUri?.IsValidFederationPartner() != true)
            {
                 Log.Chat.TRACE(() => $"{a_sipRequest.Method} Request to '{toUri}' from '{fromUri}' rejected.  Uri '{fromUri}' belongs to a XPhone User.");
                 SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.NotFound, "Requested resource does not exist");
                 return;
            }

            if (a_sipRequest.URI.User.IsNullOrBlank())
            {
                Log.Chat.WARNING(() => $"{a_sipRequest.Method} received with an empty URI user: '{a_sipRequest.URI}', returning address incomplete.");
                SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.AddressIncomplete, "No user specified");
                return;
            }

            // Unlike the in-dialog paths, an unmapped recipient is rejected here instead of
            // falling back to a default id.
            var toXPhoneUserId = UserManagerServices.GetXPhoneUserId(toUri);
            
            if (!toXPhoneUserId.HasValue)
            {
                Log.Chat.WARNING(() => $"{a_sipRequest.Method} failed for '{toUri}', user does not exist.");
                SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.NotFound, "Requested resource does not exist");
                return;
            }
            
            // FedExtUserGetOrCreate may create the sender's external user record as a side effect,
            // even though the INVITE is then rejected.
            if (!FederationManagerServices.UserManager.HasAccess(toXPhoneUserId.Value, FederationExtUserManagerServices.FedExtUserGetOrCreate(a_sipRequest.Header?.From), "Federation.Allow.Chat"))
            {        
                Log.Chat.WARNING(() => $"{a_sipRequest.Method} Request to '{toUri}' from '{fromUri}' rejected because '{fromUri}' is blocked by '{toUri}'");
                // The header callback adds a client diagnostic telling the partner that the user
                // does not want to be disturbed.
                SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.TemporarilyUnavailable, "User does not want to be disturbed", header => header.SetClientDiagnosticToUserDoNotWantToBeDisturbed());
                return;
            }

            if (!FederationLicenseManager.HasValidLicense(toXPhoneUserId.Value))
            {
                ChatManager.Trace(a_sipRequest, () => $"{a_sipRequest.Method} Request to '{toUri}' from '{fromUri}' rejected as no valid license for user found.");
                SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.NotFound, "Requested resource does not exist");
                return;
            }

            if (! FederationServices.Instance.IsFederationChatFunctionAvailable(toXPhoneUserId.Value))
            {
                ChatManager.Trace(a_sipRequest, () => $"{a_sipRequest.Method} Request to '{toUri}' from '{fromUri}' rejected as function Federation or Instant Messaging is unavailable for the branch.");
                SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.NotFound, "Requested resource does not exist");
                return;
            }

            // No response is sent on this thread. Building the session, and registering it,
            // happens later on the low-priority scheduler.
            Task.Factory.StartNew(() => CreateSessionsForInboundInvite(a_sipRequest, a_remoteSipEndpoint, a_localSipEndpoint),
                                  CancellationToken.None, 
                                  TaskCreationOptions.HideScheduler, 
                                  FederationTaskScheduler.Instance.LowPrio);
        }

        /// <summary>
        /// Runs on the scheduler thread after Invite's checks pass. It creates the inbound
        /// ImSessionSip, registers its dialog key, and opens the XPhone chat when the INVITE
        /// carries a first message.
        /// </summary>
        private void CreateSessionsForInboundInvite(SIPRequest a_sipRequest, SIPEndPoint a_remoteSipEndpoint, SIPEndPoint a_localSipEndpoint)
        {
            try
            {
                // Same queue-delay guard as for MESSAGE: a stale INVITE gets 480 instead of a
                // session.
                if (a_sipRequest.IsTimedOutNow())
                {
                    Log.Chat.ERROR(() => $"Inbound Invite dropped because of of {(DateTime.Now - a_sipRequest.Created).TotalSeconds:F0}s delay in queue.");
                    SendResponse(a_sipRequest, SIPResponseStatusCodesEnum.TemporarilyUnavailable, "Server overloaded, please try again shortly");
                    return;
                }

                var fromUri = a_sipRequest.Header?.From?.FromURI;
                var toUri = a_sipRequest.Header?.To?.ToURI;
                var sipSession = ImSessionSip.CreateBySipPartnerInvite(this, m_context, a_sipRequest, a_remoteSipEndpoint, a_localSipEndpoint);
           
                // TryAdd keeps an existing entry on a duplicate dialog key, so a repeated INVITE
                // does not replace the first session.
                m_sipSessionIdToSipSession.TryAdd(sipSession.SipSessionId, sipSession);
            
                // Without an embedded message the session keeps no XPhone id here. The first
                // in-dialog MESSAGE then creates the chat, when it finds XPhoneSessionId at
                // DateTime.MinValue.
                if (a_sipRequest.Header.TryGetEmbeddedMessage(out var message))
                {
                    try
                    {
                        CreateXPhoneChatSession(fromUri.ToXmppUri(), toUri.ToXmppUri(), message, sipSession);
                    }
                    catch (Exception exc)
                    {
                        // A failure here is logged, but the SIP session stays registered.
                        Log.Chat.ERROR(() => $"Failed processing Message from INVITE request from {fromUri} to {a_sipRequest.Header.To.ToURI}.{Environment.NewLine}Exception: {exc}");
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc);
            }
        }
        
        /// <summary>
        /// Forwards only the Composing and Paused typing states. Other states and unknown XPhone
        /// ids are ignored without logging.
        /// </summary>
        public void SendInfoRequest(DateTime a_xphoneSessionId, IMChatState a_state)
        {
            if (a_state != IMChatState.Composing && a_state != IMChatState.Paused)
                return;
 
            if (!m_xphoneSessionIdToSipSessions.TryGetValue(a_xphoneSessionId, out var sipSession))
                return;
 
            sipSession.SendInfoRequest(a_state);
        }


        /// <summary>
        /// Answers the request with 406 Not Acceptable and the given reason. If no response can be
        /// built it returns silently, and if the transport is missing it only traces.
        /// </summary>
        public void RejectInvite(SIPRequest a_sipRequest, string a_reason)
        {
            try
            {
                var response = SIPTransport.GetResponse(a_sipRequest, SIPResponseStatusCodesEnum.NotAcceptable, a_reason);

                if (response == null)
                    return;

                response.Header.SetMicrosoftVerificationLevel();

                if (m_context.SipTransport != null)
                {
                    ChatManager.Trace(a_sipRequest, () => $"Sending response with status '{response.Status}' and reason '{a_reason}'. Request was:\n\r{a_sipRequest.ToString(ATConfigFile.FederationLogBody)}");

                    m_context.SipTransport.SendResponse(response);
                }
                else
                {
                    ChatManager.Trace(a_sipRequest, () => $"SipTransport is null. Not possible to send response with status '{response.Status}' and reason '{a_reason}'. Request was:\n\r{a_sipRequest.ToString(ATConfigFile.FederationLogBody)}");
                }
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc);
            }
        }

        /// <summary>
        /// Removes the session from the XPhone-id table, hangs up its dialog, then drops it from
        /// the dialog table. A BYE arriving afterwards finds no dialog and gets 481.
        /// </summary>
        public bool CloseSession(DateTime a_xphoneSessionId)
        {
            try
            {
                bool isSipSessionClosed = false;
                if (m_xphoneSessionIdToSipSessions.TryRemove(a_xphoneSessionId, out var closedSipSession))
                {
                    isSipSessionClosed = closedSipSession.HangUpDialogue();
                    if (closedSipSession?.SipSessionId != null)
                    {
                        m_sipSessionIdToSipSession.TryRemove(closedSipSession.SipSessionId, out var s);
                    }
                }

                // The result is HangUpDialogue's outcome. It is false when the id was unknown or
                // an exception occurred.
                return isSipSessionClosed;
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc);
                return false;
            }
        }

        /// <summary>
        /// Hangs up without removing the session from either table; CloseSession is the variant
        /// that also unregisters it.
        /// </summary>
        public void HangUpDialogue(DateTime a_xphoneSessionId)
        {
            try
            {
                if (m_xphoneSessionIdToSipSessions.TryGetValue(a_xphoneSessionId, out var sipSession))
                {
                    sipSession.HangUpDialogue();
                }
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc);
            }
        }

        /// <summary>
        /// ToList takes a snapshot of the keys, so the table can change while the dialogs close.
        /// </summary>
        public void CloseAllDialogues()
        {
            CloseDialogues(m_sipSessionIdToSipSession.Keys.ToList());
        }

        /// <summary>
        /// Selects the dialog keys whose session belongs to a_userId, then closes them like
        /// CloseAllDialogues.
        /// </summary>
        public void CloseDialoguesByUserId(ATGuid a_userId)
        {
            CloseDialogues(m_sipSessionIdToSipSession.Where(x => x.Value.XPhoneUserId == a_userId).Select(x => x.Key).ToList());
        }
        
        /// <summary>
        /// Opens an XPhone chat with one recipient and a_message as its first text, stamps the new
        /// id on the SIP session, and maps it. AddOrUpdate replaces any session already mapped to
        /// that id.
        /// </summary>
        private void CreateXPhoneChatSession(ATUri a_from, ATUri a_to, string a_message, ImSessionSip a_sessionSip)
        {
            var sessionId = m_sessionManager.CreateXPhoneChatSession(a_from, new List<ATUri> { a_to }, a_message);
            a_sessionSip.AssignXPhoneChatSession(sessionId);
            m_xphoneSessionIdToSipSessions.AddOrUpdate(sessionId, a_sessionSip, (a, oldSession) => a_sessionSip);
        }

        /// <summary>
        /// Blocks the caller until every BYE task completes or the two-minute wait inside
        /// WaitUntilAllClosed ends, then logs the count and the outcome.
        /// </summary>
        private void CloseDialogues(List<Tuple<string, string, string>> a_sipSessionIds)
        {
            var watch = StartMeasureTime();
            var closingTasks = RemoveSipSessionsAndSendBye(a_sipSessionIds);
            var noErrors = WaitUntilAllClosed(closingTasks);
            StopMeasureTimeAndLog(watch, closingTasks.Count, noErrors);
        }

        private Stopwatch StartMeasureTime()
        {
            var watch = new Stopwatch();
            watch.Start();
            return watch;
        }

        /// <summary>
        /// Only sessions this call actually removes get a BYE, so ids that are already gone are
        /// skipped. Example: three ids with one already removed give two tasks.
        /// </summary>
        private List<Task<bool>> RemoveSipSessionsAndSendBye(List<Tuple<string, string, string>> a_sessionsToRemove)
        {
            var tasks = new List<Task<bool>>();
            foreach (var dialogId in a_sessionsToRemove)
            {
                if (m_sipSessionIdToSipSession.TryRemove(dialogId, out var session))
                {
                    SendByeAndNotifyWhenClosedSafe(tasks, session);
                }
            }
            return tasks;
        }

        /// <summary>
        /// If starting the BYE throws, no task is added, so that session counts neither toward the
        /// logged total nor as an error.
        /// </summary>
        private void SendByeAndNotifyWhenClosedSafe(List<Task<bool>> a_tasks, ImSessionSip a_imSessionSip)
        {
            try
            {
                a_tasks.Add(a_imSessionSip.SendByeAndNotifyWhenClosed());
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc);
            }
        }

        /// <summary>
        /// True only when all tasks finish within two minutes and each one returns true. A faulted
        /// task makes WaitAll throw, which yields false. An empty list returns true immediately.
        /// </summary>
        private bool WaitUntilAllClosed(List<Task<bool>> a_closingTasks)
        {
            try
            {
                var allTasks = a_closingTasks.ToArray();
                if (!Task.WaitAll(allTasks, TimeSpan.FromMinutes(2))) return false;
                return a_closingTasks.Count(t => t.Result != true) <= 0;
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc);
                return false;
            }
        }

        private void StopMeasureTimeAndLog(Stopwatch a_watch, int a_count, bool a_noErrors)
        {
            a_watch.Stop();
            
            Log.Chat.TRACE(() => "SessionManagerSip", 
                           () => $"All '{a_count}' SIP dialogs closed successfully: '{a_noErrors}' Required time: {a_watch.Elapsed.GetAsLogTime()}");
        }
        
        /// <summary>
        /// Callback through which a session registers its dialog key once known; TryAdd ignores a
        /// key that is already present.
        /// </summary>
        void ISessionManagerSip.SipSessionIdAvailable(ImSessionSip a_sipSession)
        {
            m_sipSessionIdToSipSession.TryAdd(a_sipSession.SipSessionId, a_sipSession);
        }
        
        /// <summary>
        /// A repeated id keeps its original timestamp through the update delegate, which returns
        /// the old time.
        /// </summary>
        void ISessionManagerSip.SessionIsOpening(string a_sessionId)
        {
            try
            {
                m_sessionsInOpening.AddOrUpdate(a_sessionId, DateTime.Now, (a_s, a_time) => a_time);
                PerformanceCounterServices.Instance.IncOutgoingSipDialogsInStateOpening(1);
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc);
            }
        }
        
        /// <summary>
        /// The opening counter is decremented only when an entry is actually removed, so repeated
        /// or unknown ids leave it unchanged.
        /// </summary>
        void ISessionManagerSip.SessionOpenedOrOpenFailed(string a_sessionId)
        {
            try
            {
                if (m_sessionsInOpening.TryRemove(a_sessionId, out var time))
                {
                    PerformanceCounterServices.Instance.IncOutgoingSipDialogsInStateOpening(-1);
                }
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc);
            }
        }
        
        /// <summary>
        /// Blocks the caller while Check polls, for at most m_timeOut. Afterwards, even on error,
        /// it logs the elapsed time and clears the whole opening table, including ids not in
        /// a_sessionIds.
        /// </summary>
        public void WaitUntilDialogsAreOpen(List<DateTime> a_sessionIds)
        {
            var watch = StartMeasureTime();
            try
            {
                WaitOnCompletionWithTimeOut(Task.Run(() => Check(a_sessionIds)));
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc);
            }
            finally
            {
                StopMeasureTimeAndLog(watch);
                ResetOpeningDialogs();
            }
        }
        
        private void WaitOnCompletionWithTimeOut(Task a_t)
        {
            try
            {
                // The boolean result of Wait is ignored. After a timeout Check keeps running, but
                // once the opening table is cleared its next pass finds nothing and returns.
                a_t.Wait(m_timeOut);
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc);
            }
        }

        /// <summary>
        /// Polls every m_waitOnNextCheck, first dropping stale entries, and ends once none of the
        /// given sessions are still opening.
        /// </summary>
        private void Check(List<DateTime> a_sessionIds)
        {
            while (true)
            {
                RemoveTimedOut(a_sessionIds);
                if (!HasOpeningDialogs(a_sessionIds)) return;
                WaitOnNextCheck();
            }
        }

        /// <summary>
        /// Drops entries for the given sessions that have been opening for ten seconds or more.
        /// Example: an entry added at time T is removed by the first pass at T+10 s or later.
        /// </summary>
        private void RemoveTimedOut(List<DateTime> a_sessionIds)
        {
            m_sessionsInOpening.Where(a_idToAddedTime => a_idToAddedTime.Value.AddSeconds(10) <= DateTime.Now 
                                                   && a_sessionIds.Any(s => IMChatSession.FormatSessionId(s) == a_idToAddedTime.Key))
                               .ForEach(a_idToAddedTime =>
                               {
                                   m_sessionsInOpening.TryRemove(a_idToAddedTime.Key, out var session);
                               });
        }

        /// <summary>
        /// Counts only opening entries whose key equals the formatted id of one of a_sessionIds;
        /// entries for other sessions do not keep the wait going.
        /// </summary>
        private bool HasOpeningDialogs(List<DateTime> a_sessionIds)
        {
            var count = m_sessionsInOpening.Count(x => a_sessionIds.Any(s => IMChatSession.FormatSessionId(s) == x.Key));
            var result = count > 0;
            Log.Chat.TRACE($"SipDialogs in opening state count: '{count}' HasOpeningDialogs: '{result}'");
            return result;
        }

        private void WaitOnNextCheck()
        {
            Thread.Sleep(m_waitOnNextCheck);
        }

        private void StopMeasureTimeAndLog(Stopwatch a_watch)
        {
            a_watch.Stop();
            Log.Chat.TRACE(() => "Required time to wait until opening outgoing SIP dialogs are opened: " + a_watch.Elapsed.GetAsLogTime());
        }

        /// <summary>
        /// Clears every entry, without adjusting the performance counter.
        /// </summary>
        private void ResetOpeningDialogs()
        {
            m_sessionsInOpening.Clear();
        }

        /// <summary>
        /// Returns a snapshot list of XPhone ids whose SIP session belongs to a_userId.
        /// </summary>
        public List<DateTime> GetXPhoneSessionIdsByUserId(ATGuid a_userId)
        {
            return m_xphoneSessionIdToSipSessions.Where(x => x.Value.XPhoneUserId == a_userId).Select(x => x.Key).ToList();
        }

        /// <summary>
        /// Converts both XMPP addresses to SIP form and passes them to the mapped session. An
        /// unknown id is ignored, and failures are only logged.
        /// </summary>
        public void UpdateUserAddress(DateTime a_xphoneSessionId, ATUri a_newXmppAddress, ATUri a_oldXmppAddress)
        {
            try
            {
                if (m_xphoneSessionIdToSipSessions.TryGetValue(a_xphoneSessionId, out var sipSession))
                {
                    var newAddress = a_newXmppAddress.ToSipUri();
                    var oldAddress = a_oldXmppAddress.ToSipUri();
                    sipSession.UpdateUserAddress(newAddress, oldAddress);
                }
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc);
            }
        }
    }
}
