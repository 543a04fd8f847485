/*
 * Manages one SIP instant-messaging dialogue with a remote federated user and turns local chat
 * messages and typing states into SIP requests. A session starts in one of two ways: locally, with
 * no dialogue until the first message sends an INVITE carrying that message, or from a remote
 * INVITE, which is answered at once with a 200 OK and SDP. After the INVITE stage, MESSAGE and
 * INFO requests go through a queue that keeps only one request in flight; each transaction
 * callback calls SendEnqueuedRequests again to send the next one. Each outgoing message gets a
 * TaskCompletionSource, which is resolved by the INVITE outcome, by the MESSAGE response or
 * timeout, or earlier when the message can't be built. A one-shot timer turns the remote user's
 * typing notices into an Idle chat state after a quiet period.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.IM;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.Visualization.Config;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorcery.Sys;

namespace CALBEREL.Atlas.Federation.Chat
{
    /// <summary>
    /// The queue list is its own lock and also guards m_sendingQueuedRequests, while m_timerLock
    /// guards the keyboard timer; callbacks arrive from SIP transport events, the federation task
    /// scheduler and the timer thread.
    /// </summary>
    internal class ImSessionSip
    {
        // We assume the other user used the keyboard until a timeout period passed.
        private static readonly Task<IMSendMessageInfo> DefaultSendMessageInfoTask = Task.FromResult((IMSendMessageInfo)null);
        /// <summary>
        /// The timer is restarted on every typing notice, so Idle is reported 12 seconds after the
        /// last one; for example, notices at 0 s and 10 s give Idle at 22 s.
        /// </summary>
        private static readonly TimeSpan KeyboardActivityTimeout = TimeSpan.FromSeconds(12);

        private readonly IChatStateContext m_context;
        private readonly ISessionManagerSip m_sessionManagerSip;
        /// <summary>
        /// Null until a dialogue exists, which is either at construction from a remote INVITE or
        /// when an outgoing INVITE is answered with 2xx; it is reset to null after a BYE result, a
        /// 481 to a MESSAGE, a hangup or a received BYE, and while it is null no MESSAGE or INFO
        /// request can be built.
        /// </summary>
        private SIPDialogue m_sipDialogue;
        private readonly object m_timerLock = new object(); // Sync. creation, elapsed event and disposal of timer
        /// <summary>
        /// Created on the first typing notice and set back to null by
        /// StopKeyboardActivityTimeoutTimer; it is only touched under m_timerLock.
        /// </summary>
        private Timer m_keyboardActivityTimeoutTimer;

        /// <summary>
        /// FIFO of pending MESSAGE and INFO requests; UacAnswered may also insert at the head so
        /// that an undelivered first message goes out before later ones.
        /// </summary>
        private readonly List<QueuedRequest> m_queuedRequests = new List<QueuedRequest>();
        /// <summary>
        /// True from the moment a drain is scheduled until a drain finds the queue empty, and so
        /// also while a sent request awaits its response; while it is set, EnqueueRequest only
        /// appends and leaves sending to the next transaction callback.
        /// </summary>
        private bool m_sendingQueuedRequests;
        /// <summary>
        /// Set when an outgoing INVITE starts and cleared in the finally block of UacAnswered or
        /// UacFailed; while it is set, new messages are queued instead of starting a second INVITE,
        /// and SendEnqueuedRequests returns at once.
        /// </summary>
        private bool m_inviteInProgress;

        /// <summary>
        /// Chooses longer transaction timing for SkypeConsumer and whether the first message counts
        /// as delivered by the INVITE; it is read from the remote INVITE or from the 2xx answer.
        /// </summary>
        private UserAgentServices.AgentType m_remoteUserAgentType = UserAgentServices.AgentType.Unknown;

        /// <summary>
        /// A DateTime that serves as the local chat session id and is always shown through
        /// IMChatSession.FormatSessionId.
        /// </summary>
        public DateTime XPhoneSessionId { get; private set; }

        /// <summary>
        /// Holds (Call-ID, local tag, remote tag) from this side's point of view; it stays null for
        /// locally created sessions until a 2xx answer, after which SipSessionIdAvailable is
        /// called.
        /// </summary>
        public Tuple<string, string, string> SipSessionId { get; private set; }

        public SIPUserField LocalSipUserField { get; private set; }

        public SIPUserField RemoteSipUserField { get; private set; }

        public ATGuid XPhoneUserId { get; }

        /// <summary>
        /// Only records identities and sends nothing; the first HandleNewMessage starts the INVITE,
        /// and the chat session counter is incremented only when that INVITE is answered with 2xx.
        /// </summary>
        public static ImSessionSip CreatedByXPhone(ISessionManagerSip a_sessionManagerSip, IChatStateContext a_context, DateTime a_xphoneSessionId,
            SIPUserField a_localSipUserField, SIPUserField a_remoteSipUserField, ATGuid a_xphoneUserId)
        {
            var imSessionSip = new ImSessionSip(a_sessionManagerSip, a_context, a_xphoneUserId);
            imSessionSip.XPhoneSessionId = a_xphoneSessionId;
            imSessionSip.LocalSipUserField = a_localSipUserField;
            imSessionSip.RemoteSipUserField = a_remoteSipUserField;

            return imSessionSip;
        }

        /// <summary>
        /// Leaves m_sipDialogue and SipSessionId null, which is the state that makes
        /// SendMessageRequest start an INVITE.
        /// </summary>
        private ImSessionSip(ISessionManagerSip a_sessionManagerSip, IChatStateContext a_context, ATGuid a_xphoneUserId)
        {
            m_context = a_context;
            m_sessionManagerSip = a_sessionManagerSip;
            XPhoneUserId = a_xphoneUserId;
        }

        /// <summary>
        /// Sessions built from a remote INVITE don't set XPhoneSessionId in their constructor, so
        /// it stays default(DateTime) until this call assigns it.
        /// </summary>
        public void AssignXPhoneChatSession(DateTime a_xphoneSessionId)
        {
            XPhoneSessionId = a_xphoneSessionId;
        }

        /// <summary>
        /// Answers the INVITE first so that the transaction has a local tag, then builds the
        /// dialogue from that same transaction, and counts one more open SIP chat session.
        /// </summary>
        public static ImSessionSip CreateBySipPartnerInvite(ISessionManagerSip a_sessionManagerSip, IChatStateContext a_context,
            SIPRequest a_inviteRequest, SIPEndPoint a_remoteSipEndpoint, SIPEndPoint a_localSipEndpoint)
        {
            var uasTransaction = SatisfyInvite(a_context, a_inviteRequest, a_remoteSipEndpoint, a_localSipEndpoint);
            var imSessionSip = new ImSessionSip(a_sessionManagerSip, a_context, a_inviteRequest, uasTransaction);

            PerformanceCounterServices.Instance.IncSipChatSessionCount(1);

            return imSessionSip;
        }

        private static UASInviteTransaction SatisfyInvite(IChatStateContext a_context, SIPRequest a_inviteRequest,
            SIPEndPoint a_remoteSipEndpoint, SIPEndPoint a_localSipEndpoint)
        {
            // The extra header marks the answer as coming from a verified user; the same header is
            // added to the outgoing INVITE and, through SetMicrosoftVerificationLevel, to
            // in-dialogue requests.
            var uasTransaction = a_context.SipTransport.CreateUASTransaction(a_inviteRequest, a_remoteSipEndpoint, a_localSipEndpoint,
                null, new List<string> { "ms-asserted-verification-level: ms-source-verified-user=verified" }, false);

            // NewCallReceived is raised from inside GotRequest, so this handler has to be attached
            // before that call, or the 200 OK would never be sent.
            uasTransaction.NewCallReceived += delegate (SIPEndPoint a_local, SIPEndPoint a_remote, SIPTransaction a_transaction, SIPRequest a_request)
            {
                SendOkResponse(a_transaction as UASInviteTransaction, a_context);
            };

            // Need to send the interface first because GotRequest starts sending the request
            uasTransaction.GotRequest(a_localSipEndpoint, a_remoteSipEndpoint, a_inviteRequest);

            // The returned transaction already holds the local tag that the dialogue and
            // CreateSipSessionId read.
            return uasTransaction;
        }

        /// <summary>
        /// Builds a 200 OK with an SDP body and a Contact taken from the request's To header;
        /// failures are only logged, so the caller still creates the session even if no answer was
        /// sent.
        /// </summary>
        private static void SendOkResponse(UASInviteTransaction a_transaction, IChatStateContext a_context)
        {
            try
            {
                var request = a_transaction.TransactionRequest;

                string sdpBody = GetSdpBody(a_context.Configuration);

                SIPResponse okResponse = a_transaction.GetOkResponse(a_transaction.TransactionRequest, a_transaction.TransactionRequest.LocalSIPEndPoint, "application/sdp", sdpBody);
                // Replaces the Contact list with a single header built from the INVITE's To name
                // and URI, so the peer sends its later in-dialogue requests to that address.
                okResponse.Header.Contact = new List<SIPContactHeader> { new SIPContactHeader(request.Header.To?.ToName, request.Header.To?.ToURI) };
                // Advertises ms-embedded-first-message only when the INVITE did, which matches the
                // check the other side makes in UacAnswered.
                if (a_transaction.TransactionRequest.Header.SupportsMsEmbeddedFirstMessageInvite())
                    okResponse.Header.AddSupportedMsEmbeddedFirstMessageInInvite();

                // GetSdpBody returns StringBuilder.ToString(), which is never null, so this block
                // always runs and sets content type, length and body again.
                if (sdpBody != null)
                {
                    okResponse.Header.ContentType = "application/sdp";
                    okResponse.Header.ContentLength = sdpBody.Length;
                    okResponse.Body = sdpBody;
                }

                a_transaction.SendFinalResponse(okResponse);
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc, ATLogLevel.CONTINUE);
            }
        }

        /// <summary>
        /// Builds the server-side dialogue from the answered transaction and copies the
        /// Record-Route set, so that MESSAGE, INFO and BYE requests follow the same proxies.
        /// </summary>
        private ImSessionSip(ISessionManagerSip a_sessionManagerSip, IChatStateContext a_context, SIPRequest a_sipRequest, UASInviteTransaction a_transaction)
        {
            m_sessionManagerSip = a_sessionManagerSip;
            m_context = a_context;

            // Looks up the local user from the To URI; an unknown address gives the default
            // ATGuid.
            XPhoneUserId = UserManagerServices.GetXPhoneUserId(a_sipRequest.Header.To.ToURI).GetValueOrDefault();

            m_sipDialogue = new SIPDialogue(a_transaction, a_sipRequest.URI.User, null)
            {
                RouteSet = a_sipRequest.Header.RecordRoutes
            };

            // Uses the request's tags because this side is the INVITE receiver; see the UAS
            // overload.
            SipSessionId = CreateSipSessionId(a_transaction);

            LocalSipUserField = m_sipDialogue.LocalUserField;
            RemoteSipUserField = m_sipDialogue.RemoteUserField;

            // The agent type is read from the INVITE headers and later controls transaction timing
            // in SendEnqueuedRequests.
            UserAgentServices.TryGetAgentType(a_sipRequest, out m_remoteUserAgentType);
        }

        /// <summary>
        /// As receiver, the local tag is the To tag when the request already has one and otherwise
        /// the tag the transaction generated, while the remote tag is the From tag; an initial
        /// INVITE has no To tag, so a_transaction.LocalTag is used.
        /// </summary>
        private Tuple<string, string, string> CreateSipSessionId(UASInviteTransaction a_transaction)
        {
            SIPRequest request = a_transaction.TransactionRequest;

            string callId = request.Header.CallId;
            string localTag = request.Header.To.ToTag ?? a_transaction.LocalTag;
            string remoteTag = request.Header.From.FromTag;

            return new Tuple<string, string, string>(callId, localTag, remoteTag);
        }

        /// <summary>
        /// Entry point for outgoing local messages; the returned task completes with the delivery
        /// outcome, or with null when the message is null or not from a local user.
        /// </summary>
        public Task<IMSendMessageInfo> HandleNewMessage(DateTime a_sessionId, IMMessage a_message)
        {
            if (a_message == null)
                return DefaultSendMessageInfoTask;

            try
            {
                // Only messages sent by a local user are forwarded over SIP.
                if (!a_message.Sender.BelongsToXPhoneUser())
                    return DefaultSendMessageInfoTask;

                // The remote domain has to pass the configuration check and the DNS lookup has to
                // succeed; otherwise an Error result with localized text is returned at once and
                // nothing is sent.
                SIPDNSLookupResult result = m_context.SipTransport.GetURIEndPoint(RemoteSipUserField.URI, false);
                bool remoteDomainIsValid = m_context.Configuration.IsRemoteDomainValid(RemoteSipUserField.URI);
                if (!remoteDomainIsValid || result.LookupError != null)
                {
                    ChatManager.Trace(this, () => string.Format("Message: {0}{1}SessionId: {2}{3}From: {4}{5}Error: {6}",
                        a_message.PrivacyTraceMessage, Environment.NewLine, IMChatSession.FormatSessionId(a_sessionId, null), Environment.NewLine,
                        a_message.Sender.ToLocalUserXmppAccount(true), Environment.NewLine, ResX.Ids_MsgCantSendMessageToThisUser));

                    // Failures found on this side are reported with protocol XMPP, while failures
                    // carried by a SIP response use Sip; the same split appears in every result in
                    // this class.
                    return Task.FromResult(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Error,
                        IMSendMessageProtocol.XMPP, 0,
                        ResX.Ids_MsgCantSendMessageToThisUserObj.GetInUserLanguage(XPhoneUserId)));
                }

                // One TaskCompletionSource follows the message through the INVITE, the queue and a
                // possible 481 retry, so that every path resolves the same task.
                var promiseAndAccessor = new TaskCompletionSource<IMSendMessageInfo>();

                return SendMessageRequest(a_message, promiseAndAccessor);
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(() => "Exception in HandleNewMessage\r\n" +
                                    "Session: " + IMChatSession.FormatSessionId(a_sessionId, null) + "\r\n" +
                                    "Message: " + a_message.PrivacyTraceMessage + "\r\n" +
                                    "Exception: " + exc.Message, ATLogLevel.CONTINUE);
                return Task.FromResult(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Error, IMSendMessageProtocol.XMPP, 0, exc.GetMessageInUserLanguage(XPhoneUserId)));
            }
        }

        /// <summary>
        /// Two paths: with no dialogue and no INVITE pending, it starts an INVITE that carries this
        /// message; otherwise it queues the message, and the caller gets the pending task in both
        /// cases.
        /// </summary>
        private Task<IMSendMessageInfo> SendMessageRequest(IMMessage a_message, TaskCompletionSource<IMSendMessageInfo> a_tcs)
        {
            if (a_message == null)
                return DefaultSendMessageInfoTask;

            // When the dialogue is null but an INVITE is pending, the message is queued; if that
            // INVITE then fails, GetMessageRequest returns null and the queued message resolves
            // with a null result.
            if (m_sipDialogue == null && !m_inviteInProgress)
            {
                // Set before Call so that messages arriving while the INVITE is in flight take the
                // queue path.
                m_inviteInProgress = true;
                ChatManager.Trace(this, () => string.Format(
                    "Creating UAC{0}SessionId: {1}{2}Message: {3}{4}From: {5}",
                    Environment.NewLine, IMChatSession.FormatSessionId(XPhoneSessionId, null), Environment.NewLine, a_message.PrivacyTraceMessage, Environment.NewLine, a_message.Sender.ToLocalUserXmppAccount(true)));

                var headers = new List<string>();
                headers.Add("Contact: " + new SIPContactHeader(LocalSipUserField.Name, LocalSipUserField.URI));
                headers.Add("ms-asserted-verification-level: ms-source-verified-user=verified");
                // Announces that the INVITE carries the first message itself, so a peer that
                // supports this needs no separate MESSAGE.
                headers.Add("Supported: ms-embedded-first-message");
                // The message travels as Base64 of its UTF-8 bytes in the ms-body parameter; for
                // example "Hi" (bytes 0x48 0x69) becomes "SGk=".
                headers.Add("ms-text-format: text/plain; charset=UTF-8; ms-body=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(a_message.RawMessage)));
                // The remote URI is passed twice and the local URI once, with the same SDP body
                // used in the 200 OK to remote INVITEs.
                var sipCallDescriptor = new SIPCallDescriptor(
                    null, null,
                    RemoteSipUserField.URI.ToString(),
                    LocalSipUserField.URI.ToString(),
                    RemoteSipUserField.URI.ToString(),
                    null,
                    headers,
                    null,
                    SIPCallDirection.Out,
                    "application/sdp",
                    GetSdpBody(m_context.Configuration),
                    null
                );

                // Each INVITE gets its own client user agent; the handlers capture this message
                // and its task so the INVITE outcome can resolve them.
                var uac = new SIPClientUserAgent(m_context.SipTransport, null, null, null, null);

                uac.CallAnswered += (a_uac, a_answeredResponse) => { UacAnswered(a_uac, a_answeredResponse, a_message, a_tcs); };
                uac.CallFailed += (a_uac, a_errorMessage) => { UacFailed(a_errorMessage, a_message, a_tcs); };
                // Provisional responses are only traced and change no state.
                uac.CallRinging += (a_uac, a_progressResponse) => { UacProgress(a_progressResponse, a_message); };

                uac.Call(sipCallDescriptor);

                // Paired with SessionOpenedOrOpenFailed in the finally blocks of UacAnswered and
                // UacFailed, so the manager sees every INVITE start and end.
                m_sessionManagerSip.SessionIsOpening(IMChatSession.FormatSessionId(XPhoneSessionId));

            }
            else
            {
                ChatManager.Trace(this, () => "Queueing MESSAGE request: " + a_message.PrivacyTraceMessage + Environment.NewLine +
                                              "SessionId: " + IMChatSession.FormatSessionId(XPhoneSessionId) + Environment.NewLine +
                                              "From: " + LocalSipUserField.URI + Environment.NewLine +
                                              "To: " + RemoteSipUserField.URI);
                // The queued task is resolved later by the MESSAGE transaction callbacks or by the
                // null-request path in SendEnqueuedRequests.
                EnqueueRequest(new QueuedMessageRequest(a_message, a_tcs));
            }

            return a_tcs.Task;
        }

        /// <summary>
        /// Reports the INVITE failure text as a Sip error for the message that started the INVITE;
        /// the finally block always ends the opening phase and restarts the queue.
        /// </summary>
        private void UacFailed(string a_errorMessage, IMMessage a_message, TaskCompletionSource<IMSendMessageInfo> a_tcs)
        {
            try
            {
                ChatManager.Trace(this, () => "UAC Failed" + Environment.NewLine +
                                              "SessionId: " + IMChatSession.FormatSessionId(XPhoneSessionId) + Environment.NewLine +
                                              "Message: " + a_message?.PrivacyTraceMessage + Environment.NewLine +
                                              "From: " + a_message?.Sender.ToLocalUserXmppAccount(true) + Environment.NewLine +
                                              "ErrorMessage: " + a_errorMessage);

                a_tcs.SetResultSafe(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Error, IMSendMessageProtocol.Sip, 0, a_errorMessage));
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(() => "Exception in UACFailed\r\n" +
                                    "Exception: " + exc.Message, ATLogLevel.CONTINUE);
                a_tcs.SetResultSafe(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Error, IMSendMessageProtocol.XMPP, 0, exc.GetMessageInUserLanguage(XPhoneUserId)));
            }
            finally
            {
                m_sessionManagerSip.SessionOpenedOrOpenFailed(IMChatSession.FormatSessionId(XPhoneSessionId));
                m_inviteInProgress = false;
                // The dialogue is still null here, so any queued MESSAGE entries resolve with a
                // null result and INFO entries are dropped.
                SendEnqueuedRequests();
            }
        }

        private void UacProgress(SIPResponse a_progressResponse, IMMessage a_message)
        {
            try
            {
                ChatManager.Trace(this, () => "UAC Progress" + Environment.NewLine +
                                              "SessionId: " + IMChatSession.FormatSessionId(XPhoneSessionId) + Environment.NewLine +
                                              "Message: " + a_message?.PrivacyTraceMessage + Environment.NewLine +
                                              "From: " + a_message?.Sender.ToLocalUserXmppAccount(true) + Environment.NewLine +
                                              "ResponseStatus: " + (a_progressResponse?.Status.ToString() ?? "null") + Environment.NewLine +
                                              "ReasonPhrase: " + (a_progressResponse?.ReasonPhrase ?? "null"));
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(() => "Exception in UACProgress" + Environment.NewLine +
                                    "Exception: " + exc.Message, ATLogLevel.CONTINUE);
            }
        }

        /// <summary>
        /// Handles the final answer to the outgoing INVITE, whether 2xx, 480, another code or null;
        /// in every case the finally block ends the opening phase and drains the queue.
        /// </summary>
        private void UacAnswered(ISIPClientUserAgent a_uac, SIPResponse a_answeredResponse, IMMessage a_message, TaskCompletionSource<IMSendMessageInfo> a_tcs)
        {
            try
            {
                ChatManager.Trace(this, () => "UAC Answered" + Environment.NewLine +
                                              "SessionId: " + IMChatSession.FormatSessionId(XPhoneSessionId) + Environment.NewLine +
                                              "Message: " + a_message?.PrivacyTraceMessage + Environment.NewLine +
                                              "From: " + a_message?.Sender.ToLocalUserXmppAccount(true) + Environment.NewLine +
                                              "ResponseStatus: " + (a_answeredResponse?.Status.ToString() ?? "null") + Environment.NewLine +
                                              "ReasonPhrase: " + (a_answeredResponse?.ReasonPhrase ?? "null"));

                if (a_answeredResponse != null)
                {
                    // The To URI of the answer is the remote party, converted to an XMPP address
                    // for the IM services calls.
                    var senderUri = a_answeredResponse.Header.To.ToURI.ToXmppUri();
                    if (a_answeredResponse.StatusCode >= 200 && a_answeredResponse.StatusCode <= 299)
                    {
                        // Remote party is accepting. Inform XPhone.
                        IMServices.Instance.Execute(s => s.AcceptSessionAsync(senderUri, XPhoneSessionId));

                        // The dialogue created by the client user agent becomes this session's
                        // dialogue, which allows in-dialogue MESSAGE, INFO and BYE requests from
                        // now on.
                        m_sipDialogue = a_uac.SIPDialogue;
                        m_sipDialogue.CSeq += 1; // ref. [1] Section 4: "... increment the local sequence number by one for each new request."
                        // As INVITE sender, the From tag is local and the To tag is remote, which
                        // gives the same tuple layout as the receiver-side overload.
                        SipSessionId = CreateSipSessionId(a_answeredResponse);

                        PerformanceCounterServices.Instance.IncSipChatSessionCount(1);
                        // Called only after SipSessionId is set, so the manager can use the id
                        // right away.
                        m_sessionManagerSip.SipSessionIdAvailable(this);

                        UserAgentServices.TryGetAgentType(a_answeredResponse, out m_remoteUserAgentType);
                        // If the peer did not confirm the embedded first message and is not
                        // SkypeForBusiness, the message is resent as a MESSAGE; otherwise the
                        // INVITE's 2xx counts as delivery.
                        if (!a_answeredResponse.Header.SupportsMsEmbeddedFirstMessageInvite() && m_remoteUserAgentType != UserAgentServices.AgentType.SkypeForBusiness)
                        {
                            // enqueue the first request message so it is processed after not dialog-creating responses are processed
                            lock (m_queuedRequests)
                            {
                                ChatManager.Trace(this, () => "Creating dialogue, sending initial MESSAGE");
                                // Inserted at the head so that it precedes messages queued during
                                // the INVITE; the drain in the finally block sends it, and its
                                // task stays pending until the MESSAGE response arrives.
                                m_queuedRequests.Insert(0, new QueuedMessageRequest(a_message, a_tcs));
                            }
                        }
                        else
                        {
                            a_tcs.SetResultSafe(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Success, IMSendMessageProtocol.Sip,
                                a_answeredResponse.StatusCode, a_answeredResponse.ReasonPhrase));
                        }
                    }
                    else if (a_answeredResponse.StatusCode == 480)
                    {
                        // Remote endpoint can accept an INVITE but is not available (e.g. DND!) for the moment
                        string displayName = a_answeredResponse.Header.To.ToName;
                        // When the To header has no display name, the XMPP address value is shown
                        // in the localized DND/offline text.
                        if (string.IsNullOrEmpty(displayName))
                            displayName = senderUri.Value;

                        a_tcs.SetResultSafe(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Error, IMSendMessageProtocol.Sip,
                            a_answeredResponse.StatusCode, ResX.Ids_MsgUserHasDndOrOfflineObj(displayName).GetInUserLanguage(XPhoneUserId)));

                        // Inform XPhone
                        IMServices.Instance.Execute(s => s.CloseSessionAsync(senderUri, XPhoneSessionId));
                    }
                    else
                    {
                        // Any other final code fails the first message with the SIP status and
                        // reason, and the local session is closed.
                        a_tcs.SetResultSafe(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Error, IMSendMessageProtocol.Sip,
                            a_answeredResponse.StatusCode, a_answeredResponse.ReasonPhrase));

                        // Inform XPhone
                        IMServices.Instance.Execute(s => s.CloseSessionAsync(senderUri, XPhoneSessionId));
                    }
                }
                else
                {
                    // A null answer still resolves the task, with an Error result and empty text.
                    a_tcs.SetResultSafe(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Error,
                        IMSendMessageProtocol.Sip, 0, string.Empty));
                }
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(() => $"Exception in UACAnswered\r\n" +
                                     $"Exception: {exc}", ATLogLevel.CONTINUE);

                // An exception while handling the answer resolves the first message as an
                // XMPP-side error carrying the localized exception text.
                a_tcs.SetResultSafe(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Error, IMSendMessageProtocol.XMPP, 0, 
                    exc.GetMessageInUserLanguage(XPhoneUserId)));
            }
            finally
            {
                // The flag is cleared before draining, because SendEnqueuedRequests returns
                // without sending while it is set.
                m_sessionManagerSip.SessionOpenedOrOpenFailed(IMChatSession.FormatSessionId(XPhoneSessionId));
                m_inviteInProgress = false;
                SendEnqueuedRequests();
            }
        }

        /// <summary>
        /// Appends a request and schedules a background drain only if none is already pending or in
        /// flight; null requests are ignored.
        /// </summary>
        private void EnqueueRequest(QueuedRequest a_request)
        {
            if (a_request == null)
                return;

            lock (m_queuedRequests)
            {
                m_queuedRequests.Add(a_request);
                if (!m_sendingQueuedRequests)
                {
                    m_sendingQueuedRequests = true;
                    // The drain runs on the federation low-priority scheduler; HideScheduler keeps
                    // tasks started inside it from seeing that scheduler as TaskScheduler.Current.
                    Task.Factory.StartNew(SendEnqueuedRequests, System.Threading.CancellationToken.None, TaskCreationOptions.HideScheduler, FederationTaskScheduler.Instance.LowPrio);
                }
            }
        }

        /// <summary>
        /// Sends at most one request per call: it dequeues entries until one can be built and sent,
        /// then stops, and the response or timeout handler calls it again, which keeps in-dialogue
        /// requests strictly sequential.
        /// </summary>
        private void SendEnqueuedRequests()
        {
            // Leaves m_sendingQueuedRequests set, so no new drain is scheduled; the INVITE
            // handlers resume draining when they finish.
            if (m_inviteInProgress)
                return; // Wait until invite has finished

            while (true)
            {
                QueuedRequest queuedRequest = null;
                lock (m_queuedRequests)
                {
                    // Only the dequeue happens under the lock, while building and sending happen
                    // outside it.
                    if (m_queuedRequests.Count > 0)
                    {
                        queuedRequest = m_queuedRequests[0];
                        m_queuedRequests.RemoveAt(0);
                    }

                    if (queuedRequest == null)
                    {
                        // The only place where the flag is cleared, and only when the queue is
                        // empty, so the next EnqueueRequest schedules a fresh drain.
                        m_sendingQueuedRequests = false;
                        return;
                    }
                }

                try
                {
                    SIPNonInviteTransaction nonInviteTransaction = null;
                    if (queuedRequest.RequestType == SIPMethodsEnum.MESSAGE)
                    {
                        if (queuedRequest is QueuedMessageRequest messageRequest)
                        {
                            // A null request, caused by no dialogue or empty text, resolves the
                            // message with null and moves on to the next entry.
                            var request = GetMessageRequest(messageRequest.Message.RawMessage);
                            if (request == null)
                            {
                                messageRequest.SendResult.SetResultSafe(null);
                                continue;
                            }

                            // Peers of type SkypeConsumer get explicit timing values 1000 and 4000
                            // instead of the transport defaults.
                            if (m_remoteUserAgentType != UserAgentServices.AgentType.SkypeConsumer)
                                nonInviteTransaction = m_context.SipTransport.CreateNonInviteTransaction(request, null, null, null);
                            else
                                // Skype consumer users need more time
                                nonInviteTransaction = m_context.SipTransport.CreateNonInviteTransaction(request, null, null, null, 1000, 4000);

                            // Both callbacks resolve the message task and then call
                            // SendEnqueuedRequests, which is how the next queued request is sent.
                            nonInviteTransaction.NonInviteTransactionTimedOut += a_transaction =>
                                Message_NonInviteTransactionTimedOut(messageRequest.Message, messageRequest.SendResult);

                            nonInviteTransaction.NonInviteTransactionFinalResponseReceived += (a_localSipEndPoint, a_remoteEndPoint, a_transaction, a_sipResponse) =>
                                Message_TransactionFinalResponseReceived(a_sipResponse, messageRequest.Message, messageRequest.SendResult);
                        }
                    }
                    else if (queuedRequest.RequestType == SIPMethodsEnum.INFO)
                    {
                        if (queuedRequest is QueuedInfoRequest infoRequest)
                        {
                            var request = GetInfoRequest(infoRequest.State);
                            // INFO entries without a dialogue or with an empty XML body are
                            // dropped silently.
                            if (request == null)
                                continue;

                            if (m_remoteUserAgentType != UserAgentServices.AgentType.SkypeConsumer)
                                nonInviteTransaction = m_context.SipTransport.CreateNonInviteTransaction(request, null, null, null);
                            else
                                // Skype consumer users need more time
                                nonInviteTransaction = m_context.SipTransport.CreateNonInviteTransaction(request, null, null, null, 1000, 4000);

                            nonInviteTransaction.NonInviteTransactionTimedOut += a_transaction =>
                                Info_NonInviteTransactionTimedOut(infoRequest.State);

                            nonInviteTransaction.NonInviteTransactionFinalResponseReceived += (a_localSipEndPoint, a_remoteEndPoint, a_transaction, a_sipResponse) =>
                                Info_TransactionFinalResponseReceived(a_sipResponse, infoRequest.State);
                        }
                    }
                    // Entries of another method, or whose class doesn't match their RequestType,
                    // produce no transaction and are skipped.
                    if (nonInviteTransaction == null)
                        continue;

                    ChatManager.Trace(this, () => $"Sending request: {nonInviteTransaction.TransactionRequest.Method}{Environment.NewLine}" +
                                                  $"CSeq: {nonInviteTransaction.TransactionRequest.Header.CSeq}{Environment.NewLine}" +
                                                  $"SessionId: {IMChatSession.FormatSessionId(XPhoneSessionId)}{Environment.NewLine}" +
                                                  $"From: {nonInviteTransaction.TransactionRequest.GetFromUri()}");

                    // After this send, the loop exits and m_sendingQueuedRequests stays true until
                    // a callback drain finds the queue empty.
                    m_context.SipTransport.SendSIPReliable(nonInviteTransaction);

                    break;
                }
                catch (Exception exc)
                {
                    // An exception is logged and the loop goes on with the next entry.
                    Log.Presence.ERROR(() => $"Exception in {nameof(SendEnqueuedRequests)}\r\nException: {exc}", ATLogLevel.CONTINUE);
                }
            }
        }

        /// <summary>
        /// Receives the 2xx answer to this side's INVITE, so From carries the local tag and To the
        /// remote tag.
        /// </summary>
        private Tuple<string, string, string> CreateSipSessionId(SIPResponse a_response)
        {
            string callId = a_response.Header.CallId;
            string localTag = a_response.Header.From.FromTag;
            string remoteTag = a_response.Header.To.ToTag;

            return new Tuple<string, string, string>(callId, localTag, remoteTag);
        }

        /// <summary>
        /// Builds an in-dialogue MESSAGE and uses up one dialogue CSeq; it returns null when there
        /// is no dialogue or the text is null or empty.
        /// </summary>
        private SIPRequest GetMessageRequest(string a_message)
        {
            if (m_sipDialogue == null)
            {
                ChatManager.Trace(this, () => "Can't create message request, SIP Dialogue is null" + Environment.NewLine +
                                              "SessionId: " + IMChatSession.FormatSessionId(XPhoneSessionId) + Environment.NewLine +
                                              "From: " + LocalSipUserField.URI + Environment.NewLine +
                                              "To: " + RemoteSipUserField.URI);
                return null;
            }

            if (string.IsNullOrEmpty(a_message))
                return null;

            // The Request-URI is the dialogue's remote target instead of the remote user URI.
            var sipRequest = new SIPRequest(SIPMethodsEnum.MESSAGE, m_sipDialogue.RemoteTarget);
            sipRequest.Header = new SIPHeader();

            sipRequest.Header.From = SIPFromHeader.ParseFromHeader(m_sipDialogue.LocalUserField.ToString());
            sipRequest.Header.To = SIPToHeader.ParseToHeader(m_sipDialogue.RemoteUserField.ToString());
            sipRequest.Header.CallId = m_sipDialogue.CallId;
            // Post-increment: the request carries the current number and the dialogue moves on, so
            // if CSeq is 5, this MESSAGE uses 5 and the next request gets 6.
            sipRequest.Header.CSeq = m_sipDialogue.CSeq++;
            sipRequest.Header.CSeqMethod = SIPMethodsEnum.MESSAGE;
            sipRequest.Header.MaxForwards = 70;
            // The length counts UTF-8 bytes, not characters; for example "Grüße" has 5 characters
            // but 7 bytes.
            sipRequest.Header.ContentLength = Encoding.UTF8.GetByteCount(a_message);
            sipRequest.Header.ContentType = "text/plain";

            sipRequest.Body = a_message;
            // The route set and ProxySendFrom keep the request on the same proxy path as the
            // dialogue.
            sipRequest.Header.Routes = m_sipDialogue.RouteSet;
            sipRequest.Header.ProxySendFrom = m_sipDialogue.ProxySendFrom;

            sipRequest.Header.SetMicrosoftVerificationLevel();

            // A fresh branch id makes each request a new transaction, and the Via endpoint is the
            // local endpoint the transport picks for the remote target.
            var viaHeader = new SIPViaHeader(m_context.SipTransport.GetDefaultSIPEndPoint(m_sipDialogue.GetRemoteTargetEndpoint()), CallProperties.CreateBranchId());
            sipRequest.Header.Vias.PushViaHeader(viaHeader);

            return sipRequest;
        }

        /// <summary>
        /// A MESSAGE that got no final response fails with the localized timeout text; the finally
        /// block still sends the next queued request.
        /// </summary>
        private void Message_NonInviteTransactionTimedOut(IMMessage a_message, TaskCompletionSource<IMSendMessageInfo> a_tcs)
        {
            try
            {
                Log.Chat.WARNING(() => $"MESSAGE request timed out{Environment.NewLine}" +
                                       $"Message: {a_message.PrivacyTraceMessage}{Environment.NewLine}" +
                                       $"SessionId: {IMChatSession.FormatSessionId(XPhoneSessionId)}{Environment.NewLine}" +
                                       $"From: {a_message.Sender}");

                a_tcs.SetResultSafe(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Error, IMSendMessageProtocol.XMPP, 0,
                    ResX.Ids_MsgSendingTimeoutObj.GetInUserLanguage(XPhoneUserId)));
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(() => "Exception in Message_NonInviteTransactionTimedOut\r\n" +
                                    "Exception: " + exc.Message, ATLogLevel.CONTINUE);

                a_tcs.SetResultSafe(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Error, IMSendMessageProtocol.XMPP, 0, exc.GetMessageInUserLanguage(XPhoneUserId)));
            }
            finally
            {
                SendEnqueuedRequests();
            }
        }

        /// <summary>
        /// Maps the final response to a MESSAGE onto the message result: 2xx means success, 480
        /// closes the session with DND/offline text, 481 rebuilds the dialogue, and other codes
        /// pass on status and reason.
        /// </summary>
        private void Message_TransactionFinalResponseReceived(SIPResponse a_sipResponse, IMMessage a_message, TaskCompletionSource<IMSendMessageInfo> a_tcs)
        {
            try
            {
                ChatManager.Trace(this, () => "MESSAGE response received" + Environment.NewLine +
                                              "ResponseStatus: " + (a_sipResponse?.Status.ToString() ?? "null") + Environment.NewLine +
                                              "ReasonPhrase: " + (a_sipResponse?.ReasonPhrase ?? "null") + Environment.NewLine +
                                              "Message: " + a_message.PrivacyTraceMessage + Environment.NewLine +
                                              "SessionId: " + IMChatSession.FormatSessionId(XPhoneSessionId) + Environment.NewLine +
                                              "From: " + a_message.Sender.ToLocalUserXmppAccount(true));

                if (a_sipResponse.StatusCode >= 200 && a_sipResponse.StatusCode <= 299)
                {
                    // Remote received the message.
                    a_tcs.SetResult(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Success, IMSendMessageProtocol.Sip, a_sipResponse.StatusCode, a_sipResponse.ReasonPhrase));
                }
                else if (a_sipResponse.StatusCode == 480)
                {
                    // Remote endpoint can accept an INVITE but is not available (e.g. DND!) for the moment
                    var senderUri = a_sipResponse.Header.To.ToURI.ToXmppUri();
                    string displayName = a_sipResponse.Header.To.ToName;
                    if (string.IsNullOrEmpty(displayName))
                        displayName = senderUri.Value;

                    a_tcs.SetResultSafe(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Error, IMSendMessageProtocol.Sip,
                        a_sipResponse.StatusCode, ResX.Ids_MsgUserHasDndOrOfflineObj(displayName).GetInUserLanguage(XPhoneUserId)));

                    // Inform XPhone
                    IMServices.Instance.Execute(s => s.CloseSessionAsync(senderUri, XPhoneSessionId));
                }
                else if (a_sipResponse.StatusCode == 481)
                {
                    // Received an "481 Call/Transaction Does Not Exist" response:
                    // Drop the dialogue so that a new one is created with a new message request.
                    m_sipDialogue = null;
                    // With the dialogue gone and no INVITE pending, this starts a new INVITE that
                    // carries the same message and task, so the caller's task is resolved by that
                    // INVITE.
                    SendMessageRequest(a_message, a_tcs);
                }
                else
                {
                    a_tcs.SetResultSafe(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Error, IMSendMessageProtocol.Sip,
                            a_sipResponse.StatusCode, a_sipResponse.ReasonPhrase));
                }
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(() => "Exception in Message_TransactionFinalResponseReceived\r\n" +
                                    "Exception: " + exc.Message, ATLogLevel.CONTINUE);

                a_tcs.SetResultSafe(new IMSendMessageInfo(a_message.MessageId, IMMessageState.Error, IMSendMessageProtocol.XMPP, 0, exc.GetMessageInUserLanguage(XPhoneUserId)));
            }
            finally
            {
                // After a 481, the new INVITE has set m_inviteInProgress, so this drain returns at
                // once and the queue waits for the INVITE result.
                SendEnqueuedRequests();
            }
        }

        /// <summary>
        /// Builds a minimal SDP with a message media line for the configured local address and port
        /// that accepts only text/plain; each line ends with Environment.NewLine through
        /// AppendLine.
        /// </summary>
        private static string GetSdpBody(CFGFederationSettings a_configuration)
        {
            var builder = new StringBuilder();

            builder.Append("v=0"); builder.AppendLine();
            builder.AppendFormat("o=- 0 0 IN IP4 {0}", a_configuration.LocalhostAddress); builder.AppendLine();
            builder.Append("s=session"); builder.AppendLine();
            builder.AppendFormat("c=IN IP4 {0}", a_configuration.LocalhostAddress); builder.AppendLine();
            builder.Append("t=0 0"); builder.AppendLine();
            builder.AppendFormat("m=message {0} sip null", a_configuration.LocalhostPort); builder.AppendLine();
            builder.AppendFormat("a=accept-types:{0}", "text/plain"); builder.AppendLine();

            return builder.ToString();
        }

        /// <summary>
        /// Queues a typing-state INFO behind any pending messages; without a dialogue the state is
        /// discarded and nothing is queued.
        /// </summary>
        public void SendInfoRequest(IMChatState a_state)
        {
            if (m_sipDialogue == null)
                return;

            ChatManager.Trace(this, () => $"Queueing INFO request{Environment.NewLine}" +
                                          $"SessionId: {IMChatSession.FormatSessionId(XPhoneSessionId)}{Environment.NewLine}" +
                                          $"From: {LocalSipUserField.URI}{Environment.NewLine}" +
                                          $"To: {RemoteSipUserField.URI}{Environment.NewLine}" +
                                          $"State: {a_state}");

            EnqueueRequest(new QueuedInfoRequest(a_state));
        }

        /// <summary>
        /// Same header construction as GetMessageRequest, with the KeyboardActivity XML as body and
        /// content type application/xml; a null or empty XML body gives no request.
        /// </summary>
        private SIPRequest GetInfoRequest(IMChatState a_state)
        {
            if (m_sipDialogue == null)
                return null;

            string body = KeyboardActivity.ToXml(a_state);
            if (string.IsNullOrEmpty(body))
                return null;

            var sipRequest = new SIPRequest(SIPMethodsEnum.INFO, m_sipDialogue.RemoteTarget);
            sipRequest.Header = new SIPHeader();

            sipRequest.Header.From = SIPFromHeader.ParseFromHeader(m_sipDialogue.LocalUserField.ToString());
            sipRequest.Header.To = SIPToHeader.ParseToHeader(m_sipDialogue.RemoteUserField.ToString());
            sipRequest.Header.CallId = m_sipDialogue.CallId;
            sipRequest.Header.CSeq = m_sipDialogue.CSeq++;
            sipRequest.Header.CSeqMethod = SIPMethodsEnum.INFO;
            sipRequest.Header.MaxForwards = 70;
            sipRequest.Header.ContentLength = body.Length;
            sipRequest.Header.ContentType = "application/xml";

            sipRequest.Body = body;
            sipRequest.Header.Routes = m_sipDialogue.RouteSet;
            sipRequest.Header.ProxySendFrom = m_sipDialogue.ProxySendFrom;

             sipRequest.Header.SetMicrosoftVerificationLevel();

            var viaHeader = new SIPViaHeader(m_context.SipTransport.GetDefaultSIPEndPoint(m_sipDialogue.GetRemoteTargetEndpoint()), CallProperties.CreateBranchId());
            sipRequest.Header.Vias.PushViaHeader(viaHeader);

            return sipRequest;
        }

        /// <summary>
        /// INFO requests have no result task, so a timeout is only traced before the queue moves
        /// on.
        /// </summary>
        private void Info_NonInviteTransactionTimedOut(IMChatState a_state)
        {
            ChatManager.Trace(this, () => $"INFO request timed out{Environment.NewLine}" +
                                          $"SessionId: {IMChatSession.FormatSessionId(XPhoneSessionId)}{Environment.NewLine}" +
                                          $"From: {LocalSipUserField.URI}{Environment.NewLine}" +
                                          $"To: {RemoteSipUserField.URI}{Environment.NewLine}" +
                                          $"State: {a_state}");
            SendEnqueuedRequests(); // Send next enqueued request
        }

        /// <summary>
        /// Only responses of 300 and above are traced; every final response continues the queue.
        /// </summary>
        private void Info_TransactionFinalResponseReceived(SIPResponse a_sipResponse, IMChatState a_state)
        {
            if (a_sipResponse.StatusCode >= 300)
            {
                ChatManager.Trace(this, () => $"INFO response received{Environment.NewLine}" +
                                              $"ResponseStatus: {a_sipResponse?.Status.ToString() ?? "null"}{Environment.NewLine}" +
                                              $"ReasonPhrase: {a_sipResponse?.ReasonPhrase ?? "null"}{Environment.NewLine}" +
                                              $"SessionId: {IMChatSession.FormatSessionId(XPhoneSessionId)}{Environment.NewLine}" +
                                              $"From: {LocalSipUserField.URI}{Environment.NewLine}" +
                                              $"To: {RemoteSipUserField.URI}{Environment.NewLine}" +
                                              $"State: {a_state}");
            }

            SendEnqueuedRequests(); // Send next enqueued request
        }

        /// <summary>
        /// The task becomes true on any final response to the BYE, false on timeout, and faults if
        /// sending throws; an exception while building the BYE propagates out of this method
        /// instead of into the task.
        /// </summary>
        public Task<bool> SendByeAndNotifyWhenClosed()
        {
            var promiseAndAccessor = new TaskCompletionSource<bool>();

            PerformanceCounterServices.Instance.IncSipChatSessionCount(-1);

            SIPNonInviteTransaction transaction = CreateTransactionToSendBye();
            SendByeTransaction(transaction, promiseAndAccessor);
            StopKeyboardActivityTimeoutTimer();

            return promiseAndAccessor.Task;
        }

        /// <summary>
        /// Builds a BYE from the dialogue's identities, Call-ID, route set and proxy, and creates a
        /// non-invite transaction for it.
        /// </summary>
        private SIPNonInviteTransaction CreateTransactionToSendBye()
        {
            try
            {
                SIPFromHeader from = SIPFromHeader.ParseFromHeader(m_sipDialogue.LocalUserField.ToString());
                SIPToHeader to = SIPToHeader.ParseToHeader(m_sipDialogue.RemoteUserField.ToString());

                // The new number is not written back to the dialogue; after a MESSAGE that used 5,
                // the dialogue holds 6 and the BYE carries 7.
                int newCSeq = m_sipDialogue.CSeq + 1; // ref. [1] Section 4: "... increment the local sequence number by one for each new request"
                SIPHeader sipHeader = new SIPHeader(from, to, newCSeq,
                    m_sipDialogue.CallId) { CSeqMethod = SIPMethodsEnum.BYE };

                var byeSIPRequest = new SIPRequest(SIPMethodsEnum.BYE, m_sipDialogue.RemoteTarget)
                {
                    Header = sipHeader
                };

                byeSIPRequest.Header.Routes = m_sipDialogue.RouteSet;
                byeSIPRequest.Header.ProxySendFrom = m_sipDialogue.ProxySendFrom;

                SIPEndPoint proxyEndPoint = null;
                // When ProxySendFrom is set, its address with the standard SIP port 5060 picks the
                // local endpoint for the Via; otherwise the remote target is used.
                if (!m_sipDialogue.ProxySendFrom.IsNullOrBlank())
                    proxyEndPoint = new SIPEndPoint(new IPEndPoint(SIPEndPoint.ParseSIPEndPoint(m_sipDialogue.ProxySendFrom).Address, 5060), null);

                SIPViaHeader viaHeader = new SIPViaHeader(proxyEndPoint != null
                    ? m_context.SipTransport.GetDefaultSIPEndPoint(proxyEndPoint)
                    : m_context.SipTransport.GetDefaultSIPEndPoint(
                        m_sipDialogue.GetRemoteTargetEndpoint()),
                    CreateBranchId());
                byeSIPRequest.Header.Vias.PushViaHeader(viaHeader);

                byeSIPRequest.Header.SetMicrosoftVerificationLevel();

                return m_context.SipTransport.CreateNonInviteTransaction(byeSIPRequest, null, null, null);
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc, ATLogLevel.CONTINUE);
                // Rethrown after logging, so SendByeAndNotifyWhenClosed ends without sending.
                throw;
            }
        }

        private static string CreateBranchId()
        {
            // The SIP branch magic cookie followed by the 32 hex digits of a new GUID with its
            // dashes removed.
            return SIPConstants.SIP_BRANCH_MAGICCOOKIE + Regex.Replace(Guid.NewGuid().ToString(), "-", "");
        }

        /// <summary>
        /// Attaches the result handlers and then sends; an exception during sending faults the task
        /// instead of leaving it pending.
        /// </summary>
        private void SendByeTransaction(SIPNonInviteTransaction a_transaction, TaskCompletionSource<bool> a_tcs)
        {
            try
            {
                // Need to send the interface first because it starts sending the request
                a_transaction.NonInviteTransactionFinalResponseReceived +=
                    (a_localSipEndPoint, a_remoteEndPoint, a_sipTransaction, a_sipResponse) =>
                        ByeTransaction_NonInviteTransactionFinalResponseReceived(a_tcs);

                a_transaction.NonInviteTransactionTimedOut += a_sipTransaction =>
                    ByeTransaction_NonInviteTransactionTimedOut(a_tcs);

                a_transaction.SendReliableRequest();
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc, ATLogLevel.CONTINUE);
                a_tcs.SetExceptionSafe(exc);
            }
        }

        /// <summary>
        /// Any final response, error codes included, counts as closed: the dialogue is dropped and
        /// the task gets true.
        /// </summary>
        private void ByeTransaction_NonInviteTransactionFinalResponseReceived(TaskCompletionSource<bool> a_tcs)
        {
            m_sipDialogue = null; // Important: Maybe the BYE transaction received a 481
            a_tcs.SetResultSafe(true); // Hangup successful
        }

        private void ByeTransaction_NonInviteTransactionTimedOut(TaskCompletionSource<bool> a_tcs)
        {
            // A timeout also drops the dialogue, so the session is closed locally either way and
            // only the task value tells the two outcomes apart.
            m_sipDialogue = null; // Important: Always call used for normal client OFFLINE-transition
            a_tcs.SetResultSafe(false); // Hangup failed because of time out
        }

        /// <summary>
        /// Asks the dialogue to hang up through the transport without waiting for a response, stops
        /// the typing timer and counts one session fewer only if a dialogue existed; it returns
        /// false only when an exception occurs.
        /// </summary>
        public bool HangUpDialogue()
        {
            try
            {
                m_sipDialogue?.Hangup(m_context.SipTransport, null);

                StopKeyboardActivityTimeoutTimer();

                if (m_sipDialogue != null)
                    PerformanceCounterServices.Instance.IncSipChatSessionCount(-1);

                m_sipDialogue = null;

                return true;
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc, ATLogLevel.CONTINUE);
                return false;
            }
        }

        public void CloseSessionBecauseOfReceivedBye()
        {
            // Note: Don't send a BYE request, because the local user has hung up.
            StopKeyboardActivityTimeoutTimer();

            // The counter is decremented only while a dialogue exists and the dialogue is then
            // cleared, so repeated calls decrement it just once.
            if (m_sipDialogue != null)
                PerformanceCounterServices.Instance.IncSipChatSessionCount(-1);

            m_sipDialogue = null;
        }

        /// <summary>
        /// Replaces the URI on whichever user field matches the old address, checking local first,
        /// so at most one field changes; errors are only logged.
        /// </summary>
        public void UpdateUserAddress(SIPURI a_newSipUri, SIPURI a_oldSipUri)
        {
            try
            {
                if (LocalSipUserField.URI == a_oldSipUri)
                    LocalSipUserField.URI = a_newSipUri;
                else if (RemoteSipUserField.URI == a_oldSipUri)
                    RemoteSipUserField.URI = a_newSipUri;
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(exc, ATLogLevel.CONTINUE);
            }
        }

        /// <summary>
        /// A parsed "type" status starts or restarts the idle timer, any other parsed status
        /// disables it, and an unparseable status string is ignored.
        /// </summary>
        public void SetRemoteUserKeyboardActivity(KeyboardActivity a_activity)
        {
            try
            {
                if (Enum.TryParse(a_activity.Status.StatusString, out KeyboardActivityStatus status))
                {
                    if (status == KeyboardActivityStatus.type)
                        StartKeyboardActivityTimeoutTimer();
                    else
                        DisableKeyboardActivityTimeoutTimer();
                }
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(() => $"Exception in SetRemoteUserKeyboardActivity\r\nException: {exc}", ATLogLevel.CONTINUE);
            }
        }

        /// <summary>
        /// Three cases: with no timer, a one-shot timer is created and started; a disabled timer is
        /// re-enabled, which restarts its interval; a running timer has its Interval set again,
        /// which for System.Timers.Timer restarts the countdown.
        /// </summary>
        private void StartKeyboardActivityTimeoutTimer()
        {
            lock (m_timerLock)
            {
                if (m_keyboardActivityTimeoutTimer == null)
                {
                    m_keyboardActivityTimeoutTimer = new Timer();
                    m_keyboardActivityTimeoutTimer.Interval = KeyboardActivityTimeout.TotalMilliseconds;
                    m_keyboardActivityTimeoutTimer.Elapsed += SetKeyboardActivityToIdle;
                    m_keyboardActivityTimeoutTimer.AutoReset = false;
                    m_keyboardActivityTimeoutTimer.Enabled = true;
                }
                else if (!m_keyboardActivityTimeoutTimer.Enabled)
                {
                    m_keyboardActivityTimeoutTimer.Enabled = true;
                }
                else
                {
                    m_keyboardActivityTimeoutTimer.Interval = KeyboardActivityTimeout.TotalMilliseconds; // Re-trigger timer
                }
            }
        }

        /// <summary>
        /// Only disables the timer and keeps the object, so the next typing notice re-enables it
        /// without creating a new one.
        /// </summary>
        private void DisableKeyboardActivityTimeoutTimer()
        {
            lock (m_timerLock)
            {
                if (m_keyboardActivityTimeoutTimer != null)
                    m_keyboardActivityTimeoutTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Disables the timer, unsubscribes the handler and drops the reference, so a later typing
        /// notice creates a new timer.
        /// </summary>
        private void StopKeyboardActivityTimeoutTimer()
        {
            lock (m_timerLock)
            {
                if (m_keyboardActivityTimeoutTimer != null)
                {
                    m_keyboardActivityTimeoutTimer.Enabled = false;
                    m_keyboardActivityTimeoutTimer.Elapsed -= SetKeyboardActivityToIdle;
                    m_keyboardActivityTimeoutTimer = null;
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the timer elapses; it clears the authentication call
        /// context, then reports the remote user as Idle while holding the timer lock, so Start and
        /// Stop can't change the timer in the middle.
        /// </summary>
        private void SetKeyboardActivityToIdle(object a_state, ElapsedEventArgs a_e)
        {
            AuthenticationCallContext.DeleteContext();
            lock (m_timerLock)
            {
                try
                {
                    if (m_keyboardActivityTimeoutTimer != null)
                        m_keyboardActivityTimeoutTimer.Enabled = false;

                    IMServices.Instance.Execute(s => s.SetSessionStateAsync(RemoteSipUserField.URI.ToXmppUri(), XPhoneSessionId, IMChatState.Idle), null, false);
                }
                catch (Exception exc)
                {
                    Log.Chat.ERROR(() => $"Exception in SetKeyboardActivityToIdle\r\nException: {exc}", ATLogLevel.CONTINUE);
                }
            }
        }

        /// <summary>
        /// Base queue entry; RequestType decides which builder SendEnqueuedRequests uses, and the
        /// entry has to be the matching subclass to be sent.
        /// </summary>
        private class QueuedRequest
        {
            public SIPMethodsEnum RequestType;

            public QueuedRequest(SIPMethodsEnum a_requestType)
            {
                RequestType = a_requestType;
            }
        }

        /// <summary>
        /// Carries the message text and the task that reports its delivery outcome.
        /// </summary>
        private class QueuedMessageRequest : QueuedRequest
        {
            public IMMessage Message;
            public TaskCompletionSource<IMSendMessageInfo> SendResult;

            public QueuedMessageRequest(IMMessage a_message, TaskCompletionSource<IMSendMessageInfo> a_sendResult)
                : base(SIPMethodsEnum.MESSAGE)
            {
                Message = a_message;
                SendResult = a_sendResult;
            }
        }

        /// <summary>
        /// Carries only the chat state; INFO results are not reported to the caller of
        /// SendInfoRequest.
        /// </summary>
        private class QueuedInfoRequest : QueuedRequest
        {
            public IMChatState State;

            public QueuedInfoRequest(IMChatState a_state)
                : base(SIPMethodsEnum.INFO)
            {
                State = a_state;
            }
        }
    }
}
