/*
 * A leveled logger base. Every Write overload reduces to one filtered call, which formats the text
 * only when the line is allowed and passes the finished line to Emit. Emit stamps the time, the
 * priority, Prefix and a caller tag, then offers the line to the partial TraceLine and falls back
 * to System.Diagnostics.Trace when nothing takes it. XccLog and XccLineLog each add a private
 * constructor, a disabled Null instance and short helpers. Enabled and Level can be changed at any
 * time and are read on every call.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log
{
    /// <summary>
    /// What XccLog and XccLineLog share: the Write forms the files use, a level filter and a prefix. Lines go to the
    /// telephony trace where one is attached (partial TraceLine), else to System.Diagnostics.Trace.
    /// </summary>
    public abstract partial class LogBase
    {
        /// <summary>
        /// Prefix is fixed at construction. An empty prefix also drops the space that would
        /// otherwise follow it in each line.
        /// </summary>
        protected LogBase(string a_prefix) { Prefix = a_prefix; }

        public string Prefix { get; }
        /// <summary>Lines with a priority above (less severe than) this level are dropped.</summary>
        public Log.Prio Level { get; set; } = Log.Prio.Debug;
        /// <summary>
        /// When false, every Write is dropped before its message is formatted or its delegate is
        /// invoked.
        /// </summary>
        public bool Enabled { get; set; } = true;

        public PrioNames Prio => PrioNames.Instance;
        public PrioNames iPrio => PrioNames.Instance;

        /// <summary>
        /// The caller attributes fill in the calling member, line and file, so a call with no
        /// arguments tags the line with its own position.
        /// </summary>
        public string FileInfo([CallerMemberName] string a_function = "", [CallerLineNumber] int a_lineNumber = 0, [CallerFilePath] string a_fileName = "")
            => Log.FileInfo(a_function, a_lineNumber, a_fileName);

        /// <summary>
        /// Here the caller passes the function and the file, and only the line number is filled in
        /// automatically.
        /// </summary>
        public string FileInfo(string a_function, string a_fileName, [CallerLineNumber] int a_lineNumber = 0)
            => Log.FileInfo(a_function, a_lineNumber, a_fileName);

        /// <summary>
        /// Both the switch and the level must allow the line. A line passes only when its priority
        /// sorts at or below Level in Log.Prio, so the Debug default lets every priority through.
        /// </summary>
        public bool IsPrioAllowed(Log.Prio a_prio) => Enabled && a_prio <= Level;

        public void Write(string a_fileInfo, Log.Prio a_prio, string a_format, params object[] a_args)
        {
            if (IsPrioAllowed(a_prio))
                Emit(a_prio, a_fileInfo, Format(a_format, a_args));
        }

        /// <summary>
        /// The delegate runs only after the filter passes, so a costly message costs nothing when
        /// the line is dropped. A null delegate logs an empty text.
        /// </summary>
        public void Write(string a_fileInfo, Log.Prio a_prio, Func<string> a_message)
        {
            if (IsPrioAllowed(a_prio))
                Emit(a_prio, a_fileInfo, a_message?.Invoke());
        }

        /// <summary>
        /// This wraps the exception delegate so that ToString() is deferred as well. A null
        /// delegate, or a delegate that returns null, gives an empty text.
        /// </summary>
        public void Write(string a_fileInfo, Log.Prio a_prio, Func<Exception> a_exception) => Write(a_fileInfo, a_prio, () => a_exception?.Invoke()?.ToString());

        /// <summary>
        /// An exception without a priority is logged as Error.
        /// </summary>
        public void Write(string a_fileInfo, Exception a_exception)
            => Write(a_fileInfo, Log.Prio.Error, () => a_exception?.ToString());

        public void Write(Log.Prio a_prio, string a_format, params object[] a_args) => Write("", a_prio, a_format, a_args);

        /// <summary>
        /// Error, Warning and Info map to the Log.Prio members of the same meaning. Off and Verbose
        /// both fall through to Debug.
        /// </summary>
        public void Write(TraceLevel a_level, string a_format, params object[] a_args)
            => Write("", a_level == TraceLevel.Error ? Log.Prio.Error : a_level == TraceLevel.Warning ? Log.Prio.Warning
                : a_level == TraceLevel.Info ? Log.Prio.Info : Log.Prio.Debug, a_format, a_args);

        /// <summary>Numbered levels: 1 debug, 2 info, 3 warning, 4 error.</summary>
        public void Write(int a_level, string a_format, params object[] a_args) => Write("", LevelToPrio(a_level), a_format, a_args);

        public void Write(string a_function, int a_traceLevel, int a_level, string a_format, params object[] a_args)
            => Write(a_function, LevelToPrio(a_level), a_format, a_args);

        public void Write(string a_function, int a_traceLevel, int a_level, Func<object> a_message)
            => Write(a_function, LevelToPrio(a_level), () => a_message?.Invoke()?.ToString());

        public void Write(int a_level, Func<string> a_message) => Write("", LevelToPrio(a_level), a_message);

        public void Write(Exception a_exception) => Write("", a_exception);

        public void Write(Log.Prio a_prio, Exception a_exception) => Write("", a_prio, () => a_exception?.ToString());

        /// <summary>
        /// Any value of 4 or more is Error, and 1, 0 and negatives are Debug. For example, 7 gives
        /// Error and -1 gives Debug.
        /// </summary>
        private static Log.Prio LevelToPrio(int a_level)
            => a_level >= 4 ? Log.Prio.Error : a_level == 3 ? Log.Prio.Warning : a_level == 2 ? Log.Prio.Info : Log.Prio.Debug;

        private static string Format(string a_format, object[] a_args)
        {
            // Without arguments the text is never passed to string.Format, so braces print as
            // written: Write(Log.Prio.Info, "{x}") logs {x}.
            if (a_args == null || a_args.Length == 0)
                return a_format;
            try
            {
                return string.Format(a_format, a_args);
            }
            catch (FormatException)
            {
                // A bad format with arguments still logs. Format("a {1}", ["x"]) throws
                // FormatException and yields "a {1} x".
                return a_format + " " + string.Join(" ", a_args);
            }
        }

        protected void Emit(Log.Prio a_prio, string a_fileInfo, string a_text)
        {
            // With Prefix L1, priority Info, file info f and text t, the line reads "12:03:04.567
            // Info      L1 f t". The priority name is left-aligned and padded to 9 characters.
            string line = $"{DateTime.Now:HH:mm:ss.fff} {a_prio,-9} {Prefix}{(string.IsNullOrEmpty(Prefix) ? "" : " ")}{a_fileInfo} {a_text}";
            bool written = false;
            // TraceLine may set written to take the line. Without an implementing part the call
            // does nothing, written stays false and the line goes to Trace.
            TraceLine(a_prio, line, ref written);
            if (!written)
                System.Diagnostics.Trace.WriteLine(line);
        }

        /// <summary>Writes to the telephony trace, when the part that has it is built in.</summary>
        partial void TraceLine(Log.Prio a_prio, string a_line, ref bool a_written);
    }

    /// <summary>The PBX's and the session's log.</summary>
    public partial class XccLog : LogBase
    {
        /// <summary>
        /// The shared Null log is disabled from the start, so callers can write to it without
        /// checks and nothing is emitted.
        /// </summary>
        public static readonly XccLog Null = new XccLog("") { Enabled = false };

        private XccLog(string a_prefix) : base(a_prefix) { }

        /// <summary>
        /// Stop only clears Enabled. Setting Enabled back to true resumes logging.
        /// </summary>
        public void Stop() => Enabled = false;
    }

    /// <summary>A line's log (its lines carry the line's name).</summary>
    public partial class XccLineLog : LogBase
    {
        public static readonly XccLineLog Null = new XccLineLog("") { Enabled = false };

        private XccLineLog(string a_prefix) : base(a_prefix) { }

        public void Debug(string a_fileInfo, string a_format, params object[] a_args) => Write(a_fileInfo, Log.Prio.Debug, a_format, a_args);
        public void Debug(string a_fileInfo, Func<string> a_message) => Write(a_fileInfo, Log.Prio.Debug, a_message);
        /// <summary>
        /// The single-text helpers go through the format overload with no arguments, so a text
        /// containing braces is logged unchanged.
        /// </summary>
        public void Debug(string a_text) => Write("", Log.Prio.Debug, a_text);
        public void Info(string a_fileInfo, string a_format, params object[] a_args) => Write(a_fileInfo, Log.Prio.Info, a_format, a_args);
        public void Info(Func<string> a_message) => Write("", Log.Prio.Info, a_message);
        public void Info(string a_text) => Write("", Log.Prio.Info, a_text);
        public void Info(string a_format, params object[] a_args) => Write("", Log.Prio.Info, a_format, a_args);
        public void Warn(string a_fileInfo, string a_format, params object[] a_args) => Write(a_fileInfo, Log.Prio.Warning, a_format, a_args);
        public void Error(string a_fileInfo, string a_format, params object[] a_args) => Write(a_fileInfo, Log.Prio.Error, a_format, a_args);
        public void Error(string a_text) => Write("", Log.Prio.Error, a_text);
        public void Exception(Exception a_exception) => Write("", a_exception);

        public Log.Prio DEBUG => Log.Prio.DEBUG;
        public Log.Prio INFO => Log.Prio.INFO;
        public Log.Prio WARN => Log.Prio.WARN;
        public Log.Prio ERROR => Log.Prio.ERROR;
    }
}
