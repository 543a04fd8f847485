/*
 * Acts as one user's SIP user agent inside a back-to-back user agent: keeps the user registered at
 * the server's remote end point and runs the user's calls. Outbound calls go out through
 * ExtSIPClientUserAgent. Inbound INVITEs are routed in by the server and run by
 * ExtSIPServerUserAgent. Calls are held in m_calls under a Guid, and in-dialogue requests are
 * matched to them by Call-ID. Public operations run on the thread pool, report to the action the
 * caller passes, and turn failures into ERROR events instead of throwing. Registration is a chain
 * of one-shot timers, each REGISTER outcome arming the next.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Schedulers;
using CALBEREL.Atlas.SipB2Bua.Events;
using CALBEREL.Atlas.SipB2Bua.Server;
using Microsoft.Extensions.Logging;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace CALBEREL.Atlas.SipB2Bua.Client
{
	/// <summary>
	/// Per-user SIP client of a SipServer: registers the user at the remote end point (digest
	/// authentication, refreshed every KeepAliveInterval, retried every FailInterval seconds after a
	/// failure) and runs the user's calls. Requests for the user reach it through the server
	/// (EvtOnSipServerAction); its own requests go out on the server's transport.
	/// </summary>
	public sealed class SipClient : SipCommons, IDisposable
	{
		/// <summary>
		/// Signature of OnCall handlers.
		/// </summary>
		public delegate void B2BuaCallDelegate(B2BuaCallEventArgs a_evt);

		#region __ PRIVATE MEMBERS __________

		/// <summary>
		/// Content type set on every SDP body this client sends; an INVITE without SDP gets no
		/// content type.
		/// </summary>
		private const string m_sdpContentType = "application/sdp";

		/// <summary>Key of the P-CALBEREL-Private data that carries the call legs' uuids ("uuids=b|a;").</summary>
		private const string m_uuidsKey = "uuids";

		private readonly SipServer m_server;
		private readonly string m_password;
		/// <summary>
		/// Entries leave the map when a call fails, is cancelled, dropped, redirected, ended by BYE
		/// or not acknowledged; Stop and Dispose clear it entirely.
		/// </summary>
		private readonly ConcurrentDictionary<Guid, CallInfo> m_calls = new ConcurrentDictionary<Guid, CallInfo>();
		/// <summary>
		/// Call-ID and From tag stay fixed for the client's lifetime, so refreshes, authenticated
		/// retries and the unregister all belong to one registration at the registrar.
		/// </summary>
		private readonly string m_registerCallId = CallProperties.CreateNewCallId();
		private readonly string m_registerTag = CallProperties.CreateNewTag();
		/// <summary>
		/// Raised with Interlocked.Increment before each REGISTER, so the first one carries CSeq 1
		/// and each later one a higher number.
		/// </summary>
		private int m_registerCSeq = 0;
		/// <summary>
		/// One-shot timer, replaced after every REGISTER outcome and disposed by Stop, Dispose and
		/// a server-down event.
		/// </summary>
		private Timer m_registerTimer = null;
		private bool m_disposed = false;

		#endregion __ PRIVATE MEMBERS _______

		#region __ EVENTS ___________________

		/// <summary>Calls of this user: CallNew and events of calls no one has taken yet.</summary>
		public event B2BuaCallDelegate OnCall;

		/// <summary>Registration state: IsUp = registered, IsStarted = Start was called.</summary>
		public event B2BuaConnectionStateDelegate OnConnectionState;

		#endregion __ EVENTS ________________

		#region __ PROPERTIES _______________

		public String Name { get; private set; }
		public String SipUser { get; private set; }
		public String Canonical { get; private set; }
		public String SipUriStr { get; private set; }
		public String SipDomain => m_server.SipDomain;

		/// <summary>Seconds to wait before registering again after a failure.</summary>
		public Int32 FailInterval { get; private set; }

		internal SIPURI SipUri { get; private set; }

		#endregion __ PROPERTIES ____________

		#region __ CONSTRUCTORS _____________

		internal SipClient(SipServer a_server,
						   String a_sipUser,
						   String a_sipPassword,
						   SIPURI a_sipUri,
						   String a_canonical,
						   QueuedTaskScheduler a_taskScheduler,
						   String a_name,
						   Int32 a_keepAliveInterval,
						   Int32 a_failInterval) : base(a_keepAliveInterval, "SipClient")
		{
			// The password, user, canonical name and display name may be null; only these three
			// are required.
			if (a_server == null || a_sipUri == null || a_taskScheduler == null)
			{
				throw new ArgumentNullException("a_server, a_sipUri, a_taskScheduler may not be null!");
			}

			m_server = a_server;
			m_password = a_sipPassword;
			SipUser = a_sipUser;
			SipUri = a_sipUri;
			SipUriStr = a_sipUri.ToString();
			Canonical = a_canonical;
			// The name is used for events and for the User-Agent header, so it falls back to the
			// SIP user.
			Name = String.IsNullOrEmpty(a_name) ? a_sipUser : a_name;
			// A zero or negative interval becomes 60 s.
			FailInterval = a_failInterval > 0 ? a_failInterval : 60;

			// Two queues of the shared scheduler with the priorities passed; the signalling queue
			// carries OnCall and connection-state events.
			m_signallingSchedular = a_taskScheduler.ActivateNewQueue(1 /* priority */);
			m_commonScheduler = a_taskScheduler.ActivateNewQueue(0 /* priority */);
		}

		#endregion __ CONSTRUCTORS __________

		#region _____________________________
		//                  SIP CLIENT INTERFACE

		/// <summary>Starts registering; the result is true when the client runs.</summary>
		public Task<bool> Start(Action<B2BuaEventArgs> a_action)
		{
			// The check runs before Task.Run, so a null action throws to the caller instead of
			// inside the task.
			if (a_action == null)
			{ throw new ArgumentNullException("a_action may not be null!"); }

			return Task.Run(() =>
			{
				try
				{
					// The check and the setting of Started share m_syncRoot, so concurrent Starts
					// register only once. A repeated Start reports success without sending another
					// REGISTER.
					lock (m_syncRoot)
					{
						if (Started)
						{
							FireCommonEvent(new StartEventArgs(Name, true, null, "SipClient is started!"), a_action);
							return true;
						}
						if (!m_server.Started || m_server.SipTransport == null)
						{
							FireCommonEvent(new StartEventArgs(Name, false, null, "SipServer is not started!"), a_action);
							return false;
						}
						Started = true;
					}

					// Success is reported before the first REGISTER is answered; its outcome
					// arrives later through OnConnectionState. Register is not awaited.
					FireCommonEvent(new StartEventArgs(Name, true, null, ""), a_action);
					Register(false);
					return true;
				}
				catch (Exception x)
				{
					Logger.LogError(Constants.StrException, x);
					// Started is reset so that a later Start can try again.
					Started = false;
					FireCommonEvent(new StartEventArgs(Name, false, null, x.Message), a_action);
					return false;
				}
			});
		}

		/// <summary>Stops registering and unregisters (Expires 0) when registered.</summary>
		public Task<bool> Stop(Action<B2BuaEventArgs> a_action)
		{
			if (a_action == null)
			{ throw new ArgumentNullException("a_action may not be null!"); }

			return Task.Run(async () =>
			{
				var msg = "";
				try
				{
					// The timer is stopped first so that no refresh REGISTER can fire around the
					// unregister.
					StopRegisterTimer();
					if (!Started)
					{
						msg = "SipClient is not started!";
						Logger.LogWarning(msg);
					}
					// Connected is read before Started is cleared. Only a registered client
					// unregisters, and it waits at most TaskTimeout for the answer. That answer
					// does not change state, because OnRegisterResult returns early for
					// unregisters.
					var wasConnected = Connected;
					Started = false;

					if (wasConnected)
					{
						var done = Register(true);
						await Task.WhenAny(done, Task.Delay(Constants.TaskTimeout)).ConfigureAwait(false);
					}

					// The calls are forgotten without any SIP signalling or per-call events;
					// listeners get one connection-state event with no message.
					Connected = false;
					m_calls.Clear();
					FireConnectionState(null);
				}
				catch (Exception x)
				{
					Logger.LogError(Constants.StrException, x);
					msg = x.Message;
				}

				// Always reports success; msg carries the warning or the exception text.
				FireCommonEvent(new StopEventArgs(Name, true, null, msg), a_action);
				return true;
			});
		}

		public Task MakeCall(Action<B2BuaEventArgs> a_action, String a_destination, String a_sdp, Guid a_id, List<String> a_customHeaders = null, String a_callerName = null)
		{
			return Task.Run(() =>
			{
				try
				{
					var transport = GetTransport();
					// INVITE layout: From is this client's URI with a new tag, To is the target
					// without a tag, CSeq is 1 and the Call-ID is new. The display name is set
					// only when one is given.
					var invite = new SIPRequest(SIPMethodsEnum.INVITE, GetTargetUri(a_destination));
					var contact = new SIPContactHeader(null, GetContactUri());
					var header = new SIPHeader(contact,
											   new SIPFromHeader(String.IsNullOrEmpty(a_callerName) ? null : a_callerName, SipUri.CopyOf(), CallProperties.CreateNewTag()),
											   new SIPToHeader(null, invite.URI.CopyOf(), null),
											   1,
											   CallProperties.CreateNewCallId());
					header.CSeqMethod = SIPMethodsEnum.INVITE;
					header.UserAgent = Name;
					if (a_customHeaders != null) { header.UnknownHeaders.AddRange(a_customHeaders); }
					if (!String.IsNullOrEmpty(a_sdp)) { header.ContentType = m_sdpContentType; }
					invite.Header = header;
					invite.Body = String.IsNullOrEmpty(a_sdp) ? null : a_sdp;

					// The action stored on the user agent is what CallInfo.Action returns, so all
					// events of this call go to the caller's action.
					var uac = new ExtSIPClientUserAgent(transport, a_id) { B2BuaAction = a_action };
					var call = new CallInfo(a_id, EnumCallDirection.OUTBOUND, header.CallId) { Uac = uac };
					// The Guid must be new for this client; otherwise no INVITE is sent and the
					// caller gets an ERROR event.
					if (!m_calls.TryAdd(a_id, call))
					{
						throw new ArgumentException(String.Format("A call with ID [{0}] exists!", a_id));
					}

					uac.CallTrying += (a_uac, a_response) => FireCallEvent(call, new CallTryingEventArgs(this, a_id, EnumCallDirection.OUTBOUND, a_response.Body));
					uac.CallRinging += (a_uac, a_response) => FireCallEvent(call, new CallRingingEventArgs(this, a_id, EnumCallDirection.OUTBOUND, a_response.Body, null, a_response.ReasonPhrase, GetRemotePartyId(a_response.Header)));
					// The answered dialogue is stored on the call; DropCall, TransferCall,
					// UpdateMedia and AddCandidate work on it.
					uac.CallAnswered += (a_uac, a_response) =>
					{
						call.Dialogue = a_uac.SIPDialogue;
						FireCallEvent(call, new CallEstablishedEventArgs(this, a_id, EnumCallDirection.OUTBOUND, a_response.Body, null, "", GetUuids(a_response.Header)));
					};
					// A failed call is removed, so later operations on this id fail with "not
					// found".
					uac.CallFailed += (a_uac, a_error) =>
					{
						m_calls.TryRemove(a_id, out _);
						FireCallEvent(call, new B2BuaCallEventArgs(this, EnumEventArgsType.ERROR, a_id, a_error));
					};

					// Told before the INVITE leaves, so it comes ahead of the call's responses.
					FireCallEvent(call, new CallOriginatedEventArgs(this, a_id, a_sdp));
					// The INVITE always goes to the server's remote end point, whatever host the
					// target URI names.
					uac.Call(invite, GetRemoteSipEndPoint());
				}
				catch (Exception x)
				{
					Logger.LogError(Constants.StrException, x);
					m_calls.TryRemove(a_id, out _);
					FireCommonEvent(new B2BuaCallEventArgs(this, EnumEventArgsType.ERROR, a_id, x.Message), a_action);
				}
			});
		}

		/// <summary>Takes an offered inbound call: its events go to a_action from now on; the caller hears ringing.</summary>
		public Task InitInboundCall(Action<B2BuaEventArgs> a_action, Guid a_id)
		{
			return RunOnInboundCall(a_action, a_id, (call, uas) =>
			{
				// From now on CallInfo.Action returns this action, so the call's events no longer
				// go to OnCall.
				uas.B2BuaAction = a_action;
				// 180 Ringing with this client's contact; a failed send is only logged.
				Forget(uas.Progress(SIPResponseStatusCodesEnum.Ringing, null, null, null, null, new SIPContactHeader(null, GetContactUri())));
				FireCommonEvent(new CallInitiatedEventArgs(this, a_id), a_action);
			});
		}

		/// <summary>Early answer: 183 Session Progress with the SDP and the given headers.</summary>
		public Task PreAnswerCall(Action<B2BuaEventArgs> a_action, Guid a_id, String a_sdp, List<String> a_customHeaders = null)
		{
			return RunOnInboundCall(a_action, a_id, (call, uas) =>
			{
				// 183 with the SDP. Any response other than 100 lets RunOnDialogue build an early
				// dialogue later, which is how AddCandidate works before the answer.
				Forget(uas.Progress(SIPResponseStatusCodesEnum.SessionProgress, null, a_customHeaders, m_sdpContentType, a_sdp, new SIPContactHeader(null, GetContactUri())));
				FireCommonEvent(new B2BuaCallEventArgs(this, EnumEventArgsType.FinalResponse, a_id, EnumCallDirection.INBOUND, a_sdp, null, SIPResponseStatusCodesEnum.SessionProgress.ToString()), a_action);
			});
		}

		/// <summary>Answers with 200 OK; the call is established when the caller's ACK comes.</summary>
		public Task AnswerCall(Action<B2BuaEventArgs> a_action, Guid a_id, String a_sdp)
		{
			return RunOnInboundCall(a_action, a_id, (call, uas) =>
			{
				// The ACK handler is attached before Answer sends the 200, so an early ACK is not
				// missed. CallEstablished carries the ACK's body and uuids.
				uas.ClientTransaction.OnAckReceived += (a_local, a_remote, a_tx, a_ack) =>
				{
					FireCallEvent(call, new CallEstablishedEventArgs(this, a_id, EnumCallDirection.INBOUND, a_ack.Body, null, "", GetUuids(a_ack.Header)));
					return Task.FromResult(SocketError.Success);
				};
				uas.ClientTransaction.UASInviteTransactionTimedOut += (a_tx) =>
				{
					// No ACK: the call is ended towards the caller.
					m_calls.TryRemove(a_id, out _);
					call.Dialogue?.Hangup(GetTransport(), null);
					FireCallEvent(call, new B2BuaCallEventArgs(this, EnumEventArgsType.ERROR, a_id, SIPResponseStatusCodesEnum.RequestTimeout.ToString()));
				};
				// Once answered, IsUASAnswered makes RunOnInboundCall refuse this call, and
				// DropCall sends BYE on this dialogue instead of rejecting.
				call.Dialogue = uas.Answer(m_sdpContentType, a_sdp, new SIPContactHeader(null, GetContactUri()));
				FireCommonEvent(new CallAnsweredEventArgs(this, a_id, EnumCallDirection.INBOUND, a_sdp, null, SIPResponseStatusCodesEnum.Ok.ToString()), a_action);
			});
		}

		/// <summary>
		/// Ends a call: rejects an offered inbound call (with a_cause), cancels an outbound call that
		/// is not answered, or sends BYE.
		/// </summary>
		public Task DropCall(Action<B2BuaEventArgs> a_action, Guid a_id, EnumRejectCause? a_cause = null)
		{
			return Task.Run(() =>
			{
				try
				{
					// The call is removed before anything is sent. The order below decides the
					// action: an unanswered inbound call is rejected, a call with a dialogue gets
					// BYE, and an unanswered outbound call is cancelled. With none of these, only
					// CallClear is sent, with an empty message.
					if (!m_calls.TryRemove(a_id, out var call))
					{
						throw new ArgumentException(String.Format("Call [{0}] not found!", a_id));
					}

					var msg = "";
					// An offered call may have an early dialogue (AddCandidate after 183): it is rejected.
					if (call.Uas != null && !call.Uas.IsUASAnswered)
					{
						// For example, a null cause gives 603 Decline and Busy gives 486 Busy
						// Here.
						var status = GetRejectStatus(a_cause);
						Forget(call.Uas.Reject(status, null));
						msg = status.ToString();
					}
					else if (call.Dialogue != null)
					{
						call.Dialogue.Hangup(GetTransport(), null);
						msg = SIPMethodsEnum.BYE.ToString();
						// The call's owner learns that it ended, as after a cancel (487) or the other side's BYE.
						FireCallEvent(call, new CallDroppedEventArgs(this, a_id, msg));
					}
					else if (call.Uac != null)
					{
						call.Uac.Cancel();
						msg = SIPMethodsEnum.CANCEL.ToString();
					}

					// CallClear goes to the dropping caller's action in every successful case,
					// after any CallDropped sent to the call's owner.
					FireCommonEvent(new CallClearEventArgs(this, a_id, msg), a_action);
				}
				catch (Exception x)
				{
					Logger.LogError(Constants.StrException, x);
					FireCommonEvent(new B2BuaCallEventArgs(this, EnumEventArgsType.ERROR, a_id, x.Message), a_action);
				}
			});
		}

		/// <summary>Redirects an offered inbound call with 302 to a_destination.</summary>
		public Task RedirectCall(Action<B2BuaEventArgs> a_action, Guid a_id, String a_destination)
		{
			return RunOnInboundCall(a_action, a_id, (call, uas) =>
			{
				// The call is removed before the 302 is sent, so no further events come for it.
				m_calls.TryRemove(a_id, out _);
				Forget(uas.Redirect(SIPResponseStatusCodesEnum.MovedTemporarily, GetTargetUri(a_destination)));
				FireCommonEvent(new CallRedirectedEventArgs(this, a_id, "", null, a_destination), a_action);
			});
		}

		/// <summary>Blind transfer of an established call by REFER.</summary>
		public Task TransferCall(Action<B2BuaEventArgs> a_action, Guid a_id, String a_destination)
		{
			return RunOnDialogue(a_action, a_id, (call, dialogue) =>
			{
				dialogue.Transfer(GetTransport(), GetLocalSipEndPoint(), GetTargetUri(a_destination));
				// Transfer uses CSeq + 1 without keeping it.
				dialogue.CSeq++;
				FireCommonEvent(new CallTransferredEventArgs(this, a_id, "", null, a_destination), a_action);
			});
		}

		/// <summary>New media (SDP) for an established call by re-INVITE.</summary>
		public Task UpdateMedia(Action<B2BuaEventArgs> a_action, Guid a_id, String a_sdp)
		{
			return RunOnDialogue(a_action, a_id, (call, dialogue) =>
			{
				// ReInvite sends with the dialogue's CSeq as it is.
				dialogue.CSeq++;
				// Uses the CSeq raised above. On success both SDPs are stored; OnReInvite answers
				// a remote re-INVITE with the stored local SDP.
				dialogue.ReInvite(GetTransport(), GetLocalSipEndPoint(), a_sdp, call.Direction == EnumCallDirection.INBOUND, (a_response) =>
				{
					if (a_response.IsSuccessStatusCode)
					{
						dialogue.SDP = a_sdp;
						dialogue.RemoteSDP = a_response.Body;
						FireCommonEvent(new CallMediaUpdated(this, a_id, a_response.Body, null, a_response.Status.ToString()), a_action);
					}
					else
					{
						FireCommonEvent(new B2BuaCallEventArgs(this, EnumEventArgsType.UpdateResponseFailed, a_id, a_response.Status.ToString()), a_action);
					}
				});
			});
		}

		/// <summary>A trickle-ICE candidate for a call by INFO (also in the early dialogue of an offered call).</summary>
		public Task AddCandidate(Action<B2BuaEventArgs> a_action, Guid a_id, String a_candidate)
		{
			return RunOnDialogue(a_action, a_id, (call, dialogue) =>
			{
				dialogue.CandidateInfo(GetTransport(), GetLocalSipEndPoint(), a_candidate);
				// CandidateInfo uses CSeq + 1 without keeping it.
				dialogue.CSeq++;
				FireCommonEvent(new CallCandidateAddedEventArgs(this, a_id, a_candidate), a_action);
			});
		}

		#endregion _____________________________

		#region _____________________________
		//                  SERVER EVENTS

		/// <summary>Requests for this client's URI and state changes of the server.</summary>
		internal void EvtOnSipServerAction(SipEventArgs a_args)
		{
			try
			{
				// After the server goes down the client is stopped, so Start must be called again
				// to register.
				if (a_args is SipServerDownEventArgs)
				{
					StopRegisterTimer();
					Started = false;
					Connected = false;
					FireConnectionState("SipServer is down");
					return;
				}

				// Events other than a server-down or a request are ignored.
				if (!(a_args is SipRequestEventArgs requestArgs)) { return; }

				var request = requestArgs.Request;
				switch (request.Method)
				{
					case SIPMethodsEnum.INVITE:
						// An INVITE without a To tag opens a new call; one with a To tag belongs
						// to an existing dialogue.
						if (String.IsNullOrEmpty(request.Header.To.ToTag)) { OnInvite(request); }
						else { OnReInvite(request); }
						break;
					case SIPMethodsEnum.BYE:
						OnBye(request);
						break;
					case SIPMethodsEnum.CANCEL:
						OnCancel(request);
						break;
				}
			}
			catch (Exception x)
			{
				Logger.LogError(Constants.StrException, x);
			}
		}

		private void OnInvite(SIPRequest a_request)
		{
			var transport = GetTransport();
			// Each inbound call gets a fresh Guid, which the owner uses with InitInboundCall and
			// the other operations.
			var id = Guid.NewGuid();
			var uasTransaction = new UASInviteTransaction(transport, a_request, null);
			var uas = new ExtSIPServerUserAgent(id, transport, null, SipUser, SipDomain, SIPCallDirection.In, null, null, uasTransaction);
			var call = new CallInfo(id, EnumCallDirection.INBOUND, a_request.Header.CallId) { Uas = uas };
			// A CANCEL of the offered call removes it and reports 487 Request Terminated to
			// whoever holds the call.
			uas.CanceledDelegate = (a_uas) =>
			{
				m_calls.TryRemove(id, out _);
				FireCallEvent(call, new CallDroppedEventArgs(this, id, SIPResponseStatusCodesEnum.RequestTerminated.ToString()));
			};
			uas.CallCancelled += uas.CanceledDelegate;
			m_calls.TryAdd(id, call);

			// 100 Trying goes out before listeners hear of the call.
			Forget(uasTransaction.SendProvisionalResponse(SIPResponse.GetResponse(a_request, SIPResponseStatusCodesEnum.Trying, null)));

			// No action is set yet, so CallNew goes to OnCall. The caller is taken from the From
			// URI's user, or the whole From header when there is no URI.
			FireCallEvent(call, new CallNewEventArgs(this,
													 id,
													 a_request.Header.To.ToString(),
													 a_request.Header.From.FromURI?.User ?? a_request.Header.From.ToString(),
													 a_request.Body,
													 null,
													 "",
													 GetUuids(a_request.Header),
													 a_request.Header.UnknownHeaders.ToList()));
		}

		private void OnReInvite(SIPRequest a_request)
		{
			var transport = GetTransport();
			var call = FindCall(a_request);
			var uasTransaction = new UASInviteTransaction(transport, a_request, null);
			// A re-INVITE for an unknown call, or one without a dialogue, is answered 481.
			if (call?.Dialogue == null)
			{
				Forget(uasTransaction.SendFinalResponse(SIPResponse.GetResponse(a_request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null)));
				return;
			}

			// The answer repeats the current local SDP: local media stays unchanged and only the
			// remote SDP is taken over.
			var ok = uasTransaction.GetOkResponse(m_sdpContentType, call.Dialogue.SDP);
			ok.Header.Contact.Add(new SIPContactHeader(null, GetContactUri()));
			Forget(uasTransaction.SendFinalResponse(ok));
			call.Dialogue.RemoteSDP = a_request.Body;
			// The remote CSeq is kept in step with the remote side's latest request.
			call.Dialogue.RemoteCSeq = a_request.Header.CSeq;
			FireCallEvent(call, new CallUpdateEventArgs(this, call.ID, call.Direction, a_request.Body));
		}

		private void OnBye(SIPRequest a_request)
		{
			var call = FindCall(a_request);
			// The BYE is answered 200 for a known call and 481 otherwise; only a known call is
			// removed and reported as dropped.
			var status = call == null ? SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist : SIPResponseStatusCodesEnum.Ok;
			Forget(GetTransport().SendResponseAsync(SIPResponse.GetResponse(a_request, status, null)));
			if (call == null) { return; }

			m_calls.TryRemove(call.ID, out _);
			FireCallEvent(call, new CallDroppedEventArgs(this, call.ID, SIPMethodsEnum.BYE.ToString()));
		}

		private void OnCancel(SIPRequest a_request)
		{
			var call = FindCall(a_request);
			// 200 only when the call has a server user agent; a CANCEL for an unknown or outbound
			// call gets 481.
			var status = call?.Uas == null ? SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist : SIPResponseStatusCodesEnum.Ok;
			Forget(GetTransport().SendResponseAsync(SIPResponse.GetResponse(a_request, status, null)));
			call?.Uas?.Cancel();
		}

		#endregion _____________________________

		#region _____________________________
		//                  REGISTRATION

		/// <summary>Sends a REGISTER (Expires 0 to unregister); the task ends with the final outcome.</summary>
		private Task<bool> Register(bool a_unregister, SIPAuthenticationHeader a_challenge = null)
		{
			// The task never faults: every path, including exceptions and time-outs, ends in
			// TrySetResult.
			var done = new TaskCompletionSource<bool>();
			try
			{
				var transport = GetTransport();
				var aor = new SIPURI(SipUser, SipDomain, null);
				var request = new SIPRequest(SIPMethodsEnum.REGISTER, new SIPURI(null, SipDomain, null));
				var header = new SIPHeader(new SIPContactHeader(null, GetContactUri()),
										   new SIPFromHeader(null, aor, m_registerTag),
										   new SIPToHeader(null, aor.CopyOf(), null),
										   Interlocked.Increment(ref m_registerCSeq),
										   m_registerCallId);
				header.CSeqMethod = SIPMethodsEnum.REGISTER;
				// Expires is twice the refresh interval in seconds. For example, a
				// KeepAliveInterval of 30000 ms gives Expires 60, and the refresh comes after 30
				// s.
				header.Expires = a_unregister ? 0 : KeepAliveInterval * 2 / 1000;
				header.UserAgent = Name;
				if (a_challenge != null)
				{
					// Digest answer over the REGISTER method and the request URI, computed with
					// the stored user and password.
					header.AuthenticationHeader = a_challenge.Answer(SipUser, m_password, SIPMethodsEnum.REGISTER.ToString(), request.URI.ToString());
				}
				request.Header = header;

				// The REGISTER goes to the server's remote end point, while the request URI names
				// only the domain.
				var transaction = new SIPNonInviteTransaction(transport, request, GetRemoteSipEndPoint());
				transaction.NonInviteTransactionFinalResponseReceived += (a_local, a_remote, a_tx, a_response) =>
				{
					// A 401 or 407 with a challenge is retried once with credentials. On the retry
					// a_challenge is set, so a second challenge ends as a failure. The retry's
					// outcome completes this task.
					if ((a_response.Status == SIPResponseStatusCodesEnum.Unauthorised || a_response.Status == SIPResponseStatusCodesEnum.ProxyAuthenticationRequired) &&
						a_challenge == null && a_response.Header.AuthenticationHeader != null)
					{
						Register(a_unregister, a_response.Header.AuthenticationHeader).ContinueWith(t => done.TrySetResult(t.Result));
					}
					else
					{
						done.TrySetResult(OnRegisterResult(a_unregister, a_response.IsSuccessStatusCode, string.Format("REGISTER {0}: {1}", a_response.ReasonPhrase, a_response.StatusCode)));
					}
					return Task.FromResult(SocketError.Success);
				};
				transaction.NonInviteTransactionTimedOut += (a_tx) =>
				{
					done.TrySetResult(OnRegisterResult(a_unregister, false, string.Format("REGISTER - {0}", Constants.StrTimeOut)));
				};
				transport.SendTransaction(transaction);
			}
			catch (Exception x)
			{
				Logger.LogError(Constants.StrException, x);
				done.TrySetResult(OnRegisterResult(a_unregister, false, x.Message));
			}
			return done.Task;
		}

		private bool OnRegisterResult(bool a_unregister, bool a_success, string a_msg)
		{
			// Unregister outcomes, and outcomes that arrive after Stop, change no state and arm no
			// timer, so a stopped client does not start registering again.
			if (a_unregister || !Started) { return a_success; }

			Connected = a_success;
			FireConnectionState(a_success ? null : a_msg);
			// Registered: refresh after KeepAliveInterval; failed: try again after FailInterval.
			StartRegisterTimer(a_success ? KeepAliveInterval : FailInterval * 1000);
			return a_success;
		}

		private void StartRegisterTimer(int a_dueTime)
		{
			lock (m_syncRoot)
			{
				m_registerTimer?.Dispose();
				// Period Infinite makes the timer fire once. The callback checks Started again, so
				// a timer that fires during Stop sends nothing.
				m_registerTimer = new Timer((state) => { if (Started) { Register(false); } }, null, a_dueTime, Timeout.Infinite);
			}
		}

		private void StopRegisterTimer()
		{
			lock (m_syncRoot)
			{
				m_registerTimer?.Dispose();
				m_registerTimer = null;
			}
		}

		#endregion _____________________________

		#region _____________________________
		//                  HELPERS

		/// <summary>Sends run on; a failure is only logged.</summary>
		private void Forget(Task a_task)
		{
			// Only a continuation for faults is attached, so the caller goes on without waiting; a
			// null task is accepted.
			a_task?.ContinueWith(t => Logger.LogError(Constants.StrException, t.Exception), TaskContinuationOptions.OnlyOnFaulted);
		}

		private SIPTransport GetTransport()
		{
			// No transport means the server is not running. The resulting exception is turned into
			// an ERROR event by the callers' catch blocks.
			return m_server.SipTransport ?? throw new InvalidOperationException("SipServer is not started!");
		}

		/// <summary>
		/// Built on every call from the server's current transport layer and address.
		/// </summary>
		private SIPEndPoint GetRemoteSipEndPoint() => new SIPEndPoint(m_server.SipTransportLayer, m_server.RemoteEndPoint);

		private SIPEndPoint GetLocalSipEndPoint() => new SIPEndPoint(m_server.SipTransportLayer, m_server.LocalEndPoint);

		/// <summary>This client's URI, with the transport parameter when it is not UDP.</summary>
		private SIPURI GetContactUri()
		{
			// A copy is taken so that setting the protocol does not change SipUri itself.
			var uri = SipUri.CopyOf();
			uri.Protocol = m_server.SipTransportLayer;
			return uri;
		}

		/// <summary>A SIP URI as given, else the number or user at the SIP domain.</summary>
		private SIPURI GetTargetUri(String a_destination)
		{
			if (String.IsNullOrEmpty(a_destination))
			{ throw new ArgumentNullException("a_destination may not be null or empty!"); }

			// For example, a full SIP URI is used unchanged, while "1234" fails to parse and
			// becomes 1234 at SipDomain.
			if (SIPURI.TryParse(a_destination, out var uri)) { return uri; }
			return new SIPURI(a_destination, SipDomain, null);
		}

		private static SIPResponseStatusCodesEnum GetRejectStatus(EnumRejectCause? a_cause)
		{
			switch (a_cause)
			{
				case EnumRejectCause.Busy: return SIPResponseStatusCodesEnum.BusyHere;
				case EnumRejectCause.REQUEST_TERMINATED: return SIPResponseStatusCodesEnum.RequestTerminated;
				case EnumRejectCause.REQUEST_TIMEOUT: return SIPResponseStatusCodesEnum.RequestTimeout;
				default: return SIPResponseStatusCodesEnum.Decline;
			}
		}

		private static string GetRemotePartyId(SIPHeader a_header)
		{
			// Remote-Party-ID is preferred over P-Asserted-Identity; the result is an empty string
			// when neither header is present.
			return a_header.GetUnknownHeaderValue("Remote-Party-ID") ?? a_header.GetUnknownHeaderValue("P-Asserted-Identity") ?? "";
		}

		/// <summary>Uuids of the call legs from the P-CALBEREL-Private header, or null.</summary>
		private static List<string> GetUuids(SIPHeader a_header)
		{
			var data = Helper.StringDataToDictionary(a_header.GetUnknownHeaderValue(Constants.CALBEREL_PrivateData));
			// The as-cast yields null whenever the stored value is not a List<string>.
			return Helper.GetValueFromDictionary(data, m_uuidsKey, typeof(List<string>)) as List<string>;
		}

		private CallInfo FindCall(SIPRequest a_request)
		{
			// Linear search over all calls; the first call with the request's Call-ID wins.
			return m_calls.Values.FirstOrDefault(c => c.CallId == a_request.Header.CallId);
		}

		private Task RunOnInboundCall(Action<B2BuaEventArgs> a_action, Guid a_id, Action<CallInfo, ExtSIPServerUserAgent> a_job)
		{
			return Task.Run(() =>
			{
				try
				{
					// Only inbound calls that are offered and not yet answered qualify; anything
					// else becomes an ERROR event for a_action.
					if (!m_calls.TryGetValue(a_id, out var call) || call.Uas == null || call.Uas.IsUASAnswered)
					{
						throw new ArgumentException(String.Format("No offered inbound call [{0}]!", a_id));
					}
					a_job(call, call.Uas);
				}
				catch (Exception x)
				{
					Logger.LogError(Constants.StrException, x);
					FireCommonEvent(new B2BuaCallEventArgs(this, EnumEventArgsType.ERROR, a_id, x.Message), a_action);
				}
			});
		}

		private Task RunOnDialogue(Action<B2BuaEventArgs> a_action, Guid a_id, Action<CallInfo, SIPDialogue> a_job)
		{
			return Task.Run(() =>
			{
				try
				{
					if (!m_calls.TryGetValue(a_id, out var call))
					{
						throw new ArgumentException(String.Format("Call [{0}] not found!", a_id));
					}
					// An offered call that has sent 183 has an early dialogue.
					if (call.Dialogue == null && call.Uas?.ClientTransaction.LastResponse != null &&
						call.Uas.ClientTransaction.LastResponse.Status != SIPResponseStatusCodesEnum.Trying)
					{
						// Any last response other than 100 Trying, such as 180 or 183, is enough.
						// The dialogue is stored on the call, so later INFOs and re-INVITEs
						// continue its CSeq.
						call.Dialogue = new SIPDialogue(call.Uas.ClientTransaction);
					}
					if (call.Dialogue == null)
					{
						throw new InvalidOperationException(String.Format("Call [{0}] has no dialogue!", a_id));
					}
					a_job(call, call.Dialogue);
				}
				catch (Exception x)
				{
					Logger.LogError(Constants.StrException, x);
					FireCommonEvent(new B2BuaCallEventArgs(this, EnumEventArgsType.ERROR, a_id, x.Message), a_action);
				}
			});
		}

		/// <summary>A call's event goes to the action its owner gave, else to OnCall.</summary>
		private void FireCallEvent(CallInfo a_call, B2BuaCallEventArgs a_eventArgs)
		{
			try
			{
				// The action is read from the user agent each time, so InitInboundCall redirects
				// all later events of the call.
				var action = a_call.Action;
				if (action != null)
				{
					FireCommonEvent(a_eventArgs, action);
				}
				else if (this.OnCall != null)
				{
					// OnCall runs on the signalling queue and is checked again inside, because
					// handlers may detach in the meantime.
					Task.Factory.StartNew(() => { this.OnCall?.Invoke(a_eventArgs); },
										  CancellationToken.None,
										  TaskCreationOptions.DenyChildAttach,
										  this.m_signallingSchedular);
				}
			}
			catch (Exception x)
			{
				Logger.LogError(Constants.StrException, x);
			}
		}

		private void FireConnectionState(string a_msg)
		{
			var handler = this.OnConnectionState;
			if (handler == null) { return; }

			try
			{
				// The event captures Connected and Started at the moment it fires, not when the
				// queued handler runs.
				var eventArgs = new ConnectionStateEventArgs(Name, Connected, Started, a_msg);
				Task.Factory.StartNew(() => { handler(eventArgs); },
									  CancellationToken.None,
									  TaskCreationOptions.DenyChildAttach,
									  this.m_signallingSchedular);
			}
			catch (Exception x)
			{
				Logger.LogError(Constants.StrException, x);
			}
		}

		#endregion _____________________________

		#region __ IDISPOSABLE ______________

		/// <summary>
		/// Safe to call repeatedly. It sends no unregister and no call signalling; the timer is
		/// stopped and the calls are forgotten.
		/// </summary>
		public void Dispose()
		{
			if (!m_disposed)
			{
				m_disposed = true;
				StopRegisterTimer();
				m_calls.Clear();
			}

			GC.SuppressFinalize(this);
		}

		#endregion __ IDISPOSABLE ___________

		#region __ CALLS ____________________

		/// <summary>One call of this client and the user agent that runs it.</summary>
		private sealed class CallInfo
		{
			public Guid ID { get; }
			public EnumCallDirection Direction { get; }
			public String CallId { get; }
			public ExtSIPServerUserAgent Uas { get; set; }
			public ExtSIPClientUserAgent Uac { get; set; }
			public SIPDialogue Dialogue { get; set; }
			/// <summary>
			/// Null while no one has taken the call, for example an inbound call before
			/// InitInboundCall; FireCallEvent then uses OnCall.
			/// </summary>
			public Action<B2BuaEventArgs> Action => Uas?.B2BuaAction ?? Uac?.B2BuaAction;

			public CallInfo(Guid a_id, EnumCallDirection a_direction, String a_callId)
			{
				ID = a_id;
				Direction = a_direction;
				CallId = a_callId;
			}
		}

		#endregion __ CALLS _________________
	}
}
