/*
 * Base for SIP endpoints. It holds a logger taken from the SipB2Bua factory, a keep-alive interval
 * clamped to 20–300 s, Started/Connected flags that log when they change, a static sequence
 * counter, and a CSeq-keyed table of pending requests. AddRequestToInvokeList stores a request and
 * starts its timer. RemoveRequestFromInvokeList stops and disposes that timer. If the timer fires
 * first, the SequenceInfo raises TimeOut with itself.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using CALBEREL.Atlas.SipB2Bua.Client;
using CALBEREL.Atlas.SipB2Bua.Events;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SIPSorcery.SIP;
using Timer = System.Timers.Timer;

namespace CALBEREL.Atlas.SipB2Bua
{
	public class SipCommons : B2BuaCommons
	{
		#region Logging
		internal ILogger Logger
		{
			get
			{
				if (m_logger == null)
				{
					m_logger = new NullLoggerFactory().CreateLogger("SipB2Bua");
				}

				return m_logger;
			}

			set => m_logger = value;
		}

		private ILogger m_logger;
		#endregion

		public delegate void B2BuaConnectionStateDelegate(ConnectionStateEventArgs a_eventArgs);
		/// <summary>
		/// Signature of SequenceInfo.TimeOut; the handler receives the request that timed out.
		/// </summary>
		protected delegate void delegateTimeOut(SequenceInfo a_sequenceInfo);

		#region Members & Properties
		/// <summary>
		/// Thread syncing
		/// </summary>
		protected readonly object m_syncRoot = new object();

		/// <summary>
		/// SIP signalling TaskScheduler
		/// </summary>
		protected TaskScheduler m_signallingSchedular;

		/// <summary>
		/// Pending requests by CSeq.</br>
		/// Thread safe
		/// </summary>
		protected readonly ConcurrentDictionary<int, SequenceInfo> m_invokeList = new ConcurrentDictionary<int, SequenceInfo>();

		private int m_keepAliveTimerInterval;

		private bool m_started;

		private bool m_connected;

		/// <summary>
		/// KeepAliveInterval in milliseconds</br>
		/// min/max: 20000/300000
		/// </summary>
		public int KeepAliveInterval
		{
			get { return m_keepAliveTimerInterval; }
			set
			{
				// Values are clamped rather than rejected: 5000 becomes 20000, and 600000 becomes
				// 300000.
				if (value < 20000)
				{
					m_keepAliveTimerInterval = 20000;
				}
				else if (value > 300000)
				{
					m_keepAliveTimerInterval = 300000;
				}
				else { m_keepAliveTimerInterval = value; }
			}
		}

		public bool Started
		{
			get { return m_started; }
			protected set
			{
				if (m_started != value)
				{
					Logger.LogInformation("Started state change old[{0}] new[{1}]", m_started, value);
				}
				m_started = value;
			}
		}

		public bool Connected
		{
			get { return m_connected; }
			protected set
			{
				if (m_connected != value)
				{
					Logger.LogInformation("Connected state change old[{0}] new[{1}]", m_connected, value);
				}
				m_connected = value;
			}
		}
		#endregion

		public SipCommons(int a_keepAliveInterval, string a_loggerCategory)
		{
			KeepAliveInterval = a_keepAliveInterval;
			m_started = false;
			m_connected = false;

			// Needs SipB2Bua.Instance.Logfactory to be set already; see ReInitializeLogging.
			ReInitLogging(a_loggerCategory);
		}

		protected static int m_sequenceNo = 1;

		/// <summary>
		/// Next Sequence no
		/// </summary>
		protected static int NextSequenceNo
		{
			// Static, so the counter is shared by every instance. It increments before returning,
			// so values run from 2 to 10001. After 10001, the next call resets to 1 and returns 2.
			get
			{
				if (m_sequenceNo > 10000)
				{
					m_sequenceNo = 1;
				}

				m_sequenceNo++;
				return m_sequenceNo;
			}
		}

		internal void ReInitLogging(string a_loggerCategory)
		{
			Logger = SipB2Bua.Instance.Logfactory.CreateLogger(a_loggerCategory);
		}

		/// <summary>
		/// Add request to invoked list
		/// </summary>
		/// <param name="a_info"></param>
		protected void AddRequestToInvokeList(SequenceInfo a_info)
		{
			if (a_info == null) { return; }

			// Keyed by the request's CSeq. For a duplicate CSeq the existing entry stays, and the
			// new info's timer is never started.
			if (m_invokeList.TryAdd(a_info.Request.Header.CSeq, a_info))
			{
				a_info.StartSequence();
			}
		}

		/// <summary>
		/// Remove and dispose
		/// </summary>
		/// <param name="a_cSeq"></param>
		protected void RemoveRequestFromInvokeList(int a_cSeq)
		{
			// An unknown CSeq does nothing.
			if (m_invokeList.TryRemove(a_cSeq, out var sequenceInfo))
			{
				sequenceInfo.StopSequence();
				sequenceInfo.Dispose();
			}
		}


		/// <summary>
		/// helper class for sequenceInfos
		/// stores request, timer and tag
		/// </summary>
		protected sealed class SequenceInfo : IDisposable
		{
			public SIPRequest Request { get; private set; }

			public object Tag { get; private set; }

			/// <param name="a_request"></param>
			/// <param name="a_tag"></param>
			/// <param name="a_timeout">default 1000ms</param>
			public SequenceInfo(SIPRequest a_request, object a_tag = null, int a_timeout = 1000)
			{
				Request = a_request;
				Tag = a_tag;
				// The timer fires once per start even with auto-reset, because OnTimerElapsed
				// stops it before raising TimeOut.
				m_Timer = new Timer(a_timeout);
			}

			public event delegateTimeOut TimeOut;

			public void StartSequence()
			{
				// The Enabled check keeps the handler from being attached twice when the sequence
				// is started again.
				if (!m_Timer.Enabled)
				{
					m_Timer.Elapsed += OnTimerElapsed;
					m_Timer.Start();
				}
			}

			public void StopSequence()
			{
				if (m_Timer.Enabled)
				{
					m_Timer.Stop();
					m_Timer.Elapsed -= OnTimerElapsed;
				}
			}

			private void OnTimerElapsed(object a_sender, System.Timers.ElapsedEventArgs a_e)
			{
				// Stopping first detaches the handler, so TimeOut is raised at most once per
				// start.
				StopSequence();
				TimeOut?.Invoke(this);
			}

			#region Dispose 
			private bool m_disposed;
			private Timer m_Timer;

			public void Dispose()
			{
				// Repeated Dispose calls dispose the timer only once.
				if (!m_disposed)
				{
					m_disposed = true;
					m_Timer?.Dispose();
				}

				GC.SuppressFinalize(this);
			}
			#endregion
		}
	}
}
