/*
 * Bridges one-to-one XMPP chat sessions from the IM service to a SIP federation partner, which is
 * reached through SessionManagerSip. NewSession screens each new session (channel, member count,
 * local sender, partner validity, license and function availability), records accepted ones in
 * m_sessionLookup and passes the first message on. NewMessage, MemberStateChanged and CloseSession
 * then forward later traffic and state changes for those ids. The bulk close methods wait for the
 * SIP dialogs, let the SIP side close them, then close the matching IM sessions with a 30-second
 * limit. The chat session performance counter goes up on each successful add to the lookup and
 * down on each successful remove.
 */
using CALBEREL.Atlas;
using CALBEREL.Atlas.IM;
using CALBEREL.Atlas.Federation.Extensions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas.ExtensionMethods;

namespace CALBEREL.Atlas.Federation.Chat
{
    internal class SessionManager : ISessionManager
    {
        /// <summary>
        /// A completed task shared by every early exit, so callers get a null send info without a
        /// new allocation each time.
        /// </summary>
        private static readonly Task<IMSendMessageInfo> DefaultSendMessageInfoTask = Task.FromResult((IMSendMessageInfo)null);

        private readonly IChatStateContext m_context;
        /// <summary>
        /// Keyed by session id. TryAdd and TryRemove decide whether the performance counter moves,
        /// so the counter changes at most once per id in each direction.
        /// </summary>
        private readonly ConcurrentDictionary<DateTime, ImSession> m_sessionLookup = new ConcurrentDictionary<DateTime, ImSession>();
        private readonly SessionManagerSip m_sessionManagerSip;

        public SessionManager(IChatStateContext a_context, SessionManagerSip a_sessionManagerSip)
        {
            m_context = a_context;

            m_sessionManagerSip = a_sessionManagerSip;
            // Hands the SIP side a back-reference to this manager, so both are linked before any
            // session call arrives.
            m_sessionManagerSip.Init(this);
        }

