/*
 * Runs work on dedicated background threads, with a queue on top that keeps requests in order.
 * TelThreadPool keeps one work queue under one lock. Start creates the minimum number of threads,
 * Enqueue adds work and grows the pool only when no thread is idle, each worker waits on the
 * monitor for work or a stop, and StopAndWait clears the running flag so workers empty the queue
 * and exit. TelThreadPoolQueue gives its requests to such a pool one at a time and posts itself
 * again after each, so they run in order although the pool has many threads. Start must come
 * first, since Enqueue drops work while the pool is not running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace CALBEREL.Atlas.Telephony
{
    /// <summary>Worker threads of their own (named after the pool): at least a_minThreads, more up to a_maxThreads while work waits.</summary>
    public class TelThreadPool
    {
        private readonly object m_lock = new object();
        private readonly Queue<Action> m_work = new Queue<Action>();
        private readonly List<Thread> m_threads = new List<Thread>();
        private readonly int m_minThreads, m_maxThreads;
        private readonly ITelTrace m_trace;
        /// <summary>
        /// Number of workers blocked in Monitor.Wait; Enqueue reads it to decide whether another
        /// thread is needed.
        /// </summary>
        private int m_idle;
        private bool m_running;

        public TelThreadPool(int a_minThreads, int a_maxThreads, string a_name, ITelTrace a_trace = null)
        {
            // Clamped so there is at least one thread and the maximum never falls below the
            // minimum; e.g. (0, 0) becomes 1 and 1, and (4, 2) becomes 4 and 4.
            m_minThreads = Math.Max(1, a_minThreads);
            m_maxThreads = Math.Max(m_minThreads, a_maxThreads);
            Name = a_name;
            m_trace = a_trace;
        }

        public string Name { get; }

        public void Start()
        {
            lock (m_lock)
            {
                if (m_running) return;
                m_running = true;
                while (m_threads.Count < m_minThreads) AddThread();
            }
        }

        /// <summary>Lets the work already queued run, then ends the threads; false if they did not end within a_timeoutMs.</summary>
        public bool StopAndWait(int a_timeoutMs)
        {
            Thread[] threads;
            lock (m_lock)
            {
                m_running = false;
                threads = m_threads.ToArray();
                // Wakes every waiting worker so each one sees m_running false. Workers check the
                // flag only when the queue is empty, so items already queued still run first.
                Monitor.PulseAll(m_lock);
            }
            var until = DateTime.UtcNow.AddMilliseconds(a_timeoutMs);
            foreach (var t in threads)
            {
                // A worker that calls StopAndWait would wait for itself forever, so it is skipped.
                if (t == Thread.CurrentThread) continue;
                // All joins share one deadline: each thread gets only the time left, and the first
                // thread that does not end in time makes the result false.
                var left = until - DateTime.UtcNow;
                if (left < TimeSpan.Zero || !t.Join(left)) return false;
            }
            return true;
        }

        internal void Enqueue(Action a_work)
        {
            lock (m_lock)
            {
                // Work posted before Start or after StopAndWait is dropped without notice.
                if (!m_running) return;
                m_work.Enqueue(a_work);
                // A thread is added only when none is idle and the count is below m_maxThreads;
                // threads above the minimum stay until the pool stops.
                if (m_idle == 0 && m_threads.Count < m_maxThreads) AddThread();
                // Pulse wakes one waiting worker for the one new item.
                Monitor.Pulse(m_lock);
            }
        }

        private void AddThread()
        {
            // Background threads do not keep the process alive; each name is the pool name plus
            // the index at creation, e.g. "Pool#0".
            var t = new Thread(Work) { IsBackground = true, Name = Name + "#" + m_threads.Count };
            m_threads.Add(t);
            t.Start();
        }

        private void Work()
        {
            while (true)
            {
                Action work;
                lock (m_lock)
                {
                    while (m_work.Count == 0)
                    {
                        // A worker exits only when the queue is empty and the pool is stopped, and
                        // it removes itself from the list under the lock.
                        if (!m_running) { m_threads.Remove(Thread.CurrentThread); return; }
                        m_idle++;
                        Monitor.Wait(m_lock);
                        m_idle--;
                    }
                    work = m_work.Dequeue();
                }
                // The work runs outside the lock so Enqueue and the other workers are not blocked;
                // an exception is traced at Error and the worker carries on.
                try { work(); }
                catch (Exception ex) { m_trace?.Write(TraceLevel.Error, Name, ex.ToString()); }
            }
        }
    }

    /// <summary>Requests run on a TelThreadPool one after another, in the order posted.</summary>
    public class TelThreadPoolQueue
    {
        private readonly object m_lock = new object();
        private readonly Queue<(Action<object, DateTime> callback, object state, DateTime enqueued)> m_requests = new Queue<(Action<object, DateTime>, object, DateTime)>();
        private readonly TelThreadPool m_pool;
        /// <summary>
        /// True while a RunNext is posted or running, so at most one request of this queue is in
        /// the pool at a time.
        /// </summary>
        private bool m_busy;

        public TelThreadPoolQueue(TelThreadPool a_pool) { m_pool = a_pool; }

        /// <summary>Queues a_callback(a_state, time posted).</summary>
        public void PostRequest(Action<object, DateTime> a_callback, object a_state)
        {
            lock (m_lock)
            {
                m_requests.Enqueue((a_callback, a_state, DateTime.UtcNow));
                // While busy, the running RunNext picks this request up; only the first request
                // into an idle queue posts to the pool.
                if (m_busy) return;
                m_busy = true;
            }
            m_pool.Enqueue(RunNext);
        }

        private void RunNext()
        {
            (Action<object, DateTime> callback, object state, DateTime enqueued) request;
            lock (m_lock) request = m_requests.Dequeue();
            // The callback receives the UTC time at which the request was posted.
            try { request.callback(request.state, request.enqueued); }
            finally
            {
                bool more;
                // m_busy is set from the remaining count under the same lock that PostRequest
                // checks. A request posted now is therefore either seen here or posts itself.
                // Because this runs in finally, the chain goes on even when the callback throws;
                // the exception then reaches the pool worker's trace.
                lock (m_lock) more = m_busy = m_requests.Count > 0;
                if (more) m_pool.Enqueue(RunNext);
            }
        }
    }
}
