// Stand-in for QueuedTaskScheduler (System.Threading.Tasks.Schedulers), which no registry here serves.
// Written from its callers: priority queues (lower number first) that run on a target scheduler with
// a bounded number of tasks at a time.
using System.Collections.Generic;
using System.Linq;

namespace System.Threading.Tasks.Schedulers
{
    /// <summary>
    /// Sends tasks through priority queues, lower number first and earlier-made queues first on
    /// ties, and runs them on the target scheduler with at most the set number running at once.
    /// Each queue is a scheduler that holds its tasks in order. When a task is queued, or when a
    /// running task ends, the code takes the head of the first queue that has work. Tasks given
    /// straight to this scheduler go to a priority-0 queue that is made on first use. After
    /// Dispose, pending tasks are dropped and new ones throw.
    /// </summary>
    public sealed class QueuedTaskScheduler : TaskScheduler, IDisposable
    {
        private readonly object m_lock = new object();
        private readonly List<QueuedTaskSchedulerQueue> m_queues = new List<QueuedTaskSchedulerQueue>();
        private readonly TaskScheduler m_target;
        private readonly int m_maxConcurrency;
        private int m_running;
        private bool m_disposed;

        public QueuedTaskScheduler(TaskScheduler a_target, int a_maxConcurrencyLevel)
        {
            m_target = a_target ?? throw new ArgumentNullException(nameof(a_target));
            m_maxConcurrency = a_maxConcurrencyLevel > 0 ? a_maxConcurrencyLevel : Environment.ProcessorCount;
        }

        public override int MaximumConcurrencyLevel => m_maxConcurrency;

        public TaskScheduler ActivateNewQueue(int priority) => ActivateNewQueue(priority, null, null, null);

        /// <summary>A queue whose callbacks are told (with a_state) when a task is queued and when it is done.</summary>
        public TaskScheduler ActivateNewQueue(int priority, object a_state, Action<object> a_onEnqueued, Action<object> a_onDone)
        {
            var queue = new QueuedTaskSchedulerQueue(this, priority, a_state, a_onEnqueued, a_onDone);
            lock (m_lock)
            {
                m_queues.Add(queue);
                // Stable sort: earlier queues of the same priority stay first.
                var sorted = m_queues.OrderBy(q => q.Priority).ToList();
                m_queues.Clear();
                m_queues.AddRange(sorted);
            }
            return queue;
        }

        internal void Enqueue(QueuedTaskSchedulerQueue a_queue, Task a_task)
        {
            lock (m_lock)
            {
                if (m_disposed) { throw new ObjectDisposedException(nameof(QueuedTaskScheduler)); }
                a_queue.Pending.Enqueue(a_task);
            }
            a_queue.OnEnqueued?.Invoke(a_queue.State);
            Dispatch();
        }

        private void Dispatch()
        {
            while (true)
            {
                QueuedTaskSchedulerQueue queue = null;
                Task task = null;
                lock (m_lock)
                {
                    if (m_disposed || m_running >= m_maxConcurrency) { return; }
                    queue = m_queues.FirstOrDefault(q => q.Pending.Count > 0);
                    if (queue == null) { return; }
                    task = queue.Pending.Dequeue();
                    m_running++;
                }
                Task.Factory.StartNew(() =>
                {
                    try { queue.Run(task); }
                    finally
                    {
                        lock (m_lock) { m_running--; }
                        queue.OnDone?.Invoke(queue.State);
                        Dispatch();
                    }
                }, CancellationToken.None, TaskCreationOptions.DenyChildAttach, m_target);
            }
        }

        protected override void QueueTask(Task task) => Enqueue(ActivateDefault(), task);

        private QueuedTaskSchedulerQueue m_default;
        private QueuedTaskSchedulerQueue ActivateDefault()
        {
            lock (m_lock)
            {
                return m_default ?? (m_default = (QueuedTaskSchedulerQueue)ActivateNewQueue(0));
            }
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (m_lock) { return m_queues.SelectMany(q => q.Pending).ToList(); }
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                m_disposed = true;
                foreach (var q in m_queues) { q.Pending.Clear(); }
            }
        }

        internal sealed class QueuedTaskSchedulerQueue : TaskScheduler
        {
            private readonly QueuedTaskScheduler m_owner;
            internal readonly Queue<Task> Pending = new Queue<Task>();
            internal int Priority { get; }
            internal object State { get; }
            internal Action<object> OnEnqueued { get; }
            internal Action<object> OnDone { get; }

            internal QueuedTaskSchedulerQueue(QueuedTaskScheduler a_owner, int a_priority, object a_state, Action<object> a_onEnqueued, Action<object> a_onDone)
            {
                m_owner = a_owner; Priority = a_priority; State = a_state; OnEnqueued = a_onEnqueued; OnDone = a_onDone;
            }

            public override int MaximumConcurrencyLevel => m_owner.MaximumConcurrencyLevel;
            internal void Run(Task a_task) => TryExecuteTask(a_task);
            protected override void QueueTask(Task task) => m_owner.Enqueue(this, task);
            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;
            protected override IEnumerable<Task> GetScheduledTasks() { lock (m_owner.m_lock) { return Pending.ToList(); } }
        }
    }
}
