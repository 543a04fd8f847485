/*
 * Shared telephony helpers: a one-value event argument, an increasing id counter, an exception
 * carrying an enumTelErrors code, a monitor lock with a timeout, a queue that runs actions one at
 * a time, a window-handle wrapper, a table of installed lines with a property set per line, and
 * static utilities for running code on an MTA thread, reading the caller's file version and
 * comparing phone numbers. The types do not depend on each other. The ones holding state
 * (IdFactory, TelTaskQueue, InstalledLines) guard that state themselves, so several threads may
 * use them at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.Telephony
{
    /// <summary>Event data carrying one value.</summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T a_value) { Value = a_value; }
        public T Value { get; }
    }

    /// <summary>Hands out increasing ids, thread safe.</summary>
    public class IdFactory
    {
        private long m_last;
        /// <summary>
        /// Starts one below a_first because NextId increments before it returns; e.g. a_first = 0
        /// stores -1, and NextId then yields 0, 1, 2 and so on.
        /// </summary>
        public IdFactory(long a_first = 0) { m_last = a_first - 1; }
        /// <summary>
        /// Interlocked.Increment gives each caller a distinct value even under concurrent calls;
        /// every read of NextId advances the counter.
        /// </summary>
        public long NextId => Interlocked.Increment(ref m_last);
    }

    public class TelException : Exception
    {
        public TelException(enumTelErrors a_error, object a_source, params object[] a_args)
            : base(a_error + (a_args != null && a_args.Length > 0 ? ": " + string.Join(", ", a_args) : string.Empty))
        {
            Error = a_error;
            // Source2 holds the source object; the base Exception.Source is a string and cannot
            // hold it.
            Source2 = a_source;
        }

        public enumTelErrors Error { get; }
        public object Source2 { get; }
    }

    /// <summary>Monitor lock with a time limit; a lock not got in time throws instead of hanging.</summary>
    public sealed class TimedLock : IDisposable
    {
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);
        private object m_target;

        public static TimedLock Lock(object a_target) => Lock(a_target, DefaultTimeout);

        public static TimedLock Lock(object a_target, TimeSpan a_timeout)
        {
            // TryEnter returns false once the timeout passes, so a deadlock shows up as a
            // TimeoutException. On success the caller owns the monitor and must dispose the
            // returned object on the same thread, usually through using.
            if (!Monitor.TryEnter(a_target, a_timeout))
                throw new TimeoutException("TimedLock: lock not acquired within " + a_timeout);
            return new TimedLock { m_target = a_target };
        }

        public void Dispose()
        {
            // Exchange clears the target atomically, so a second Dispose finds null and does not
            // call Monitor.Exit again.
            var t = Interlocked.Exchange(ref m_target, null);
            if (t != null)
                Monitor.Exit(t);
        }
    }

    /// <summary>Runs queued actions one after another on the thread pool, in order.</summary>
    public partial class TelTaskQueue
    {
        private readonly object m_lock = new object();
        /// <summary>
        /// Tail of the chain. Each new action continues from it, which is what makes the actions
        /// run one after another; it starts completed, so the first action runs at once.
        /// </summary>
        private Task m_last = Task.CompletedTask;

        public TelTaskQueue(string a_name = null) { Name = a_name; }
        public string Name { get; }

        public Task EnqueueAction(Action a_action)
        {
            // The lock makes reading and replacing m_last one step; without it, two callers could
            // continue from the same tail and their actions would run in parallel.
            lock (m_lock)
            {
                // TaskContinuationOptions.None runs the continuation whatever the previous task's
                // outcome, and TaskScheduler.Default keeps it on the thread pool rather than the
                // caller's scheduler.
                m_last = m_last.ContinueWith(_ =>
                {
                    // Exceptions are only written to Debug, so a failing action never faults the
                    // chain and later actions still run; the returned Task therefore always
                    // completes without error.
                    try { a_action(); }
                    catch (Exception ex) { Debug.WriteLine(ex); }
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
                return m_last;
            }
        }

        public Task<T> EnqueueFunc<T>(Func<T> a_func)
        {
            var tcs = new TaskCompletionSource<T>();
            // Unlike EnqueueAction, the result or exception of a_func is passed through the
            // TaskCompletionSource, so the caller sees a failure on the returned task.
            EnqueueAction(() =>
            {
                try { tcs.SetResult(a_func()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }
    }

    /// <summary>A window handle given by the server, as owner of dialogs.</summary>
    public class HWnd : System.Windows.Forms.IWin32Window
    {
        public HWnd(int a_handle) { Handle = new IntPtr(a_handle); }
        public HWnd(IntPtr a_handle) { Handle = a_handle; }
        public IntPtr Handle { get; }
    }

    /// <summary>The lines installed for a pbx (name, guid, address), with their static properties.</summary>
    public class InstalledLines : IEnumerable<InstalledLines.Entry>
    {
        public class Entry
        {
            public string Name { get; internal set; }
            public Guid Guid { get; internal set; }
            public PropertyCollection Properties { get; internal set; }
        }

        private readonly List<Entry> m_lines = new List<Entry>();
        /// <summary>
        /// Static properties copied into every line's own collection in Add.
        /// </summary>
        private readonly IEnumerable<Property> m_static;

        public InstalledLines(IEnumerable<Property> a_staticProperties = null)
        {
            m_static = a_staticProperties ?? Enumerable.Empty<Property>();
        }

        /// <summary>
        /// m_lines also serves as the lock object for every access to the list.
        /// </summary>
        public int Count { get { lock (m_lines) return m_lines.Count; } }

        public void Add(string a_name, Guid a_guid, string a_address)
        {
            // Each entry gets its own list built from the static properties, plus a LineAddress
            // property when they lack one, so the indexer on the following lines always finds it.
            var props = new List<Property>(m_static);
            if (!props.Any(p => p.Name == Prop.LineAddress))
                props.Add(new TelProperty(Prop.LineAddress, Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty));
            var entry = new Entry { Name = a_name, Guid = a_guid, Properties = new PropertyCollection(props) };
            // A null address is stored as an empty string.
            entry.Properties[Prop.LineAddress].SetInternal(a_address ?? string.Empty, false);
            lock (m_lines)
            {
                // Names compare case-insensitively, and adding a name that is already present
                // replaces the old entry, so each name appears only once.
                m_lines.RemoveAll(x => string.Equals(x.Name, a_name, StringComparison.OrdinalIgnoreCase));
                m_lines.Add(entry);
            }
        }

        public void Clear() { lock (m_lines) m_lines.Clear(); }

        /// <summary>The static properties of the line with this name; null if not installed.</summary>
        public PropertyCollection this[string a_name]
        {
            get { lock (m_lines) return m_lines.FirstOrDefault(x => string.Equals(x.Name, a_name, StringComparison.OrdinalIgnoreCase))?.Properties; }
        }

        /// <summary>
        /// Returns an enumerator over a copy made under the lock, so a caller may iterate while
        /// other threads add or clear.
        /// </summary>
        public IEnumerator<Entry> GetEnumerator() { lock (m_lines) return m_lines.ToList().GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static partial class TelServices
    {
        /// <summary>Runs a_func on a multi-threaded apartment thread (the calling one if it is such) and returns its result.</summary>
        public static T InvokeOnMTA<T>(Func<T> a_func)
        {
            // A caller on an MTA thread runs a_func directly. Otherwise Task.Run moves it to a
            // thread-pool thread (these are MTA) and blocks until it finishes;
            // GetAwaiter().GetResult() rethrows its exception without wrapping.
            if (System.Threading.Thread.CurrentThread.GetApartmentState() == System.Threading.ApartmentState.MTA)
                return a_func();
            return System.Threading.Tasks.Task.Run(a_func).GetAwaiter().GetResult();
        }

        public static class AssemblyInfo
        {
            /// <summary>
            /// Prefers the AssemblyFileVersion attribute and falls back to the assembly version;
            /// GetCallingAssembly names the assembly of the code reading the property, not this
            /// one.
            /// </summary>
            public static string FileVersion =>
                Assembly.GetCallingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
                ?? Assembly.GetCallingAssembly().GetName().Version?.ToString();
        }

        /// <summary>
        /// Two numbers are equal when their dialable forms are equal; with a number service both are first
        /// brought to the display form (so +49 89 1234 equals 1234 inside the own range).
        /// </summary>
        public static bool NumberEquals(string a_number1, string a_number2, CnoServiceClass a_cno = null, ITelTrace a_trace = null)
        {
            // Both numbers pass through TelUri.Normalize first. If either result is null or empty,
            // the numbers count as unequal, even when both are empty.
            var n1 = TelUri.Normalize(a_number1);
            var n2 = TelUri.Normalize(a_number2);
            if (string.IsNullOrEmpty(n1) || string.IsNullOrEmpty(n2))
                return false;
            if (n1 == n2)
                return true;
            // Differing normalized forms get a second chance only with a number service, compared
            // by their PhoneToDisplay results; without one they are unequal.
            if (a_cno != null)
                return a_cno.PhoneToDisplay(n1, false) == a_cno.PhoneToDisplay(n2, false);
            return false;
        }
    }
}