        public Task<IMSendMessageInfo> NewSession(DateTime a_sessionId, Tuple<ATUri, String> a_from, List<ATUri> a_to, IMSessionInfo a_sessionInfo, IMMessage a_message, List<DateTime> a_mergeToMUC, ATUri a_creator, bool a_isShuttingDown)
        {
            var sender = a_from?.Item1.ToXMPPUser();
            var senderXmpp = sender.ToLocalUserXmppAccount(false);
            // Keeps the sender's display text (Item2) but swaps the URI for the local XMPP account
            // when one exists, otherwise keeps the converted sender.
            var from = Tuple.Create(senderXmpp ?? sender, a_from?.Item2);
            Log.Chat.TRACE(() => $"NewSession{Environment.NewLine}" +
                                 $"SessionId: {IMChatSession.FormatSessionId(a_sessionId)}{Environment.NewLine}" +
                                 $"From: {from}{Environment.NewLine}" +
                                 $"To: {new ATUriTrace(a_to.Select(to => to.ToLocalUserXmppAccount(true)))}{Environment.NewLine}" +
                                 $"Creator: {a_creator.ToLocalUserXmppAccount(true)}{Environment.NewLine}" +
                                 $"Message: {a_message?.PrivacyTraceMessage}{Environment.NewLine}" +
                                 $"{a_sessionInfo}");

            // During shutdown the session is neither recorded nor detached.
            if (a_isShuttingDown)
            {
                return DefaultSendMessageInfoTask;
            }

            // A sender without a user id gets the default id, which the license and function
            // checks below receive as is.
            var senderUserGuid = UserManagerServices.GetXPhoneUserId(sender).GetValueOrDefault();

            try
            {
                // Each of the next four rejections detaches the session from the IM service and
                // returns a null send info: a channel other than XMPP, a multi-user session, a
                // member count other than two, and no member who differs from the sender.
                if (a_sessionInfo.Channel != IMChannels.XMPP)
                {
                    IMServices.Instance.Execute(s => s.SrvDetachSessionAsync(a_sessionId, false));
                    return DefaultSendMessageInfoTask;
                }

                if (IMChatSession.IsMUCSession(a_sessionId))
                {
                    IMServices.Instance.Execute(s => s.SrvDetachSessionAsync(a_sessionId, false));
                    return DefaultSendMessageInfoTask;
                }

                if (a_to.Count != 2)
                {
                    IMServices.Instance.Execute(s => s.SrvDetachSessionAsync(a_sessionId, false));
                    return DefaultSendMessageInfoTask;
                }

                // For a_to = [alice, bob] with sender alice, the receiver is bob; if both entries
                // equal the sender, the result is null.
                var receiver = a_to.FirstOrDefault(m => m != sender);
                if (receiver == null)
                {
                    IMServices.Instance.Execute(s => s.SrvDetachSessionAsync(a_sessionId, false));
                    return DefaultSendMessageInfoTask;
                }

                // A sender with no local XMPP account is refused without detaching the session.
                if (senderXmpp == null)
                {
                    return DefaultSendMessageInfoTask;
                }

                if (!receiver.IsValidFederationPartner())
                {
                    IMServices.Instance.Execute(s => s.SrvDetachSessionAsync(a_sessionId, false));
                    return DefaultSendMessageInfoTask;
                }

                // Without a license the session is still recorded and handed to the SIP side, so
                // later close and member-state calls find it. The message is not forwarded, and
                // the caller gets RcvError with a text in the sender's language.
                if (!FederationLicenseManager.HasValidLicense(senderUserGuid))
                {
                    if (TryCreateSession(a_sessionId, receiver))
                    {
                        m_sessionManagerSip.AddSession(a_sessionId, senderXmpp, receiver, from, senderUserGuid);
                    }

                    return Task.FromResult(new IMSendMessageInfo(a_message.MessageId, IMMessageState.RcvError, IMSendMessageProtocol.SIP,
                                                                 0, ResX.Ids_MsgUserHasNoLicenseObj.GetInUserLanguage(senderUserGuid)));
                }

                // Same handling as the license case, with a different error text.
                if (!FederationServices.Instance.IsFederationChatFunctionAvailable(senderUserGuid))
                {
                    if (TryCreateSession(a_sessionId, receiver))
                    {
                        m_sessionManagerSip.AddSession(a_sessionId, senderXmpp, receiver, from, senderUserGuid);            
                    }
                    return Task.FromResult(new IMSendMessageInfo(a_message.MessageId, IMMessageState.RcvError, IMSendMessageProtocol.SIP,
                                                                 0, ResX.Ids_MsgBranchFunctionsFederationOrInstantMessagingDeactivatedObj.GetInUserLanguage(senderUserGuid)));
                }

                // ExtUser
                var receiverUserGuid = FederationExtUserManagerServices.FedExtUserGetOrCreate(receiver, null, null);
                // If no external user entry can be got or created for the receiver, the session is
                // detached and also closed for the receiver before the error is returned.
                if (receiverUserGuid.IsEmptyGuid)
                {                                
                    IMServices.Instance.Execute(s => s.SrvDetachSessionAsync(a_sessionId, false));
                    IMServices.Instance.Execute(s => s.CloseSessionAsync(receiver, a_sessionId));

                    return Task.FromResult(new IMSendMessageInfo(a_message.MessageId, IMMessageState.RcvError, IMSendMessageProtocol.SIP,
                                                                 0, ResX.Ids_MsgCantSendMessageToThisUserObj.GetInUserLanguage(senderUserGuid)));
                }

                // This is the only path in NewSession that forwards the message. A duplicate id
                // forwards nothing and only logs a warning.
                if (TryCreateSession(a_sessionId, receiver))
                {
                    m_sessionManagerSip.AddSession(a_sessionId, senderXmpp, receiver, from, senderUserGuid);
                    return m_sessionManagerSip.HandleNewMessage(a_sessionId, a_message);
                }
                else
                {
                    Log.Chat.WARNING(()=> $"Session {IMChatSession.FormatSessionId(a_sessionId)} is already in the list.");
                    return DefaultSendMessageInfoTask;
                }
            }
            catch (Exception exc)
            {
                // Any exception becomes an RcvError send info carrying the exception text in the
                // sender's language, so the caller always gets a task back.
                Log.Chat.ERROR(() => $"NewSession failed{Environment.NewLine}Exception: {exc}");
                return Task.FromResult(new IMSendMessageInfo(a_message.MessageId, IMMessageState.RcvError, IMSendMessageProtocol.SIP,
                                                             0, ExtensionsException.GetMessageInUserLanguage(exc, senderUserGuid)));
            }
        }

