/*
 * Runs delegates under a ReaderWriterLockSlim read or write lock, formats durations for log lines,
 * and adds ForEach and a blank test for collections and strings. The lock helpers stand alone;
 * each pairs one Enter with one Exit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace CALBEREL.Atlas.ExtensionMethods
{
    /// <summary>Helpers for running code under a <see cref="ReaderWriterLockSlim"/> and for log texts.</summary>
    public static class ATExtensionMethods
    {
        public static void ProcessInReadLock(this ReaderWriterLockSlim a_lock, Action a_action)
        {
            // Entering before the try means a failed enter (for example, recursion the lock's
            // policy refuses) never reaches an Exit for a lock not held; the finally releases the
            // lock even when the action throws.
            a_lock.EnterReadLock();
            try { a_action(); }
            finally { a_lock.ExitReadLock(); }
        }

        public static T ProcessInReadLock<T>(this ReaderWriterLockSlim a_lock, Func<T> a_func)
        {
            a_lock.EnterReadLock();
            try { return a_func(); }
            finally { a_lock.ExitReadLock(); }
        }

        public static void ProcessInWriteLock(this ReaderWriterLockSlim a_lock, Action a_action)
        {
            a_lock.EnterWriteLock();
            try { a_action(); }
            finally { a_lock.ExitWriteLock(); }
        }

        public static T ProcessInWriteLock<T>(this ReaderWriterLockSlim a_lock, Func<T> a_func)
        {
            a_lock.EnterWriteLock();
            try { return a_func(); }
            finally { a_lock.ExitWriteLock(); }
        }

        /// <summary>A duration for a log line: "h:mm:ss.fff".</summary>
        public static string GetAsLogTime(this TimeSpan a_time)
        {
            // Hours come from TotalHours, so they pass 24: 1 day 2:03:04.5 gives 26:03:04.500.
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:mm\\:ss\\.fff}", (int)a_time.TotalHours, a_time);
        }
    }
}

namespace CALBEREL.Atlas
{
    /// <summary>Helpers on collections and strings, reachable from every namespace below CALBEREL.Atlas.</summary>
    public static class ATCollectionExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> a_items, Action<T> a_action)
        {
            // Runs at once, in order; an exception from the action stops the remaining items.
            foreach (T item in a_items) { a_action(item); }
        }

        /// <summary>True for null, empty or white-space only.</summary>
        public static bool IsNullOrBlank(this string a_text) => string.IsNullOrWhiteSpace(a_text);
    }
}
