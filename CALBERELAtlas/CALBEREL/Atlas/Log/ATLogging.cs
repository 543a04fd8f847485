/*
 * Writes levelled log lines for one module and category into a per-module file, and writes a plain
 * change log. Every public call passes through TRACE, or straight into Write, after IsActive
 * compares its level with the static MaxLevel, so one setting gates all loggers at once. The
 * Func<object> overloads invoke their lambda only after that check, and a throwing lambda becomes
 * text instead of an exception. Write builds the line, and WriteLine appends it under one static
 * lock that ChangeLog shares; it creates the folder first and drops the line on I/O or access
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CALBEREL.Atlas.Log
{
    /// <summary>Kind of a log entry.</summary>
    public enum ATLogEventType
    {
        SYSTEM,
        INFO,
        WARN,
        ERROR,
        FATAL,
        Exception,
        STATISTIC,
        Security
    }

    /// <summary>
    /// Detail level of a log entry, from the always-written (Error) to the most verbose (Debug9). Several names
    /// share one level.
    /// </summary>
    public enum ATLogLevel
    {
        /// <summary>
        /// Levels compare by number, and a smaller value is more important. Names with one value
        /// are interchangeable; WARNING and HIGH, for example, are both 2.
        /// </summary>
        Error = 1,
        CONTINUE = 1,
        HIGH = 2,
        WARNING = 2,
        DEFAULT = 3,
        INFO = 3,
        MEDIUM = 4,
        LOW = 5,
        TRACE = 6,
        Trace = 6,
        DETAIL = 7,
        DEBUG = 7,
        DEBUG2 = 8,
        Debug8 = 8,
        Debug9 = 9
    }

    /// <summary>A module's logger for one category.</summary>
    public interface IATLoggingEx
    {
        bool IsActive(ATLogLevel level);
        bool IsLogEnabled(ATLogLevel level);

        void TRACE(object a_msg, IEnumerable<object> a_params = null, ATLogEventType a_type = ATLogEventType.SYSTEM, ATLogLevel a_level = ATLogLevel.TRACE,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);
        void TRACE(object a_msg, ATLogEventType a_type);
        void TRACE(Func<object> a_msgFunc, ATLogEventType a_type = ATLogEventType.SYSTEM, ATLogLevel level = ATLogLevel.TRACE,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);

        void ERROR(object a_msg, IEnumerable<object> a_params = null, ATLogLevel a_level = ATLogLevel.Error,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);
        void ERROR(object a_msg, ATLogLevel a_level,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);
        void ERROR(Func<object> a_msgFunc,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);

        void WARNING(string a_format, params object[] a_args);
        void WARNING(Func<object> a_msgFunc,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);

        void INFO(Func<object> a_msgFunc,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);

        void LOG_DEBUGHIGH(string a_source, string a_msg);
    }

    /// <summary>
    /// Writes log lines of one module and category to "&lt;module&gt;.log" in <see cref="LogDirectory"/> (one line an entry:
    /// time, level, type, category, source, message). Entries above <see cref="MaxLevel"/> are skipped.
    /// The folder and the level come from the environment (ATLAS_LOG_DIR, ATLAS_LOG_LEVEL) or are set by the host.
    /// </summary>
    public class ATLoggingEx : IATLoggingEx
    {
        private static readonly object s_fileLock = new object();

        /// <summary>
        /// Read on every write, so if the host sets it later, the next line goes to the new folder.
        /// Without ATLAS_LOG_DIR it is the "atlas-logs" folder under the temp path.
        /// </summary>
        public static string LogDirectory { get; set; } =
            Environment.GetEnvironmentVariable("ATLAS_LOG_DIR") ?? Path.Combine(Path.GetTempPath(), "atlas-logs");

        /// <summary>
        /// Parsed case-insensitively, so ATLAS_LOG_LEVEL=debug gives 7: lines up to DETAIL/DEBUG
        /// are written and DEBUG2 (8) is not. An unset or unparsable value gives INFO, and a
        /// numeric string is taken as that number even if no name has it.
        /// </summary>
        public static ATLogLevel MaxLevel { get; set; } =
            Enum.TryParse(Environment.GetEnvironmentVariable("ATLAS_LOG_LEVEL"), true, out ATLogLevel level) ? level : ATLogLevel.INFO;

        private readonly string m_module;
        private readonly string m_category;

        public ATLoggingEx(string a_module, string a_category)
        {
            m_module = a_module;
            m_category = a_category;
        }

        /// <summary>
        /// With MaxLevel INFO (3), Error (1), WARNING (2) and INFO (3) pass and TRACE (6) is
        /// dropped.
        /// </summary>
        public bool IsActive(ATLogLevel level) => level <= MaxLevel;

        public bool IsLogEnabled(ATLogLevel level) => IsActive(level);

        public void TRACE(object a_msg, IEnumerable<object> a_params = null, ATLogEventType a_type = ATLogEventType.SYSTEM, ATLogLevel a_level = ATLogLevel.TRACE,
            string a_memberName = "", string a_filePath = "", int a_lineNumber = 0)
        {
            if (!IsActive(a_level)) { return; }
            // Without a_params, the message's ToString is logged as it is, and null stays null.
            // With a_params, the message is a format string for string.Format with invariant
            // culture: "{0} of {1}" with [3, 10] gives "3 of 10", and a brace mismatch throws
            // FormatException to the caller.
            string text = a_params == null ? a_msg?.ToString() : string.Format(CultureInfo.InvariantCulture, a_msg?.ToString() ?? string.Empty, a_params.ToArray());
            Write(a_level, a_type, a_memberName, a_filePath, a_lineNumber, text);
        }

        public void TRACE(object a_msg, ATLogEventType a_type)
        {
            // Empty caller data leaves the source column empty.
            TRACE(a_msg, null, a_type, ATLogLevel.TRACE, string.Empty, string.Empty, 0);
        }

        public void TRACE(Func<object> a_msgFunc, ATLogEventType a_type = ATLogEventType.SYSTEM, ATLogLevel level = ATLogLevel.TRACE,
            string a_memberName = "", string a_filePath = "", int a_lineNumber = 0)
        {
            if (IsActive(level)) { Write(level, a_type, a_memberName, a_filePath, a_lineNumber, Evaluate(a_msgFunc)); }
        }

        public void ERROR(object a_msg, IEnumerable<object> a_params = null, ATLogLevel a_level = ATLogLevel.Error,
            string a_memberName = "", string a_filePath = "", int a_lineNumber = 0)
        {
            // The event type follows the runtime type of a_msg: an Exception is logged as type
            // Exception with its ToString text, and anything else as ERROR.
            TRACE(a_msg, a_params, a_msg is Exception ? ATLogEventType.Exception : ATLogEventType.ERROR, a_level, a_memberName, a_filePath, a_lineNumber);
        }

        /// <summary>
        /// A Func&lt;string&gt; message is invoked here, before the level check in TRACE, so it
        /// runs even when a_level is inactive. Any other value goes on unchanged.
        /// </summary>
        public void ERROR(object a_msg, ATLogLevel a_level, string a_memberName = "", string a_filePath = "", int a_lineNumber = 0)
        {
            // Callers pass a message lambda here too (`ERROR(() => text, level)`): its text is logged, not the delegate.
            ERROR(a_msg is Func<string> text ? Evaluate(text) : a_msg, null, a_level, a_memberName, a_filePath, a_lineNumber);
        }

        public void ERROR(Func<object> a_msgFunc, string a_memberName = "", string a_filePath = "", int a_lineNumber = 0)
        {
            // Always typed ERROR, because the lambda's result is not checked for an Exception the
            // way the object overload checks a_msg.
            TRACE(a_msgFunc, ATLogEventType.ERROR, ATLogLevel.Error, a_memberName, a_filePath, a_lineNumber);
        }

        public void WARNING(string a_format, params object[] a_args)
        {
            // a_args is never null here, since no arguments gives an empty array. So a_format
            // always goes through string.Format, and literal braces in it must be doubled.
            TRACE(a_format, a_args, ATLogEventType.WARN, ATLogLevel.WARNING, string.Empty, string.Empty, 0);
        }

        public void WARNING(Func<object> a_msgFunc, string a_memberName = "", string a_filePath = "", int a_lineNumber = 0)
        {
            TRACE(a_msgFunc, ATLogEventType.WARN, ATLogLevel.WARNING, a_memberName, a_filePath, a_lineNumber);
        }

        public void INFO(Func<object> a_msgFunc, string a_memberName = "", string a_filePath = "", int a_lineNumber = 0)
        {
            TRACE(a_msgFunc, ATLogEventType.INFO, ATLogLevel.INFO, a_memberName, a_filePath, a_lineNumber);
        }

        public void LOG_DEBUGHIGH(string a_source, string a_msg)
        {
            // a_source alone fills the source column, because no file is given.
            if (IsActive(ATLogLevel.DEBUG2)) { Write(ATLogLevel.DEBUG2, ATLogEventType.SYSTEM, a_source, null, 0, a_msg); }
        }

        private static string Evaluate(Func<object> a_msgFunc)
        {
            // A null lambda yields null text. A throwing lambda yields its message inside the log
            // line instead of escaping to the caller.
            try { return a_msgFunc?.Invoke()?.ToString(); }
            catch (Exception exc) { return "(message failed: " + exc.Message + ")"; }
        }

        private void Write(ATLogLevel a_level, ATLogEventType a_type, string a_member, string a_file, int a_line, string a_text)
        {
            // With a file path, the source is file name, line and member: "C:\src\Line.cs", 42 and
            // "Open" give "Line.cs:42 Open". Backslashes become slashes so Path.GetFileName strips
            // the folder on every platform.
            string source = string.IsNullOrEmpty(a_file) ? a_member : Path.GetFileName(a_file.Replace('\\', '/')) + ":" + a_line + " " + a_member;
            // The fields are local time to milliseconds, the managed thread id in brackets, then
            // level, type, category, source and text, separated by single spaces. For levels that
            // share a value, the printed name is one of those names and is not chosen here.
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3} {4} {5} {6}",
                DateTime.Now, Thread.CurrentThread.ManagedThreadId, a_level, a_type, m_category, source, a_text);
            WriteLine(m_module, line);
        }

        internal static void WriteLine(string a_module, string a_line)
        {
            try
            {
                // The static lock serialises appends from all loggers and ChangeLog in this
                // process; each append opens and closes the file.
                lock (s_fileLock)
                {
                    // Created on every write, so a folder removed while running comes back; the
                    // call does nothing when the folder exists.
                    Directory.CreateDirectory(LogDirectory);
                    File.AppendAllText(Path.Combine(LogDirectory, a_module + ".log"), a_line + Environment.NewLine);
                }
            }
            catch (IOException)
            {
                // A log that can't be written must not stop the server.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>The server's change log: configuration changes and errors an administrator should see ("ChangeLog.log").</summary>
    public static class ChangeLog
    {
        public static void Write(string a_text)
        {
            // Change log lines carry only the time and the text, with no level, thread or
            // category.
            ATLoggingEx.WriteLine("ChangeLog", string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, a_text));
        }
    }
}
