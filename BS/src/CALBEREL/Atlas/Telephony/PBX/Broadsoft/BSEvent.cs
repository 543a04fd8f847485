using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
	/// <summary>
	/// Represents an XSP event (like a <see cref="BS.SubscriptionEvent"/> or <see cref="BS.ChannelHeartBeat"/>) with an attached response <b>Task</b>.
	/// </summary>
	internal abstract class BSEvent : ICloneable
	{
		[Flags]
		public enum CollectorResult
		{
			Ignore = 0,
			Collect = 1,
			Finish = 2,
			CollectAndFinish = Collect | Finish
		}
		/// <summary>
		/// Instances this event is part of, not null.
		/// </summary>
		public BSConnection Connection { get; private set; }
		/// <summary>
		/// Global increasing event Id, ascends by <b>+1</b> for each new instance, never <b>0</b>.
		/// </summary>
		public long Id { get; private set; }
		/// <summary>
		/// Universal time this instance was received, always in UTC!
		/// </summary>
		public DateTime Received { get; private set; }
		/// <summary>
		/// Non-null, only if <see cref="Event"/> was the result for a <b>Create/Update/Delete Subscription</b>, else null
		/// </summary>
		public string RequestId { get; private set; }
		/// <summary>
		/// Non-null, only if <see cref="Event"/> is a <b>SubscriptionEvent</b> or <see cref="Response"/> was created, else null.
		/// </summary>
		public string EventId { get; private set; }
		/// <summary>
		/// Sequence number of the event, only if <see cref="Event"/> is a <b>SubscriptionEvent</b>, else 0.
		/// </summary>
		public int SequenceNumber { get; private set; }
		/// <summary>
		/// Non-null, only if <see cref="Event"/> is a <b>SubscriptionEvent</b> or <see cref="Response"/> was created, else null.
		/// </summary>
		public string UserId { get; private set; }
		/// <summary>
		/// Non-null, only if <see cref="Event"/> is a <b>SubscriptionEvent</b> or <see cref="Response"/> was created, else null.
		/// </summary>
		public string SubscriptionId { get; private set; }
		/// <summary>
		/// Non-null, only if <see cref="Event"/> is a <b>SubscriptionEvent</b> or <see cref="Response"/> was created, else null.
		/// </summary>
		public string TargetId { get; private set; }
		/// <summary>
		/// Non-null, only if <see cref="Event"/> is a <b>SubscriptionEvent</b> or <see cref="Response"/> was created, else null.
		/// </summary>
		public string TargetSubscriptionId { get; private set; }
		/// <summary>
		/// Non-null, only if this instance is a <see cref="BSEvent{TEvent}"/> or was <see cref="Clone"/>d from one, else null.
		/// </summary>
		public object Event { get; private set; }
		/// <summary>
		/// Response task, <see cref="Task.IsCompleted"/> once <see cref="TrySetResponse"/> was called.
		/// </summary>
		public Task<BSOperationSet<BS.EventResponse>> ResponseTask { get { return m_response.Task; } }
		/// <summary>
		/// Result of <see cref="ResponseTask"/>, only non-null if the task <see cref="Task.IsCompleted"/>, else null.
		/// </summary>
		public BSOperationSet<BS.EventResponse> Response { get { return m_response.Task.IsCompleted ? m_response.Task.Result : null; } }
		/// <summary>
		/// Flag if entire message is handled/used.
		/// </summary>
		public bool IsHandled { get; set; }


		/// <summary>
		/// Codes accepted as-is by TrySetResponse; any other code, including the default 0, is
		/// replaced by 400 before the response is built.
		/// </summary>
		private static readonly IReadOnlyList<int> m_allowedResponse = new List<int> { 200, 404, 481, 500, 400 }.AsReadOnly();
		/// <summary>
		/// Completed at most once: TrySetResult ignores later calls, so the first response set for
		/// this event is the one that is sent.
		/// </summary>
		private readonly TaskCompletionSource<BSOperationSet<BS.EventResponse>> m_response = new TaskCompletionSource<BSOperationSet<BS.EventResponse>>();

		/// <summary>
		/// Always initializes <see cref="Id"/> and <see cref="Received"/>.
		/// </summary>
		/// <param name="a_connection"><see cref="Connection"/>, not null.</param>
		public BSEvent(BSConnection a_connection)
		{
			// The connection is required before Id is taken, because the Id comes from the
			// connection's own EventIdFactory.
			Connection = a_connection ?? throw new ArgumentNullException(nameof(a_connection));
			Id = Connection.EventIdFactory.NextId;
			Received = DateTime.UtcNow;
		}


		#region Implementation


		/// <summary>
		/// Constructs a new instance.
		/// </summary>
		/// <param name="a_connection">Value for <see cref="Connection"/>, not null.</param>
		/// <param name="a_eventId">Value for <see cref="EventId"/>, not null or empty.</param>
		/// <param name="a_sequenceNumber">Value for <see cref="SequenceNumber"/>, or <b>0</b>.</param>
		/// <param name="a_userId">Value for <see cref="UserId"/>, not null or empty.</param>
		/// <param name="a_subscriptionId">Value for <see cref="SubscriptionId"/>, not null or empty.</param>
		/// <param name="a_targetId">Value for <see cref="TargetId"/>, not null or empty.</param>
		/// <param name="a_targetSubscriptionId">Value for <see cref="TargetSubscriptionId"/>, not null or empty.</param>
		/// <param name="a_event">Value for <see cref="Event"/>, or null.</param>
		/// <param name="a_requestId">Value for <see cref="RequestId"/>, or null.</param>
		public static BSEvent Contruct(BSConnection a_connection, string a_eventId, int a_sequenceNumber, string a_userId, string a_subscriptionId, string a_targetId, string a_targetSubscriptionId, object a_event = null, string a_requestId = null)
		{
			if (a_connection == null) throw new ArgumentNullException(nameof(a_connection));
			var type = typeof(object);
			if (a_event != null)
				type = a_event.GetType();
			// Builds BSEvent<T> for the runtime type of the event so the typed Event property
			// casts correctly; with no event the type argument is object.
			var self = (BSEvent)Activator.CreateInstance(typeof(BSEvent<>).MakeGenericType(type), new object[] { a_connection });
			self.RequestId = a_requestId;
			self.EventId = a_eventId;
			self.SequenceNumber = a_sequenceNumber;
			self.UserId = a_userId;
			self.SubscriptionId = a_subscriptionId;
			self.TargetId = a_targetId;
			self.TargetSubscriptionId = a_targetSubscriptionId;
			// Event is assigned after construction, so the generic constructor never sees it and
			// only the base property holds the value.
			self.Event = a_event;
			return self;
		}


		#endregion
		#region ICloneable


		/// <summary>
		/// Create a copy of this instance, but different <see cref="Id"/> and <see cref="Received"/>.
		/// </summary>
		/// <param name="a_event">Optional new value for <see cref="Event"/>, or null to re-use the same instance.</param>
		public BSEvent Clone(object a_event = null)
		{
			// Type precedence is the new event, then the current Event, then object, so the
			// clone's generic type always matches what Event will hold.
			var type = typeof(object);
			if (a_event != null)
				type = a_event.GetType();
			else if (Event != null)
				type = Event.GetType();
			// A new instance gets a fresh Id and Received time from the base constructor, while
			// identifiers are copied below and the response task is not shared.
			var self = (BSEvent)Activator.CreateInstance(typeof(BSEvent<>).MakeGenericType(type), new object[] { Connection });
			self.RequestId = RequestId;
			self.EventId = EventId;
			self.SequenceNumber = SequenceNumber;
			self.UserId = UserId;
			self.SubscriptionId = SubscriptionId;
			self.TargetId = TargetId;
			self.TargetSubscriptionId = TargetSubscriptionId;
			// Collector state and NextCollectedEvent are not copied, so the clone starts with no
			// collected chain.
			self.Event = a_event ?? Event;
			return self;
		}
		/// <summary>
		/// The interface version keeps the current Event, matching Clone(null).
		/// </summary>
		object ICloneable.Clone() { return Clone(null); }


		#endregion
		#region Receive


		/// <summary>
		/// Set the <see cref="Response"/>, so the HTTP response can be sent.
		/// </summary>
		/// <param name="a_code">HTTP code, one of <b>200</b>, <b>404</b>, <b>481</b>, <b>500</b> or <b>400</b>.</param>
		/// <param name="a_reason">Optional reason for <see cref="BS.EventResponse.reason"/>, or null for <see cref="HttpStatusCode"/> as string.</param>
		/// <returns><b>False</b> if <see cref="Response"/> is already set, else <b>true</b> if it was set by this call.</returns>
		public bool TrySetResponse(HttpStatusCode a_code, string a_reason = null)
		{
			return TrySetResponse((int)a_code, a_reason);

		}
		/// <summary>
		/// Set the <see cref="Response"/>, so the HTTP response can be sent.
		/// </summary>
		/// <param name="a_code">HTTP code, one of <b>200</b>, <b>404</b>, <b>481</b>, <b>500</b> or <b>400</b>; any other value is sent as <b>400</b>.</param>
		/// <param name="a_reason">Optional reason for <see cref="BS.EventResponse.reason"/>, or null for <see cref="HttpStatusCode"/> as string.</param>
		/// <returns><b>False</b> if <see cref="Response"/> is already set, else <b>true</b> if it was set by this call.</returns>
		public bool TrySetResponse(int a_code = 0, string a_reason = null)
		{
			// Example: TrySetResponse(302) sends statusCode 400 with reason "BadRequest", because
			// an unlisted code is replaced before the reason is derived.
			if (!m_allowedResponse.Contains(a_code))
				a_code = (int)HttpStatusCode.BadRequest;
			// 481 has no HttpStatusCode name, so without this default the reason would be the
			// plain number text "481".
			if (a_code == 481 && a_reason == null)
				a_reason = "SubscriptionId NotFound";

			var data = new BS.EventResponse
			{
				eventID = EventId,
				statusCode = a_code,
				reason = a_reason ?? ((HttpStatusCode)a_code).ToString()
			};
			// The acknowledgement is a POST to channel/eventresponse carrying the EventId, so an
			// event created without EventId acknowledges with a null id.
			var channel = new BSOperationSet<BS.EventResponse>(Connection, BSMethod.POST, Connection.GetEventUri("channel/eventresponse"), null, data);
			return m_response.TrySetResult(channel);
		}


		#endregion
		#region Event collector


		/// <summary>
		/// Next event which was collected, or null if not applicable.
		/// </summary>
		public BSEvent NextCollectedEvent { get; private set; }
		/// <summary>
		/// The reason from <see cref="EnableEventCollector"/> for the current collect progress, or null if no collector was ever enabled.
		/// </summary>
		internal string EventCollectorReason { get { return m_collectorReasons?.LastOrDefault(); } }
		/// <summary>
		/// True if <see cref="EnableEventCollector"/> is currently enabled, else false.
		/// </summary>
		internal bool IsEventCollectorEnabled { get { return m_collectorFilter != null; } }
		/// <summary>
		/// Timeout value for the next call to <see cref="EnableEventCollector"/>, or <see cref="TimeSpan.Zero"/> if not applicable.
		/// </summary>
		internal TimeSpan EventCollectorTimeout { get; private set; }
		/// <summary>
		/// Null means no collector is active; TryCollectEvent then ignores every event.
		/// </summary>
		private Func<BSEvent, CollectorResult> m_collectorFilter;
		/// <summary>
		/// Reasons are kept after disabling, so each reason can enable the collector only once per
		/// instance; EventCollectorReason reports the last one added.
		/// </summary>
		private List<string> m_collectorReasons;

		/// <summary>
		/// Enable the event collector to store future events in a linked list at <see cref="NextCollectedEvent"/>. Not supported for unlimited timeouts.
		/// </summary>
		/// <param name="a_reason">Reason of the call, not null or empty.</param>
		/// <param name="a_collectorTimeout">Timeout to use for the next call to <see cref="EnableEventCollector"/>, must be greater than <see cref="TimeSpan.Zero"/>.</param>
		/// <param name="a_collectorFilter">Value for new <see cref="IsEventCollectorEnabled"/>, not null.</param>
		/// <returns><b>False</b> if the linked list is already complete, else <b>true</b> if the collector is enabled.</returns>
		public bool EnableEventCollector(string a_reason, TimeSpan a_collectorTimeout, Func<BSEvent, CollectorResult> a_collectorFilter)
		{
			// Any previous filter is dropped first, so even when this call returns false or
			// throws, the collector ends up disabled.
			DisableEventCollector();
			if (string.IsNullOrWhiteSpace(a_reason)) throw new ArgumentNullException(nameof(a_reason));
			if (a_collectorTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(a_collectorTimeout));
			if (m_collectorReasons == null)
				m_collectorReasons = new List<string>();
			// A repeated reason returns false without installing the filter, which stops the same
			// collect step from being started twice.
			if (m_collectorReasons.Contains(a_reason))
				return false;
			m_collectorFilter = a_collectorFilter ?? throw new ArgumentNullException(nameof(a_collectorFilter));
			m_collectorReasons.Add(a_reason);
			EventCollectorTimeout = a_collectorTimeout;
			var current = this;
			// Events already linked are re-checked with the new filter; if one already finishes
			// it, the collector is disabled at once and false is returned.
			while (current.NextCollectedEvent != null)
			{
				current = current.NextCollectedEvent;
				// Only the Finish flag matters here; already linked events stay in the chain
				// whatever the filter returns.
				if (m_collectorFilter(current).HasFlag(CollectorResult.Finish))
				{
					DisableEventCollector();
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Disables the event collector, for details see see <see cref="EnableEventCollector"/>.
		/// </summary>
		public void DisableEventCollector()
		{
			m_collectorFilter = null;
		}
		/// <summary>
		/// Collect another event, for details see  see <see cref="EnableEventCollector"/>.
		/// </summary>
		/// <param name="a_event">Potential event starting at <see cref="NextCollectedEvent"/>, null to ignore.</param>
		/// <returns><see cref="CollectorResult"/>.</returns>
		public CollectorResult TryCollectEvent(BSEvent a_event)
		{
			if (a_event == null) return CollectorResult.Ignore;
			// With no filter installed the result is Ignore, so the event is neither linked nor
			// finishes anything.
			var result = m_collectorFilter?.Invoke(a_event) ?? CollectorResult.Ignore;
			if (result != CollectorResult.Ignore)
			{
				if (result.HasFlag(CollectorResult.Collect))
				{
					// The event is appended at the tail, so the chain keeps arrival order; the
					// walk is linear in the chain length.
					var current = this;
					while (current.NextCollectedEvent != null)
						current = current.NextCollectedEvent;
					current.NextCollectedEvent = a_event;
				}
				// CollectAndFinish both links the event and disables the collector, so it is the
				// last event added for this reason.
				if (result.HasFlag(CollectorResult.Finish))
				{
					DisableEventCollector();
				}
			}
			return result;
		}


		#endregion
		#region object


		public override string ToString()
		{
			return $"BSEvent({Id},{Received},{Event?.GetType()},response={Response})";
		}


		#endregion
	}

	/// <summary>
	/// Generic <see cref="BSEvent"/> for the different event types like <see cref="BS.SubscriptionEvent"/> or <see cref="BS.ChannelHeartBeat"/>.
	/// </summary>
	/// <typeparam name="TEvent">Event type.</typeparam>
	internal sealed class BSEvent<TEvent> : BSEvent
			where TEvent : class
	{
		/// <summary>
		/// Get <see cref="BSEvent.Event"/> as <b>TEvent</b>.
		/// </summary>
		public new TEvent Event { get { return (TEvent)base.Event; } }


		/// <summary>
		/// Always initializes <see cref="BSEvent.Id"/> and <see cref="BSEvent.Received"/>.
		/// </summary>
		/// <param name="a_connection"><see cref="Connection"/>, not null.</param>
		public BSEvent(BSConnection a_connection) : base(a_connection) { }
	}
}
