using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.Telephony.PBX.Extensions;
using CALBEREL.Atlas.Telephony.PBX.Tasks;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
	internal abstract class BSHandler
	{
		protected readonly ITelTrace Trace;
		/// <summary>
		/// Stored as object so Interlocked.Exchange can swap it atomically, because that overload
		/// works on references and not on enums; every read casts it back.
		/// </summary>
		private object m_state = BSConnectionState.Disconnected;		// value is BSConnectionState
		/// <summary>
		/// State change notifications run through this queue, so handlers are raised one after
		/// another and in the order the changes happened.
		/// </summary>
		private readonly TelTaskQueue m_queueEvents = new TelTaskQueue();
		

		public BSHandler(BSConnection a_connection, ITelTrace a_trace = null, string a_traceClientId = "")
		{
			Connection = a_connection ?? throw new ArgumentNullException(nameof(a_connection));
			Trace = a_trace.Verify();
			// A null client id keeps the given trace without a prefix; an empty or blank id still
			// adds a prefix that holds only the object id.
			if (a_traceClientId != null)
			{
				if (!string.IsNullOrWhiteSpace(a_traceClientId))
					Trace = new TelTraceClient(Trace) { MessagePrefix = $"{this.ClassName()}({a_traceClientId},{Connection.ObjectIdFactory.NextId})." };
				else
					Trace = new TelTraceClient(Trace) { MessagePrefix = $"{this.ClassName()}({Connection.ObjectIdFactory.NextId})." };
			}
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
		/// Updates the <see cref="State"/>, raising <see cref="StateChanged"/> only if the value has changed.
		/// </summary>
		/// <param name="a_newState">New value for <see cref="State"/>.</param>
		protected void SetState(BSConnectionState a_newState)
		{
			// The exchange returns the previous value, so two racing callers with the same new
			// state raise at most one notification.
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
			// Returning false without throwing lets callers such as event decoding quietly drop
			// work while disconnected.
			if (State.IsConnected())
				return true;
			if (a_throw)
				throw new InvalidOperationException("BSHandler is disconnected");
			return false;
		}


		/// <summary>
		/// Creates a new connection instance according to the parameters.
		/// </summary>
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
		/// <exception cref="Exception">Exception from <see cref="M:System.Net.Http.HttpClient.SendAsync"/>.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="a_operation"/> is <b>null</b>.</exception>
		public abstract Task<bool> ExecuteAsync(BSOperation a_operation);
	}
}
