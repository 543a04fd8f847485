using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Common
{
	/// <summary>
	/// Tracks pending jobs by id. Each job is removed exactly once, by whichever comes first: its
	/// timeout timer or FinishJob. Callbacks run on the thread pool.
	/// </summary>
	internal class AsyncJob
	{
		
		/// <summary>
		/// Used as TaskCompletionSource
		/// </summary>
		private class JobCompletionSource : TaskCompletionSource<AsyncJobResultEventArgs>
		{
			public readonly Action<AsyncJobResultEventArgs> Callback;
			/// <summary>
			/// The Task completes with the result on success, and otherwise faults with an
			/// ApplicationException carrying ErrorMsg.
			/// </summary>
			public JobCompletionSource() : base()
			{
				Callback = result =>
				{
					if (result.Success)
					{
						TrySetResult(result);
					}
					else
					{
						TrySetException(new ApplicationException(result.ErrorMsg));
					}
				};
			}
		}

		private TimeSpan m_jobTimeout;
		private ConcurrentDictionary<Guid, Tuple<Timer, Action<AsyncJobResultEventArgs>>> m_jobs;

		private object m_syncRoot = new object();

		public AsyncJob(TimeSpan a_jobTimeout)
		{
			m_jobTimeout = a_jobTimeout;
			m_jobs = new ConcurrentDictionary<Guid, Tuple<Timer, Action<AsyncJobResultEventArgs>>>();
		}

		/// <summary>
		/// Adds an async job.
		/// If the job is not finished within the specified timeout,
		/// the job's callback is invoked with a failed "Timeout!" result.
		/// JobId is the uniqueId of the job! Also, it needs to be set in the SendCommand.
		/// </summary>
		/// <param name="a_jobId">the id of the job. Must be set in the SendCommand also.</param>
		public Task AddJob(Guid a_jobId)
		{

			lock (m_syncRoot)
			{

				var timer = new Timer((a_obj) =>
				{

					try
					{
						lock (m_syncRoot)
						{
							Tuple<Timer, Action<AsyncJobResultEventArgs>> tmp;
							// TryRemove under the lock decides the race with FinishJob, so only
							// one side runs the callback.
							if (m_jobs.TryRemove(a_jobId, out tmp))
							{
								tmp.Item1.Dispose();
								if (tmp.Item2 != null)
								{
									Task.Run(() =>
									{
										tmp.Item2(new AsyncJobResultEventArgs(a_jobId, false, "Timeout!"));
									});
								}
							}
						}
					}
					catch
					{
						throw;
					}

				}, null, m_jobTimeout, TimeSpan.FromMilliseconds(-1));

				var source = new JobCompletionSource();
				// If a_jobId is already registered, TryAdd fails and the new timer stays
				// unregistered. When it fires it finds nothing to remove, and the returned Task
				// never completes.
				m_jobs.TryAdd(a_jobId, new Tuple<Timer, Action<AsyncJobResultEventArgs>>(timer, source.Callback));

				return source.Task;
			}
		}

		public void AddJob(Guid a_jobId, Action<AsyncJobResultEventArgs> a_jobCallback)
		{

			lock (m_syncRoot)
			{

				var timer = new Timer((a_obj) =>
				{
					try
					{
						lock (m_syncRoot)
						{
							Tuple<Timer, Action<AsyncJobResultEventArgs>> tmp;
							if (m_jobs.TryRemove(a_jobId, out tmp))
							{
								tmp.Item1.Dispose();
								if (tmp.Item2 != null)
								{
									Task.Run(() =>
									{
										tmp.Item2(new AsyncJobResultEventArgs(a_jobId, false, "Timeout!"));
									});
								}
							}
						}
					}
					catch
					{
						throw;
					}

				}, null, m_jobTimeout, TimeSpan.FromMilliseconds(-1));

				m_jobs.TryAdd(a_jobId, new Tuple<Timer, Action<AsyncJobResultEventArgs>>(timer, a_jobCallback));
			}
		}

		/// <summary>
		/// Finishes a job with the given result.
		/// This invokes the job's callback.
		/// </summary>
		/// <param name="a_args"></param>
		public void FinishJob(AsyncJobResultEventArgs a_args)
		{
			
			Tuple<Timer, Action<AsyncJobResultEventArgs>> tmp;

			lock (m_syncRoot)
			{

				// An unknown or already finished id is ignored.
				if (m_jobs.TryRemove(a_args.JobId, out tmp))
				{
					tmp.Item1.Dispose();
					if (tmp.Item2 != null)
					{
						Task.Run(() =>
						{
							tmp.Item2(a_args);
						});
					}
				}

			}
		}

		public void RemoveJob(Guid a_jobId)
		{
			lock (m_syncRoot)
			{
				Tuple<Timer, Action<AsyncJobResultEventArgs>> tmp;
				// The job is removed without disposing its timer and without invoking its
				// callback, so the timer fires later and does nothing.
				m_jobs.TryRemove(a_jobId, out tmp);
			}
		}

		public void Reset()
		{
			lock (m_syncRoot)
			{
				// Clears all jobs, disposing their timers and invoking each callback with a
				// failed result, so awaiting tasks complete.
				foreach (var key in m_jobs.Keys)
				{
					Tuple<Timer, Action<AsyncJobResultEventArgs>> tmp;
					if (m_jobs.TryRemove(key, out tmp))
					{
						tmp.Item1.Dispose();
						if (tmp.Item2 != null)
						{
							var jobId = key;
							Task.Run(() =>
							{
								tmp.Item2(new AsyncJobResultEventArgs(jobId, false, "Reset!"));
							});
						}
					}
				}
			}
		}
	}
}
