using System;
using System.Threading;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Telephony.PBX.Tasks
{
    /// <summary>An async lock: one holder at a time; LockAsync waits without blocking a thread.</summary>
    public sealed class TelAsyncLock : IDisposable
    {
        private readonly SemaphoreSlim m_semaphore = new SemaphoreSlim(1, 1);

        public async Task<IDisposable> LockAsync()
        {
            await m_semaphore.WaitAsync().ConfigureAwait(false);
            return new Releaser(m_semaphore);
        }

        /// <summary>Item2 false: not got within a_timeout (Item1 then releases nothing).</summary>
        public async Task<(IDisposable, bool)> LockAsync(TimeSpan a_timeout)
        {
            if (await m_semaphore.WaitAsync(a_timeout).ConfigureAwait(false))
                return (new Releaser(m_semaphore), true);
            return (new Releaser(null), false);
        }

        public void Dispose() => m_semaphore.Dispose();

        private sealed class Releaser : IDisposable
        {
            private SemaphoreSlim m_semaphore;
            public Releaser(SemaphoreSlim a_semaphore) { m_semaphore = a_semaphore; }
            public void Dispose()
            {
                try { Interlocked.Exchange(ref m_semaphore, null)?.Release(); }
                catch (ObjectDisposedException) { }
            }
        }
    }

    /// <summary>
    /// Waits until a condition on an object holds: a_check returns (done, result); Task completes with the
    /// result once done. The condition is checked at once (CheckResult) and then every 20 ms until disposed.
    /// </summary>
    public sealed class TelAwaitState<T, TResult> : IDisposable
    {
        private readonly T m_obj;
        private readonly Func<T, (bool done, TResult result)> m_check;
        private readonly TaskCompletionSource<TResult> m_tcs = new TaskCompletionSource<TResult>();
        private readonly Timer m_timer;

        public TelAwaitState(T a_obj, Func<T, (bool done, TResult result)> a_check)
        {
            m_obj = a_obj;
            m_check = a_check ?? throw new ArgumentNullException(nameof(a_check));
            m_timer = new Timer(_ => CheckResult(), null, 20, 20);
        }

        public Task<TResult> Task => m_tcs.Task;

        public bool CheckResult()
        {
            if (m_tcs.Task.IsCompleted)
                return true;
            try
            {
                var (done, result) = m_check(m_obj);
                if (done)
                    m_tcs.TrySetResult(result);
                return done;
            }
            catch (Exception ex)
            {
                m_tcs.TrySetException(ex);
                return true;
            }
        }

        public void Dispose()
        {
            m_timer.Dispose();
            m_tcs.TrySetCanceled();
        }
    }
}

namespace CALBEREL.Atlas.Telephony.PBX.Tasks.Extensions
{
    public static class TaskExtensions
    {
        public static Task GetTaskOrCompleted(this Task a_task) => a_task ?? System.Threading.Tasks.Task.CompletedTask;
    }
}