        /// <summary>
        /// Records the session only if the id is new. The counter is raised only on success,
        /// matching the decrement in CloseSession.
        /// </summary>
        private bool TryCreateSession(DateTime a_sessionId, ATUri a_receiver)
        {
            if (!m_sessionLookup.TryAdd(a_sessionId, new ImSession(a_sessionId, a_receiver)))
            {
                return false;
            }

            PerformanceCounterServices.Instance.IncXPhoneChatSessionCount(1);

            return true;
        }

        /// <summary>
        /// Handles follow-up messages. The sender is taken from the first message with a non-empty
        /// sender, and only messages from that same sender are forwarded. For [m1 without sender,
        /// m2 from A, m3 from B, m4 from A], m2 and m4 go to the SIP side and m3 is dropped.
        /// </summary>
        public Task<IMSendMessageInfo> NewMessage(DateTime a_sessionId, List<IMMessage> a_messages)
        {
            if (a_messages == null || a_messages.Count == 0)
            {
                return DefaultSendMessageInfoTask;
            }

            var message = a_messages.FirstOrDefault(m => !ATUri.IsUriNullOrEmpty(m.Sender));
            var sender = message?.Sender;

            if (sender == null)
            {
                return DefaultSendMessageInfoTask;
            }

            var senderXmpp = sender.ToLocalUserXmppAccount(false);

            if (senderXmpp == null)
            {
                return DefaultSendMessageInfoTask;
            }

            ChatManager.Trace(message, () => "NewMessage: " + message.PrivacyTraceMessage + Environment.NewLine + 
                                             "SessionId: " + IMChatSession.FormatSessionId(a_sessionId) + Environment.NewLine + 
                                             "From: " + senderXmpp);
           
            // The license and function checks use the id of the local XMPP account. Failing either
            // returns RcvError without forwarding anything.
            var senderUserGuid = UserManagerServices.GetXPhoneUserId(senderXmpp).GetValueOrDefault();

            if (!FederationLicenseManager.HasValidLicense(senderUserGuid))
            {
                return Task.FromResult(new IMSendMessageInfo(message.MessageId, IMMessageState.RcvError, IMSendMessageProtocol.SIP,
                                                             0, ResX.Ids_MsgUserHasNoLicenseObj.GetInUserLanguage(senderUserGuid)));
            }
            
            if (!FederationServices.Instance.IsFederationChatFunctionAvailable(senderUserGuid))
            {
                return Task.FromResult(new IMSendMessageInfo(message.MessageId, IMMessageState.RcvError, IMSendMessageProtocol.SIP,
                                                             0, ResX.Ids_MsgBranchFunctionsFederationOrInstantMessagingDeactivatedObj.GetInUserLanguage(senderUserGuid)));
            }


            // The filter is lazy and runs only as HandleNewMessage walks the sequence.
            return HandleNewMessage(a_sessionId, a_messages.Where(m => m.Sender == sender));
        }

        /// <summary>
        /// Sends the messages one by one and returns only the task of the last one; an empty
        /// sequence returns null.
        /// </summary>
        private Task<IMSendMessageInfo> HandleNewMessage(DateTime a_sessionId, IEnumerable<IMMessage> a_messages)
        {
            Task<IMSendMessageInfo> res = null;
            foreach (var msg in a_messages)
            {
                res = m_sessionManagerSip.HandleNewMessage(a_sessionId, msg);
            }
            return res;
        }

