/*
 * Provides two prioritized task schedulers over a shared queued scheduler created with a
 * concurrency level of 8, plus coarse timeouts returned as tasks. Timeout rounds each deadline to
 * a one-second slot and stores its completion source in a sorted map keyed by slot time. It starts
 * a long-running checker when the map was empty; the checker polls every 50 ms, completes due
 * slots, and returns once the map is empty. A second map tracks cancellation tokens so a single
 * callback per token can cancel all its entries. ShutdownTimeout stops the checker, which then
 * faults every pending timeout, and makes later Timeout calls fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Schedulers;

namespace CALBEREL.Atlas.Federation
{
  internal class FederationTaskScheduler
  {
    public static FederationTaskScheduler Instance = new FederationTaskScheduler();

    /// <summary>
    /// All slot indices count whole slots from this fixed UTC instant, so a deadline at or before
    /// it gives index 0 or less.
    /// </summary>
    private static readonly DateTime BaseTime = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly TimeSpan SlotDuration = TimeSpan.FromMilliseconds(1000);
    private static readonly TimeSpan CheckTimeIntervall = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Half a slot of rounding plus one polling interval: 500 + 50 = 550 ms, about the most a
    /// Median timeout can be off from its target, ignoring thread scheduling.
    /// </summary>
    internal static readonly TimeSpan TimeoutAccuracy = TimeSpan.FromMilliseconds((SlotDuration.TotalMilliseconds / 2) + CheckTimeIntervall.TotalMilliseconds);
    private static readonly Exception s_shutdownException = new ApplicationException("Timeout aborted because of shutdown called.");

    QueuedTaskScheduler m_queuedScheduler;
    TaskScheduler m_highScheduler;
    TaskScheduler m_lowScheduler;

    readonly object m_timerLock = new object();
    /// <summary>
    /// Maps each slot trigger time to all entries that share it; it is sorted so the checker only
    /// has to inspect the earliest key.
    /// </summary>
    readonly SortedList<DateTime, List<TimeoutEntry>> m_timeoutEntries = new SortedList<DateTime, List<TimeoutEntry>>();
    /// <summary>
    /// Holds, per token, the entries still waiting. The same set object is the state passed to that
    /// token's cancellation callback.
    /// </summary>
    readonly Dictionary<CancellationToken, HashSet<TimeoutEntry>> m_cancellationTokenToTimeoutEntries = new Dictionary<CancellationToken, HashSet<TimeoutEntry>>();
    ManualResetEvent m_shutdownEvent;
    bool m_shutdown;

    private FederationTaskScheduler()
    {
      m_queuedScheduler = new QueuedTaskScheduler(TaskScheduler.Default, 8);
      // Queue priority 0 backs HighPrio and priority 1 backs LowPrio. The callbacks keep
      // performance counters of queued tasks by adding 1 on enqueue and -1 when a task is done.
      m_highScheduler = m_queuedScheduler.ActivateNewQueue(0, null, OnHighPrioTaskEnqued,  OnHighPrioTaskDone);
      m_lowScheduler = m_queuedScheduler.ActivateNewQueue(1, null, OnLowPrioTaskEnqued, OnLowPrioTaskDone);
    }

    internal TaskScheduler HighPrio { get { return m_highScheduler; } }

    internal TaskScheduler LowPrio { get { return m_lowScheduler; } }

    private static void OnHighPrioTaskEnqued(object a_object)
    {
      PerformanceCounterServices.Instance.IncHighPriorityTasks(1);
    }

    private static void OnHighPrioTaskDone(object a_object)
    {
      PerformanceCounterServices.Instance.IncHighPriorityTasks(-1);
    }

    private static void OnLowPrioTaskEnqued(object a_object)
    {
      PerformanceCounterServices.Instance.IncLowPriorityTasks(1);
    }

    private static void OnLowPrioTaskDone(object a_object)
    {
      PerformanceCounterServices.Instance.IncLowPriorityTasks(-1);
    }

    internal enum TimeoutAccuracyMode { Median, NotAfter, NotBefore }

    internal void ShutdownTimeout()
    {
      lock (m_timerLock)
      {
        if (m_shutdown)
          return;

        m_shutdown = true;
        // The event exists only after the first Timeout call. While it is still null, no checker
        // has been started, and the flag alone makes later calls fail.
        m_shutdownEvent?.Set();
      }
    }

    internal Task Timeout(TimeSpan a_timeout, TimeoutAccuracyMode a_mode)
    {
      return Timeout(a_timeout, a_mode, CancellationToken.None);
    }

    internal Task Timeout(TimeSpan a_timeout, TimeoutAccuracyMode a_mode, CancellationToken a_cancellationToken)
    {
      if (a_cancellationToken.IsCancellationRequested)
      {
        // An already cancelled token yields a cancelled task without touching either map.
        return Task.FromCanceled(a_cancellationToken);
      }

      int slotIndex;
      switch (a_mode)
      {
        case TimeoutAccuracyMode.NotAfter:
          // Example with a target 12 345 ms after the base: (12 345 - 50) / 1000 = 12.295,
          // truncated to slot 12 with a trigger at 12 000 ms. With up to 50 ms of polling lag, it
          // fires no later than the target.
          slotIndex = (int)Math.Truncate((((DateTime.UtcNow + a_timeout) - CheckTimeIntervall) - BaseTime).TotalMilliseconds / SlotDuration.TotalMilliseconds);
          break;
        case TimeoutAccuracyMode.NotBefore:
          // Same target: truncate(12.345) + 1 = 13, so the trigger is at 13 000 ms. This is always
          // after the target and up to one slot late.
          slotIndex = (int)Math.Truncate(((DateTime.UtcNow + a_timeout) - BaseTime).TotalMilliseconds / SlotDuration.TotalMilliseconds) + 1;
          break;
        default:
          // Same target: Math.Round(12.345) = 12. Math.Round rounds exact halves to even, so 12.5
          // also gives 12.
          slotIndex = (int)Math.Round(((DateTime.UtcNow + a_timeout) - BaseTime).TotalMilliseconds / SlotDuration.TotalMilliseconds);
          break;
      }

      // Deadlines at or before the base time complete immediately.
      if (slotIndex <= 0)
        return Task.CompletedTask;

      TimeoutEntry timeoutEntry = new TimeoutEntry
      {
        TriggerTime = BaseTime + TimeSpan.FromMilliseconds(slotIndex * SlotDuration.TotalMilliseconds),
        CancellationToken = a_cancellationToken,
        CompletionSource = new TaskCompletionSource<bool>(),
      };

      HashSet<TimeoutEntry> cancellationEntries = null;
      bool createCancellationCallback = false;

      lock (m_timerLock)
      {
        if (m_shutdown)
          return Task.FromException(s_shutdownException);

        m_shutdownEvent = m_shutdownEvent ?? new ManualResetEvent(false);

        // The checker returns when it finds the map empty, so a new one is started whenever an
        // entry is added to an empty map. Doing this under the lock keeps the emptiness check and
        // the insertion consistent.
        if (m_timeoutEntries.Count == 0)
          Task.Factory.StartNew(CheckForTimeouts, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        List<TimeoutEntry> timeoutEntries;
        if (m_timeoutEntries.TryGetValue(timeoutEntry.TriggerTime, out timeoutEntries))
          timeoutEntries.Add(timeoutEntry);
        else
        {
          timeoutEntries = new List<TimeoutEntry> { timeoutEntry };
          m_timeoutEntries.Add(timeoutEntry.TriggerTime, timeoutEntries);
        }

        // Entries without a token need no cancellation tracking.
        if (a_cancellationToken != CancellationToken.None)
        {
          if (m_cancellationTokenToTimeoutEntries.TryGetValue(a_cancellationToken, out cancellationEntries))
          {
            cancellationEntries.Add(timeoutEntry);
          }
          else
          {
            cancellationEntries = new HashSet<TimeoutEntry> { timeoutEntry };
            // Only the first entry for a token registers a callback. Later entries join its set
            // and are cancelled by that same callback.
            createCancellationCallback = true;
            m_cancellationTokenToTimeoutEntries.Add(a_cancellationToken, cancellationEntries);
          }
        }
      }

      // Do not call 'Register' in lock region, because this can cause a deadlock.
      if (createCancellationCallback)
      {
        a_cancellationToken.Register(a_obj =>
        {
          HashSet<TimeoutEntry> entries = a_obj as HashSet<TimeoutEntry>;
          if (entries == null)
            return;

          lock (m_timerLock)
          {
            // An empty set means the checker already completed and unlinked every entry of this
            // token and removed its key. A newer set with its own callback may now own that key,
            // and returning here leaves it intact.
            if (entries.Count == 0)
              return;

            foreach (TimeoutEntry entry in entries)
            {
              // TrySetCanceled ignores entries already completed. Cancelled entries stay in the
              // slot map, and their later TrySetResult does nothing.
              entry.CompletionSource.TrySetCanceled(entry.CancellationToken);
            }
            
            // All timeouts which are relevant with this cancellation token are canceled.
            // This is ensured by the condition "entries.Count == 0" above.
            m_cancellationTokenToTimeoutEntries.Remove(entries.First().CancellationToken);
          }
        }, cancellationEntries);
      }

      return timeoutEntry.CompletionSource.Task;
    }

    private void CheckForTimeouts()
    {
      KeyValuePair<DateTime, List<TimeoutEntry>> item;
      bool due;

      // Runs until the map empties, which returns, or until shutdown sets the event. The wait on
      // the event also serves as the 50 ms polling delay.
      do
      {
        lock (m_timerLock)
        {
          if (m_timeoutEntries.Count == 0)
            return;

          // This is the earliest slot, since the SortedList is ordered by trigger time.
          item = m_timeoutEntries.First();

          // A slot is due only once its time has passed, so an entry fires up to one polling
          // interval late.
          due = item.Key < DateTime.UtcNow;
          if (due)
            m_timeoutEntries.Remove(item.Key);
        }

        if (due)
        {
          foreach (TimeoutEntry timeoutEntry in item.Value)
          {
            lock (m_timerLock)
            {
              // Completing and unlinking each entry under the lock keeps it in step with the
              // cancellation callback, which reads the same sets.
              timeoutEntry.CompletionSource.TrySetResult(true);

              HashSet<TimeoutEntry> timeoutEntries;
              if (m_cancellationTokenToTimeoutEntries.TryGetValue(timeoutEntry.CancellationToken, out timeoutEntries))
              {
                timeoutEntries.Remove(timeoutEntry);
                // Dropping the token's key once its set is empty lets a later Timeout with that
                // token register a fresh callback.
                if (timeoutEntries.Count == 0)
                  m_cancellationTokenToTimeoutEntries.Remove(timeoutEntry.CancellationToken);
              }
            }
          }
        }
      } while (!m_shutdownEvent.WaitOne(CheckTimeIntervall));

      // After shutdown, every entry still pending in the slot map or in a token's set fails with
      // the shared shutdown exception. TrySetException skips entries that are already completed.
      lock (m_timerLock)
      {
        foreach (List<TimeoutEntry> pendingEntries in m_timeoutEntries.Values)
        {
          foreach (TimeoutEntry timeoutEntry in pendingEntries)
            timeoutEntry.CompletionSource.TrySetException(s_shutdownException);
        }

        m_timeoutEntries.Clear();

        foreach (var cancellationTokenToEntries in m_cancellationTokenToTimeoutEntries)
        {
          foreach (TimeoutEntry timeoutEntry in cancellationTokenToEntries.Value)
            timeoutEntry.CompletionSource.TrySetException(s_shutdownException);
        }

      }
    }

    /// <summary>
    /// One pending timeout: its slot time, the token that may cancel it, and the completion source
    /// behind the returned task.
    /// </summary>
    private class TimeoutEntry
    {
      public DateTime TriggerTime;
      public CancellationToken CancellationToken;
      public TaskCompletionSource<bool> CompletionSource;
    }
  }
}
