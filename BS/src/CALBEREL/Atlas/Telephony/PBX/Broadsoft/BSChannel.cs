using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.Telephony.PBX.Extensions;
using CALBEREL.Atlas.Telephony.PBX.Tasks;
using CALBEREL.Atlas.Telephony.PBX.Tasks.Extensions;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
	internal abstract class BSChannel
	{
		protected readonly ITelTrace Trace;
		protected static readonly TimeSpan DisconnectTimeout = TimeSpan.FromMilliseconds(1500.0);
		protected static readonly TimeSpan ChannelExpiresDefault = TimeSpan.FromSeconds(3600.0);
		protected static readonly TimeSpan KeepAliveFailedRetry = TimeSpan.FromSeconds(30.0);
		/// <summary>
		/// Time an EventReceived handler has to set the response before a 400 "ResponseTimeout" is
		/// sent in its place.
		/// </summary>
		private static readonly TimeSpan EventResponseTimeout = TimeSpan.FromSeconds(5.0);

		protected static readonly TimeSpan ChannelEventTimeoutDefault = TimeSpan.FromSeconds(60.0);
		protected static readonly TimeSpan HeartbeatFailedRetry = TimeSpan.FromSeconds(10.0);
		/// <summary>
		/// Stored as object so it can be swapped atomically with Interlocked.Exchange; every read
		/// casts it back to BSConnectionState.
		/// </summary>
		private object m_state = BSConnectionState.Disconnected;		// value is BSConnectionState
		private readonly TelTaskQueue m_queueEvents = new TelTaskQueue();
		/// <summary>
		/// Decoding runs on its own queue, one item at a time, which keeps the fragment joining
		/// through m_decodePending in arrival order.
		/// </summary>
		private readonly TelTaskQueue m_queueDecode = new TelTaskQueue();
		
		/// <summary>
		/// Text that could not be decoded on its own, kept so the next fragment is appended to it;
		/// it is only read and written from the decode queue.
		/// </summary>
		private string m_decodePending;						// last failed XML to decode
		/// <summary>
		/// When this returns true, SetState drops the change: the state is not stored and no
		/// notification is raised.
		/// </summary>
		protected Func<BSConnectionState,bool> m_filerState;


		public BSChannel(BSConnection a_connection, ITelTrace a_trace = null)
		{
			Connection = a_connection ?? throw new ArgumentNullException(nameof(a_connection));
			// A Guid without dashes gives 32 hex characters, unique for each channel instance.
			ChannelSetId = Guid.NewGuid().ToString().Replace("-", "");
			Trace = new TelTraceClient(a_trace.Verify()) { MessagePrefix = $"{this.ClassName()}({Connection.ObjectIdFactory.NextId})." };
		}
		/// <summary>
		/// Callback for <see cref="State"/> changes, raised on a sequentialized thread.
		/// </summary>
		public event EventHandler<EventArgs<(BSConnectionState NewState, BSConnectionState OldState)>> StateChanged;
		/// <summary>
		/// State of this instance.
		/// </summary>
		public BSConnectionState State { get { return (BSConnectionState)m_state; } }
		/// <summary>
		/// Instance this object is part of, not null.
		/// </summary>
		public BSConnection Connection { get; private set; }


		/// <summary>
		/// Callback for each received <see cref="BS.SubscriptionEvent"/>, raised on a sequentialized thread.
		/// </summary>
		public event EventHandler<EventArgs<BSEvent>> EventReceived;
		/// <summary>
		/// Global unique Id generated when this instance is constructed, never null or empty.
		/// </summary>
		public string ChannelSetId { get; private set; }
		/// <summary>
		/// Returned by the XSP server when this instance is successfully connected, else null.
		/// </summary>
		public string ChannelId { get; protected set; }


		/// <summary>
		/// Send a request to the <see cref="BS.Channel"/> for keep-alive or potentially reset the keep alive timer.
		/// </summary>
		/// <returns><b>True</b> if the operation was successful and the corresponding <see cref="BSOperation"/> should be raised, else <b>false</b>.</returns>
		protected Task<bool> SendHeartbeatAsync()
		{
			var tmpOperation = new BSOperationEmpty(Connection, BSMethod.PUT, Connection.GetEventUri($"channel/{BSParamName.channelid.ToWildcard()}/heartbeat"), new BSParams(BSParamName.channelid, ChannelId));
			return ExecuteAsync(tmpOperation);
		}
		/// <summary>
		/// Send a request to the <see cref="BS.Channel"/> to remove it on the XSP server.
		/// </summary>
		/// <returns>Task with a <b>bool</b> result signaling if the request was successful.</returns>
		protected Task<bool> DeleteAsync()
		{
			var tmpOperation = new BSOperationEmpty(Connection, BSMethod.DELETE, Connection.GetEventUri($"channel/{BSParamName.channelid.ToWildcard()}"), new BSParams(BSParamName.channelid, ChannelId));
			return ExecuteAsync(tmpOperation);
		}
		/// <summary>
		/// Send a BroadSoft request to update the <see cref="ChannelId"/>, required at least every <see cref="BS.Channel.expires"/> seconds.
		/// </summary>
		/// <returns><b>Not null</b> if successful, <b>null</b> else for error or cancel.</returns>
		protected async Task<TimeSpan?> UpdateAsync()
		{
			try
			{
				// reset expires interval to default in-case the response doesn't have a valid value
				var tmpValue = new BS.Channel { expires = (int)ChannelExpiresDefault.TotalSeconds, expiresSpecified = true };
				var tmpOp = new BSOperation<BS.Channel, BS.Channel>(Connection, BSMethod.PUT, Connection.GetEventUri($"channel/{BSParamName.channelid.ToWildcard()}"), new BSParams(BSParamName.channelid, ChannelId), tmpValue);
				if (!await ExecuteAsync(tmpOp).ConfigureAwait(false))
				{
					Trace.TRACE_Error(() => $"{tmpOp} failed");
					return null;
				}
				// Example: a reply with expires=1800 yields 30 minutes; a reply without it yields
				// 60 minutes.
				var tmpTimeSpan = tmpOp.Response.expiresSpecified ? TimeSpan.FromSeconds(tmpOp.Response.expires) : ChannelExpiresDefault;
				Trace.TRACE_Information(() => $"{tmpOp} succeeded: expires={tmpTimeSpan.TotalSeconds} s");
				return tmpTimeSpan;
			}
			catch (Exception ex)
			{
				Trace.TRACE_Error(ex);
			}
			return null;
		}
		/// <summary>
		/// No special handling, <see cref="UpdateAsync"/> is called later.
		/// </summary>
		protected virtual void HandleHeartBeat()
		{
			// nothing to do
		}
		/// <summary>
		/// Asynchronously waits for <see cref="BSEvent.Response"/> and performs the corresponding HTTP request.
		/// </summary>
		/// <param name="a_event">Event which the to acknowledge, not null.</param>
		/// <returns><b>True</b> if the request returned a successful response code, else <b>false</b>.</returns>
		protected virtual async Task<bool> AcknowledgeAsync(BSEvent a_event)
		{
			if (a_event == null) throw new ArgumentNullException(nameof(a_event));
			// The timer starts before the wait, so the handler gets at most 5 s counted from the
			// start of acknowledging.
			var tmpResponseTimeout = Task.Delay(EventResponseTimeout);
			BSOperation response = null;
			try
			{
				// wait for a response or timeout
				var tmpRespond = await Task.WhenAny(tmpResponseTimeout, a_event.ResponseTask).ConfigureAwait(false);
				// If the timeout wins, a 400 is set here; if a handler responds at the same
				// moment, TrySetResponse returns false and the handler's response is the one sent.
				if (tmpRespond != a_event.ResponseTask) // response was not called!
				{
					a_event.TrySetResponse(HttpStatusCode.BadRequest, "ResponseTimeout");
				}
				response = a_event.Response;
				// Checked after the wait, because the connection may have dropped during the 5 s;
				// the throw goes to the catch below and no acknowledgement is sent.
				VerifyConnected(true);

				// send complete HTTP response
				var bSuccess = await ExecuteAsync(response).ConfigureAwait(false);
				if (!bSuccess)
				{
					Trace.TRACE_Error(() => $"Ack {a_event} failed");
				}
				else if (response.Failed)
				{
					Trace.TRACE_Information(() => $"Ack-Failed {a_event} success");
				}

				return bSuccess;
			}
			catch (Exception ex)
			{
				// Records the exception on the operation, so anyone reading the response can see
				// why the acknowledgement did not go out.
				response?.TrySetError(ex.Message);
				Trace.TRACE_Error(() => $"Ack {a_event} failed: {ex}");
			}
			return false;
		}


		#region ITelConnectionInternal


		/// <summary>
		/// Updates the <see cref="State"/>, raising <see cref="StateChanged"/> only if the value has changed.
		/// </summary>
		/// <param name="a_newState">New value for <see cref="State"/>.</param>
		protected void SetState(BSConnectionState a_newState)
		{
			// raise custom filter in the inherited class
			if (m_filerState?.Invoke(a_newState) == true)
				return;
			var oldState = (BSConnectionState)Interlocked.Exchange(ref m_state, a_newState);
			if (oldState == a_newState)
				return; // no change; ignore
						// ReSharper disable once RedundantArgumentDefaultValue
			m_queueEvents.EnqueueAction(
				() => StateChanged?.SafeInvoke(this, new EventArgs<(BSConnectionState, BSConnectionState)>((a_newState, oldState))));
		}
		/// <summary>
		/// Verifies that <see cref="State"/> is <see cref="Extensions.Extensions.IsConnected"/>.
		/// </summary>
		/// <param name="a_throw">Throws if false result</param>
		/// <returns>True if <see cref="State"/> is <see cref="Extensions.Extensions.IsConnected"/>, else false.</returns>
		/// <exception cref="InvalidOperationException"><see cref="State"/> is not <see cref="Extensions.Extensions.IsConnected"/> and a_throw is <b>true</b>.</exception>
		protected bool VerifyConnected(bool a_throw = true)
		{
			if (State.IsConnected())
				return true;
			if (a_throw)
				throw new InvalidOperationException("BSHandler is disconnected");
			return false;
		}


		#endregion
		#region Implementation


		/// <summary>
		/// De-serialize the <paramref name="a_xml"/> parameter, validate its contents and raise <see cref="EventReceived"/> if not null.
		/// </summary>
		protected void RaiseEvent(string a_xml)
		{
			RaiseEvent(a_xml, true);
		}


		/// <inheritdoc cref="RaiseEvent(string)"/>
		/// <remarks>Re-call parameter <paramref name="a_queue"/> in the second try to skip the queue everytime else the event may switches between the queue an current thread executions.</remarks>
		private void RaiseEvent(string a_xml, bool a_queue)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(a_xml)) return;
				if (!VerifyConnected(false)) return;

				// discontinue any events while a connection close is pending
				// decode the XML in a separate task (for performance reason)
				if (a_queue)
				{
					// The first call only queues the work and returns at once; the queued call
					// passes false so it decodes in place and is not queued again.
					m_queueDecode.EnqueueAction(() => // raise success/error asynchronously
					{
						// re-call the last methode without que queue for event switching
						RaiseEvent(a_xml, false);
					});
					return;
				}

				var xml = a_xml;
				if (m_decodePending != null)
				{
					// ReSharper disable once ConvertIfStatementToConditionalTernaryExpression
					if (!a_xml.StartsWith("<?xml ", StringComparison.InvariantCultureIgnoreCase))
					{
						// combine last failure with new response
						xml = m_decodePending + a_xml;
					}
					else
					{
						// decoding failed, but is pending and multiple <?xml exist
						Trace.TRACE_Warning(() => $"Ignored pending XML (length={m_decodePending.Length})");
						m_decodePending = null;
					}
				}

				// A null result means the text was not yet a whole document, so it is kept and
				// joined with the next fragment.
				var evt = Connection.Coding.Decode(xml, null) as object;
				if (Trace.IsDebugLevel)
					Trace.TRACE_Verbose(() => $"Channel-IN: {Connection.Coding.Encode(evt, false, false) ?? a_xml}");
				else
					Trace.TRACE_Verbose(() => $"Channel-IN: {a_xml}");
				if (evt == null)
				{
					// mark as pending if other xml eventData may comes in the next raise event
					m_decodePending = xml;
					return;
				}
				if (m_decodePending != null)
				{
					// used pending partial data
					Trace.TRACE_Information(() => $"Used pending XML (length={m_decodePending.Length})", TraceLevel.Warning);
				}
				// Cleared only after a successful decode, so pending text never reaches the next
				// document.
				m_decodePending = null;

				if (evt is BS.ChannelHeartBeat)
				{
					HandleHeartBeat();
				}
				else if (evt is BS.SubscriptionEvent subscription)
				{
					var bsEvent = BSEvent.Contruct(Connection, subscription.eventID, subscription.sequenceNumber, subscription.userId, subscription.subscriptionId, subscription.targetId, subscription.targetSubId, subscription.eventData);

					// The prefix check lets any externalApplicationId that starts with this
					// ApplicationId through; a missing id is rejected with 400.
					if (subscription.externalApplicationId?.StartsWith(Connection.ApplicationId) != true)
					{
						Trace.TRACE_Warning(() => $"Ignoring SubscriptionEvent {bsEvent} (seq={subscription.sequenceNumber}) with different externalApplicationId={subscription.externalApplicationId}");
						bsEvent.TrySetResponse(HttpStatusCode.BadRequest, "ApplicationId NotFound");
					}
					else if (!string.Equals(ChannelId, subscription.Item as string))
					{
						Trace.TRACE_Warning(() => $"Ignoring SubscriptionEvent {bsEvent} (seq={subscription.sequenceNumber}) with different channelId={subscription.Item}");
						bsEvent.TrySetResponse(HttpStatusCode.NotFound);
					}
					else
					{
						// Only accepted events reach EventReceived, through a queue, so handlers
						// run one at a time; rejected events already hold their response.
						m_queueEvents.EnqueueAction(() => EventReceived?.SafeInvoke(this, new EventArgs<BSEvent>(bsEvent)));
					}
					// do not block the external thread!
					AcknowledgeAsync(bsEvent).Forget();
				}
				else if (evt is BS.ChannelTerminatedEvent channelTerminated)
				{
					// A termination for another channel is ignored, so an old channel's close
					// cannot tear down the current one.
					if (!string.Equals(channelTerminated.channelId, ChannelId))
					{
						Trace.TRACE_Warning(() => "Ignoring ChannelTerminatedEvent with different channelId=" + channelTerminated.channelId);
						return;
					}
					HandleChannelTerminated(channelTerminated.reason.ToString());
				}
				else
					Trace.TRACE_Warning(() => $"Event of unknown type={evt.GetType()} not handled!");
			}
			catch (Exception ex)
			{
				// All failures are only traced, because this runs on the queue or the caller's
				// thread and must not throw back into the receive path.
				Trace.TRACE_Error(ex);
			}
		}


		#endregion
		#region Low-level operations


		public abstract Task ConnectAsync();
		/// <summary>
		/// Resets the connection and removes the channel from the BroadSoft server if possible.
		/// </summary>
		public abstract Task DisconnectAsync();
		/// <summary>
		/// Send a request to the BroadSoft server if the connection is <see cref="Extensions.Extensions.IsConnected"/>.
		/// </summary>
		/// <param name="a_operation">Operation, not null.</param>
		/// <returns><b>True</b> if the request was successful, else <b>false</b>.</returns>
		/// <exception cref="InvalidOperationException">Connection is not in a connected state!</exception>
		/// <exception cref="Exception">Exception from <see cref="HttpClient.SendAsync"/>.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="a_operation"/> is <b>null</b>.</exception>
		public abstract Task<bool> ExecuteAsync(BSOperation a_operation);
		/// <summary>
		/// Called internally whn <see cref="ChannelId"/> it's confirmed it has been removed (either by the XSP server or as confirmation of <see cref="DisconnectAsync"/>).
		/// </summary>
		/// <remarks>Only called internally if the connection has already failed</remarks>
		protected abstract void HandleChannelTerminated(string a_reason);
		#endregion
	}
}