        /// <summary>
        /// Closing runs in a fixed order: detach from the IM service, close the SIP side, then
        /// remove the lookup entry. The counter drops only if an entry was actually removed, so a
        /// repeated close for the same id does not lower it twice. Exceptions are logged, not
        /// rethrown.
        /// </summary>
        public void CloseSession(DateTime a_sessionId, ATUri a_closer)
        {
            ChatManager.Trace(a_closer, () => "CloseSession: " + IMChatSession.FormatSessionId(a_sessionId) + Environment.NewLine + 
                                              "Closer: " + a_closer.ToLocalUserXmppAccount(true));

            try
            {
                IMServices.Instance.Execute(s => s.SrvDetachSessionAsync(a_sessionId, false));

                m_sessionManagerSip.CloseSession(a_sessionId);

                if (m_sessionLookup.TryRemove(a_sessionId, out var _))
                {
                    ChatManager.Trace(a_closer, () => "CloseSession: " + IMChatSession.FormatSessionId(a_sessionId) + "\r\n Decrement counter");
                    PerformanceCounterServices.Instance.IncXPhoneChatSessionCount(-1);
                }
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(()=> $"CloseSession failed{Environment.NewLine}Exception: {exc}");
            }
        }

        /// <summary>
        /// Reacts only to sessions in the lookup. The first member that belongs to a local user is
        /// the one whose state is used, and it must pass the same license and function checks.
        /// Invited and joined are sent to the SIP side as an info request. Left closes the SIP
        /// side, and only if that reports success is the IM session closed for the first non-local
        /// member. Other states are ignored.
        /// </summary>
        public void MemberStateChanged(DateTime a_sessionId, Dictionary<ATUri, IMChatState> a_members)
        {
            ChatManager.Trace(a_members, () => $"MemberStateChanged{Environment.NewLine}" +
                                               $"SessionId: {IMChatSession.FormatSessionId(a_sessionId)}{Environment.NewLine}" +
                                               $"{new ATUriTrace(a_members.Keys.Select(uri => uri.ToLocalUserXmppAccount(true)), a_members.Values.Cast<object>())}");

            try
            {
                if (!m_sessionLookup.TryGetValue(a_sessionId, out var imDialog))
                {
                    return;
                }

                var receiver = a_members.Keys.FirstOrDefault(m => m.BelongsToXPhoneUser());
                if (receiver == null)
                {
                    return;
                }
                // The id looked up here is that of the member chosen on the line above.
                var senderXphoneUserId = UserManagerServices.GetXPhoneUserId(receiver);
                if(senderXphoneUserId == null)
                {
                    return;
                }

                if (!FederationLicenseManager.HasValidLicense((ATGuid)senderXphoneUserId))
                {
                    return;
                }

                if (!FederationServices.Instance.IsFederationChatFunctionAvailable((ATGuid)senderXphoneUserId))
                {
                    return;
                }

                var newState = a_members[receiver];
                switch (newState)
                {
                    case IMChatState.invited:
                    case IMChatState.joined:
                        m_sessionManagerSip.SendInfoRequest(a_sessionId, newState);
                        break;

                    case IMChatState.left:
                        if (m_sessionManagerSip.CloseSession(a_sessionId))
                        {
                            IMServices.Instance.Execute(s => s.CloseSessionAsync(a_members.Keys.FirstOrDefault(m =>!m.BelongsToXPhoneUser()), a_sessionId));
                        }
                        break;
                }
            }
            catch (Exception exc)
            {
                Log.Chat.ERROR(() => "Exception in MemberStateChanged" + Environment.NewLine + "Exception: " + exc.Message);
            }
        }

        public void CloseAllDialogues()
        {
            // The keys are copied into a list first, so the set of ids stays fixed while sessions
            // are closed.
            CloseDialogues(m_sessionLookup.Keys.ToList(), () =>  m_sessionManagerSip.CloseAllDialogues());
        }

        public void CloseDialoguesByUser(ATGuid a_userId, List<DateTime> a_sessionIds)
        {
            CloseDialogues(a_sessionIds, () => m_sessionManagerSip.CloseDialoguesByUserId(a_userId));
        }

