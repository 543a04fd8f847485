/*
 * Process-wide singleton that creates and deletes named SipServer instances and owns the logging
 * setup they share. Its constructor builds one QueuedTaskScheduler and two queues on it, and
 * assigning m_commonScheduler is what lets the base FireCommonEvent run at all. Creating and
 * deleting run on the thread pool and report back through a caller-supplied callback.
 * FireCommonEvent invokes that callback directly on the worker thread rather than queuing it.
 * TryGenerateSipServer wraps creation in a blocking call. ReInitializeLogging rebuilds the logger
 * factory and pushes new loggers to every server and its clients.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Schedulers;
using CALBEREL.Atlas.SipB2Bua.Events;
using CALBEREL.Atlas.SipB2Bua.Server;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NReco.Logging.File;
using SIPSorcery.SIP;
using SIPSorcery.Sys;

namespace CALBEREL.Atlas.SipB2Bua
{
	/// <summary>
	/// SIP server (SIP.NET, sipsorcery/sipsorcery)
	/// </summary>
	public sealed class SipB2Bua : B2BuaCommons, IDisposable
	{
		/// <summary>
		/// Delegate for delivering log events
		/// </summary>
		/// <param name="a_level"></param>
		/// <param name="a_evt"></param>
		public delegate void DelegateLogEvent(EnumSipB2BuaLogLevel a_level, LogEventArgs a_evt);

		#region Logging
		/// <summary>
		/// When no logger is set, this falls back to a no-op logger, so log calls made before
		/// ReInitializeLogging are dropped instead of failing on null.
		/// </summary>
		private ILogger Logger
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
		#endregion

		#region Members & Properties
		// Singleton
		private static SipB2Bua m_sipB2Bua;

		/// <summary>
		/// Thread syncing
		/// </summary>
		private static readonly object m_syncRoot = new object();
		private ILogger m_logger;
		private QueuedTaskScheduler m_queuedTaskScheduler;
		private TaskScheduler m_logScheduler;

		/// <summary>
		/// Holding server generated
		/// Thread safe
		/// </summary>
		private readonly ConcurrentDictionary<string, SipServer> m_servers = new ConcurrentDictionary<string, SipServer>();
		private const string m_B2BuaStr = "B2Bua";
		private bool m_disposed;

		internal ILoggerFactory Logfactory;
		private int logIndex;
		private string currentLogFileName;
		#endregion

		/// <summary>
		/// default constructor
		/// </summary>
		private SipB2Bua()
		{
			// Allows at most one queued task at a time on the default pool. Both the log queue and
			// the common-event queue share this one slot, in the order set by their priorities.
			m_queuedTaskScheduler = new QueuedTaskScheduler(TaskScheduler.Default, 1);
			m_logScheduler = m_queuedTaskScheduler.ActivateNewQueue(priority: 2);
			m_commonScheduler = m_queuedTaskScheduler.ActivateNewQueue(priority: 1);
		}

		/// <summary>
		/// Singleton instance</br>
		/// Thread safe
		/// </summary>
		public static SipB2Bua Instance
		{
			get
			{
				// Double-checked locking: the outer test avoids taking the lock once the instance
				// exists, and the inner test stops two threads that both passed the outer test
				// from each creating an instance.
				if (m_sipB2Bua == null)
				{
					lock (m_syncRoot)
					{
						if (m_sipB2Bua == null)
						{
							m_sipB2Bua = new SipB2Bua();
						}
					}
				}

				return m_sipB2Bua;
			}
		}

		/// <summary>
		/// Logfactory stays null until this runs, and the SipCommons constructor reads it, so this
		/// must be called before any SipCommons-based object is created. A level of 6
		/// (LogLevel.None) or an empty file name selects the no-op factory.
		/// </summary>
		public void ReInitializeLogging(string a_fileName, int a_logLevel = 6)
		{
			try
			{
				lock (m_syncRoot)
				{
					Logfactory?.Dispose();
					Logger = null;
					Log.Logger = null;
					if (!string.IsNullOrEmpty(a_fileName) && a_logLevel != 6)
					{
						if (a_logLevel > 6 || a_logLevel < 0)
						{
							// Out-of-range levels fall back to 0 (Trace), the most verbose level.
							a_logLevel = 0;
						}

						// Calling again with the same name moves to a new file. For
						// "x_SipB2Bua_log" the first call writes "x_0_SipB2Bua_log" and the next
						// writes "x_1_SipB2Bua_log". For a name without the marker, "app" becomes
						// "app_0", then "app_1".
						if (a_fileName == currentLogFileName)
						{
							logIndex++;
						}
						else
						{
							currentLogFileName = a_fileName;
							logIndex = 0;
						}

						string fileName = a_fileName;
						if (a_fileName.Contains("_SipB2Bua_"))
						{
							fileName = a_fileName.Replace("_SipB2Bua_", $"_{logIndex}_SipB2Bua_");
						}
						else
						{
							fileName = $"{a_fileName}_{logIndex}";
						}

						Logfactory = new LoggerFactory(new[] { new FileLoggerProvider(fileName) }, new LoggerFilterOptions
						{ MinLevel = (LogLevel)a_logLevel });
					}
					else
					{
						Logfactory = new NullLoggerFactory();
					}

					// The new factory has to be assigned first, because each ReInitLogging call
					// reads SipB2Bua.Instance.Logfactory to create its logger.
					foreach (var client in m_servers)
					{
						client.Value.ReInitLogging("SipServer");
						foreach (var sipClient in client.Value.Clients)
						{
							sipClient.ReInitLogging("SipClient");
						}
					}

					Log.Logger = Logfactory.CreateLogger("SIPSorcery");
					Logger = Logfactory.CreateLogger("SipB2Bua");
				}
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Blocks for up to 20 seconds. On timeout it returns false with a timeout message. If the
		/// task throws before calling back (for example on a null argument), the error is only
		/// logged, and the method returns false with a null message.
		/// </summary>
		public bool TryGenerateSipServer(string a_name, IPEndPoint a_local, IPEndPoint a_remote, string a_sipDomain, int a_maxConcurrencyLevel, int a_keepAliveInterval, EnumSipProtocol a_sipProtocol, out SipServer a_server, out string a_msg)
		{
			SipServer server = null;
			var result = false;
			string msg = null;

			a_server = null;
			a_msg = null;

			var success = GenerateSipServer(new Action<B2BuaEventArgs>(a_args =>
			{
				try
				{
					// If the arguments are not GenerateSipServerEventArgs, the cast gives null,
					// and the NullReferenceException message becomes the returned message.
					var eventArgs = a_args as GenerateSipServerEventArgs;
					result = eventArgs.Generated;
					server = eventArgs.Server;
					msg = eventArgs.Message;
				}
				catch (Exception ex)
				{
					msg = ex.Message;
				}
			}),
			a_name,
			a_local,
			a_remote,
			a_sipDomain,
			a_maxConcurrencyLevel,
			a_keepAliveInterval,
			a_sipProtocol).Wait(TimeSpan.FromSeconds(20));

			if (success == false)
			{
				a_msg = "Timeout (20s)!";
				return result;
			}

			a_server = server;
			a_msg = msg;

			return result;
		}

		/// <param name="a_action">Must not be null</param>
		/// <param name="a_name">Must not be null or empty</param>
		/// <param name="a_local">Must not be null</param>
		/// <param name="a_remote">Must not be null</param>
		/// <param name="a_sipDomain">custom provided domain in registering</param>
		/// <param name="a_maxConcurrencyLevel">clustering in creation and lock capacity</param>
		/// <param name="a_keepAliveInterval">20.000 to 300.000 (20sec to 5min)</param>
		/// <param name="a_sipProtocol">sip protocol UDP / TCP / TLS</param>
		public Task GenerateSipServer(Action<B2BuaEventArgs> a_action, string a_name, IPEndPoint a_local, IPEndPoint a_remote, string a_sipDomain, int a_maxConcurrencyLevel, int a_keepAliveInterval, EnumSipProtocol a_sipProtocol)
		{
			// Only a null callback throws to the caller. The other argument checks run inside the
			// task, where a failure is logged and the callback is never called.
			if (a_action == null) { throw new ArgumentNullException($"{nameof(a_action)} may not be null!"); }

			return Task.Run(() =>
			{
				try
				{
					Logger.LogDebug("Start GenerateSipServer");
					string msg = "";
					SipServer sipServer = null;
					if (string.IsNullOrEmpty(a_name) || a_local == null || a_remote == null) { throw new ArgumentNullException($"{nameof(a_name)}, {nameof(a_local)}, {nameof(a_remote)} may not be null or empty!"); }

					// If the name is already taken, the existing server is passed back with a
					// "Name exists" message, and no new server is created.
					if (m_servers.TryGetValue(a_name, out sipServer))
					{
						msg = $"Name exists: {a_name}";
					}
					else
					{
						// Both TCP variants map to tcp, and any value not listed keeps the udp
						// default.
						SIPProtocolsEnum sipProtocol = SIPProtocolsEnum.udp;
						switch (a_sipProtocol)
						{
							case EnumSipProtocol.UDP: sipProtocol = SIPProtocolsEnum.udp; break;
							case EnumSipProtocol.TCPv6:
							case EnumSipProtocol.TCP: sipProtocol = SIPProtocolsEnum.tcp; break;
							case EnumSipProtocol.TLS: sipProtocol = SIPProtocolsEnum.tls; break;
						}

						sipServer = new SipServer(a_name, a_local, a_remote, a_sipDomain, a_maxConcurrencyLevel, a_keepAliveInterval, sipProtocol);
						m_servers.TryAdd(a_name, sipServer);

						FireCommonEvent(new GenerateSipServerEventArgs(m_B2BuaStr, true, sipServer, a_name, ""), a_action);
						return;
					}

					FireCommonEvent(new GenerateSipServerEventArgs(m_B2BuaStr, true, sipServer, a_name, msg), a_action);
				}
				catch (Exception ex)
				{
					Logger.LogError(Constants.StrException, ex);
				}
			});
		}

		/// <summary>
		/// Stop and delete Server by name with releasing all resources</br>
		/// Timeout (60sec)!!!
		/// </summary>
		/// <param name="a_action">Must not be null</param>
		/// <param name="a_name">Must not be null</param>
		public Task DeleteSipServer(Action<B2BuaEventArgs> a_action, string a_name)
		{
			if (a_action == null) { throw new ArgumentNullException($"{nameof(a_action)} may not be null!"); }
			if (string.IsNullOrEmpty(a_name)) { throw new ArgumentNullException($"{nameof(a_name)} may not be null or empty!"); }

			return Task.Run(() =>
			{
				try
				{
					// The name is removed before stopping, so it can be used again at once. Stop's
					// callback disposes the server only after taking m_syncRoot within
					// MonitorTimeOut (10 s), and the whole stop is waited on for up to 60 s.
					if (m_servers.TryRemove(a_name, out var sipServer))
					{
						sipServer.Stop(new Action<B2BuaEventArgs>(a_args =>
						{
							var taken = false;
							try
							{
								Monitor.TryEnter(m_syncRoot, Constants.MonitorTimeOut, ref taken);
								if (taken)
								{
									sipServer.Dispose();
									// The lock is released before the callback fires, so the
									// caller's code does not run while holding it. Resetting taken
									// keeps the finally block from releasing it a second time.
									Monitor.Exit(m_syncRoot);
									taken = false;

									FireCommonEvent(new DeleteSipServerEventArgs(m_B2BuaStr, true, a_name, ""), a_action);
								}
								else
								{
									throw new ApplicationException("The lock was not acquired.");
								}
							}
							catch (Exception ex)
							{
								Logger.LogError(Constants.StrException, ex);
								throw;
							}
							finally
							{
								if (taken)
								{
									Monitor.Exit(m_syncRoot);
								}
							}
						})).Wait(60000);
					}
					else
					{
						Logger.LogError("Server for name [{0}] not found!", a_name);
						// A missing name still calls the callback, with an error message, so
						// callers always hear back.
						FireCommonEvent(new DeleteSipServerEventArgs(m_B2BuaStr, true, a_name, $"Server for name [{a_name}] not found!"), a_action);
					}
				}
				catch (Exception ex)
				{
					Logger.LogError(Constants.StrException, ex);
				}
			});
		}

		#region IDisposable Support
		/// <summary>
		/// A second call does nothing. Disposing the scheduler ends the queued event and log
		/// processing.
		/// </summary>
		public void Dispose()
		{
			lock (m_syncRoot)
			{
				if (!m_disposed)
				{
					m_disposed = true;
					m_queuedTaskScheduler?.Dispose();
					Logfactory?.Dispose();
				}
			}
		}
		#endregion
	}
}
