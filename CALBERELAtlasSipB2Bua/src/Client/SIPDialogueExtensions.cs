/*
 * Extension methods that build and send requests inside an existing SIP dialogue: a REFER naming a
 * transfer target, a re-INVITE carrying a new SDP body, and an INFO carrying a trickle-ICE
 * candidate fragment. Each method checks its arguments and moves a tcp transport parameter on the
 * dialogue's local user field into that URI's protocol. It then copies From, To, Call-ID, contact
 * and proxy settings from the dialogue, adds a Via with a branch from
 * CallProperties.CreateBranchId and hands the request to the transport. Only the re-INVITE runs in
 * a transaction and reports a response back.
 */
using SIPSorcery.SIP;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.SipB2Bua.Client
{
	internal static class SIPDialogueExtensions
	{
		/// <summary>
		/// Sends a REFER asking the remote party to call a_transferURI; the task from
		/// SendRequestAsync is not awaited, so the method returns without waiting for the send to
		/// finish.
		/// </summary>
		internal static void Transfer(this SIPDialogue a_dialog, SIPTransport a_transport, SIPEndPoint a_localEndpoint, SIPURI a_transferURI)
		{
			try
			{
				if (a_transport == null || a_transferURI == null)
				{
					throw new ArgumentNullException("The arguments may not be empty!");
				}

				// The match is case-sensitive, so only a lowercase tcp value is moved into the
				// URI; because the parameter is removed from the dialogue's own field, later calls
				// on the same dialogue skip this block.
				string dialogTransport = a_dialog.LocalUserField.Parameters.Get("transport");
				if (!string.IsNullOrEmpty(dialogTransport) && dialogTransport == "tcp")
				{
					SIPURI uri = a_dialog.LocalUserField.URI;
					a_dialog.LocalUserField.Parameters.Remove("transport");
					uri.Protocol = SIPProtocolsEnum.tcp;
					a_dialog.LocalUserField.URI = uri;
				}

				SIPRequest referRequest = new SIPRequest(SIPMethodsEnum.REFER, a_dialog.RemoteTarget);
				// From and To are parsed again from the dialogue's string forms, so the request
				// gets header objects of its own.
				SIPFromHeader from = SIPFromHeader.ParseFromHeader(a_dialog.LocalUserField.ToString());
				SIPToHeader to = SIPToHeader.ParseToHeader(a_dialog.RemoteUserField.ToString());
				// The REFER uses the dialogue's CSeq plus one (5 gives 6); this method does not
				// write the new number back to the dialogue.
				int cseq = a_dialog.CSeq + 1;
				SIPHeader referHeader = new SIPHeader(new SIPContactHeader(a_dialog.LocalUserField), from, to, cseq, a_dialog.CallId);
				referHeader.ReferTo = a_transferURI.ToString();
				// Referred-By takes the local URI after any protocol change made above.
				referHeader.ReferredBy = a_dialog.LocalUserField.URI.ToString();
				referHeader.CSeqMethod = SIPMethodsEnum.REFER;
				referRequest.Header = referHeader;
				// Copying the route set sends the request through the proxies recorded for the
				// dialogue.
				referRequest.Header.Routes = a_dialog.RouteSet;
				referRequest.Header.ProxySendFrom = a_dialog.ProxySendFrom;
				SIPViaHeader viaRequest = new SIPViaHeader(a_localEndpoint, CallProperties.CreateBranchId());
				referRequest.Header.Vias.PushViaHeader(viaRequest);
				a_transport.SendRequestAsync(referRequest);
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Sends a re-INVITE with a_sdp as the body and passes only the final response to a_action,
		/// which may be null.
		/// </summary>
		internal static void ReInvite(this SIPDialogue a_dialog, SIPTransport a_transport, SIPEndPoint a_localEndpoint, string a_sdp, bool a_isUas, Action<SIPResponse> a_action)
		{
			try
			{
				if (a_transport == null || string.IsNullOrEmpty(a_sdp))
				{
					throw new ArgumentNullException("The arguments may not be empty!");
				}

				string dialogTransport = a_dialog.LocalUserField.Parameters.Get("transport");
				if (!string.IsNullOrEmpty(dialogTransport) && dialogTransport == "tcp")
				{
					SIPURI uri = a_dialog.LocalUserField.URI;
					a_dialog.LocalUserField.Parameters.Remove("transport");
					uri.Protocol = SIPProtocolsEnum.tcp;
					a_dialog.LocalUserField.URI = uri;
				}

				SIPRequest inviteRequest = new SIPRequest(SIPMethodsEnum.INVITE, a_dialog.RemoteTarget);
				SIPFromHeader from = SIPFromHeader.ParseFromHeader(a_dialog.LocalUserField.ToString());
				SIPToHeader to = SIPToHeader.ParseToHeader(a_dialog.RemoteUserField.ToString());
				// Unlike Transfer and CandidateInfo, the dialogue's CSeq is used as it stands,
				// without adding one.
				int cseq = a_dialog.CSeq;
				SIPHeader inviteHeader = new SIPHeader(new SIPContactHeader(a_dialog.LocalUserField), from, to, cseq, a_dialog.CallId);
				inviteHeader.CSeqMethod = SIPMethodsEnum.INVITE;
				inviteRequest.Header = inviteHeader;
				inviteRequest.Header.Routes = a_dialog.RouteSet;
				inviteRequest.Header.ProxySendFrom = a_dialog.ProxySendFrom;
				SIPViaHeader viaRequest = new SIPViaHeader(a_localEndpoint, CallProperties.CreateBranchId());
				inviteRequest.Header.Vias.PushViaHeader(viaRequest);
				inviteRequest.Header.ContentType = "application/sdp";
				inviteRequest.Body = a_sdp;

				UACInviteTransaction transaction = new UACInviteTransaction(a_transport, inviteRequest, null, false, false);
				// The handler is attached before SendTransaction so that a final response arriving
				// quickly is still delivered.
				transaction.UACInviteTransactionFinalResponseReceived += (localSIPEndPoint, remoteEndPoint, sipTransaction, sipResponse) =>
				{
					a_action?.Invoke(sipResponse);
					// Returns SocketError.Success whatever status the response carries.
					return Task.FromResult(SocketError.Success);
				};
				a_transport.SendTransaction(transaction);
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Sends an INFO whose body is a_candidate; only the transport is checked, so the candidate
		/// is sent as given.
		/// </summary>
		internal static void CandidateInfo(this SIPDialogue a_dialog, SIPTransport a_transport, SIPEndPoint a_localEndpoint, string a_candidate)
		{
			try
			{
				if (a_transport == null)
				{
					throw new ArgumentNullException("The arguments may not be empty!");
				}

				string dialogTransport = a_dialog.LocalUserField.Parameters.Get("transport");
				if (!string.IsNullOrEmpty(dialogTransport) && dialogTransport == "tcp")
				{
					SIPURI uri = a_dialog.LocalUserField.URI;
					a_dialog.LocalUserField.Parameters.Remove("transport");
					uri.Protocol = SIPProtocolsEnum.tcp;
					a_dialog.LocalUserField.URI = uri;
				}

				SIPRequest infoRequest = new SIPRequest(SIPMethodsEnum.INFO, a_dialog.RemoteTarget);
				SIPFromHeader from = SIPFromHeader.ParseFromHeader(a_dialog.LocalUserField.ToString());
				SIPToHeader to = SIPToHeader.ParseToHeader(a_dialog.RemoteUserField.ToString());
				int cseq = a_dialog.CSeq + 1;
				SIPHeader infoHeader = new SIPHeader(new SIPContactHeader(a_dialog.LocalUserField), from, to, cseq, a_dialog.CallId);
				infoHeader.CSeqMethod = SIPMethodsEnum.INFO;
				infoRequest.Header = infoHeader;
				infoRequest.Header.ProxySendFrom = a_dialog.ProxySendFrom;
				infoRequest.Header.ContentType = "application/trickle-ice-sdpfrag";
				// Info-Package goes in as raw text through UnknownHeaders; together with the
				// content type and Supported it marks the body as a trickle-ICE fragment.
				infoRequest.Header.UnknownHeaders.Add("Info-Package: trickle-ice");
				SIPViaHeader viaRequest = new SIPViaHeader(a_localEndpoint, CallProperties.CreateBranchId());
				infoRequest.Header.Vias.PushViaHeader(viaRequest);
				infoRequest.Header.Supported = "trickle-ice";
				infoRequest.Body = a_candidate;
				a_transport.SendRequestAsync(infoRequest);
			}
			catch
			{
				throw;
			}
		}
	}
}