        /// <summary>
        /// The order matters: wait until the SIP dialogs for these ids are open, run the given SIP
        /// close action, then close the matching IM sessions and wait for them. The stopwatch times
        /// only the IM part.
        /// </summary>
        private void CloseDialogues(List<DateTime> a_sessionIds,System.Action a_closeDialogue)
        {
            m_sessionManagerSip.WaitUntilDialogsAreOpen(a_sessionIds);
            a_closeDialogue();
            var stopWatch = StartMeasureTime();
            var tasks = CloseXPhoneImSessions(a_sessionIds);
            var areAllImSessionsClosed = WaitAllImSessionsClosed(tasks);
            StopMeasureTimeAndLog(stopWatch, areAllImSessionsClosed, tasks.Count);
        }

        private System.Diagnostics.Stopwatch StartMeasureTime()
        {
            var watch = new System.Diagnostics.Stopwatch();
            watch.Start();
            return watch;
        }

        private List<Task> CloseXPhoneImSessions(List<DateTime> a_sessions)
        {
            var tasks = new List<Task>();
            // Takes only ids present both in the lookup and in the list. Enumerating a
            // ConcurrentDictionary while it changes does not throw, and TryGetValue skips an entry
            // removed in the meantime.
            foreach (var posRes in m_sessionLookup.Where(x => a_sessions.Any(s => x.Key == s)))
            {
                var sessionId = posRes.Key;
                ImSession imDialog;
                if (m_sessionLookup.TryGetValue(sessionId, out imDialog))
                {
                    var task = IMServices.Instance.Execute(a_service =>
                                        a_service.CloseSessionAsync(imDialog.Sender, sessionId), null, false, false);
                    // A null task from Execute is left out, so it is neither waited on nor
                    // counted.
                    if (task != null)
                    {
                        tasks.Add(task);
                    }
                }
            }
            return tasks;
        }

        private bool WaitAllImSessionsClosed(List<Task> a_tasksToWait)
        {
            try
            {
                // Returns false if the 30 seconds run out. An empty list returns true at once. A
                // faulted or canceled task makes WaitAll throw, which is logged and reported as
                // false.
                return Task.WaitAll(a_tasksToWait.ToArray(), TimeSpan.FromSeconds(30));
            }
            catch (Exception ex)
            {
                Log.Chat.ERROR(ex);
                return false;
            }
        }

        /// <summary>
        /// Stops the watch and logs the elapsed time, with the task count and whether all tasks
        /// finished in time.
        /// </summary>
        private void StopMeasureTimeAndLog(System.Diagnostics.Stopwatch a_watch, bool a_areAllCompletedInTime, int a_taskCount)
        {
            a_watch.Stop();
            if (a_areAllCompletedInTime)
            {
                Log.Chat.TRACEHIGH(() => $"All '{a_taskCount}' IM Sessions were successfully closed. Time taken: '{a_watch.Elapsed.GetAsLogTime()}'");
            }
            else
            {
                Log.Chat.TRACEHIGH(() => $"Not all '{a_taskCount}' IM Sessions were closed. Timeout after: '{a_watch.Elapsed.GetAsLogTime()}'");
            }
        }

        /// <summary>
        /// Blocks on the IM service until the session exists, then records it under the returned
        /// id. The counter goes up only when the id is new; the id is returned either way.
        /// </summary>
        public DateTime CreateXPhoneChatSession(ATUri a_sender, List<ATUri> a_members, String a_message)
        {
            var sessionRes = IMServices.Instance.Execute(s => s.CreateSessionAsync(a_sender, a_members, IMChannels.XMPP, null, a_message, IMMessageFlags.None, IMSessionFlags.None, null, null, null, null, null), null, false, true).Result;
            var sessionId = sessionRes.Item1;
            var imDialog = new ImSession(sessionId, a_sender);
            if (m_sessionLookup.TryAdd(sessionId, imDialog))
            {
                PerformanceCounterServices.Instance.IncXPhoneChatSessionCount(1);
            }
            return sessionId;
        }

        public void SendMessageToXPhoneUser(ATUri a_sender, DateTime a_sessionId, String a_message)
        {
            // The returned task is not awaited, so this call does not wait for delivery.
            IMServices.Instance.Execute(s => s.SendMessageAsync(a_sender, a_sessionId, a_message), null, false, true);
        }
    }
}
