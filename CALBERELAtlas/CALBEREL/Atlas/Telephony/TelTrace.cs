/*
 * Tracing for the telephony layer. TelTrace is the sink: it writes formatted lines to a log file
 * under a lock, filtered by its Level. TelTraceClient wraps another ITelTrace and puts its own
 * prefix before the member name, either passing through the inner clients' prefixes or going
 * straight to the root sink. TelTraceExtensions are the entry points; they check IsEnabled before
 * they build the message. Nothing is written until EnableFileTrace opens a file, and
 * TraceLevel.Off used as an entry's level marks an entry that always passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace CALBEREL.Atlas.Telephony
{
    /// <summary>A trace sink: writes lines with a level and a message prefix.</summary>
    public interface ITelTrace
    {
        string MessagePrefix { get; set; }
        /// <summary>The prefix without its trailing dot; null when there is none.</summary>
        string MessagePrefixPart { get; }
        bool IsDebugLevel { get; }
        bool IsEnabled(TraceLevel a_level);
        void Write(TraceLevel a_level, string a_member, string a_message);
        void Flush();
    }

    /// <summary>
    /// Trace of a pbx: writes to a log file once SetLogging/EnableFileTrace named one and the level lets
    /// the entry through. "Always" entries pass every level but Off.
    /// </summary>
    public class TelTrace : ITelTrace
    {
        private readonly object m_lock = new object();
        /// <summary>
        /// The open log writer; null means file tracing is off, and Write then returns at once.
        /// </summary>
        private StreamWriter m_writer;
        private string m_prefix;

        public TelTrace(string a_name, SourceLevels a_sourceLevels = SourceLevels.Off, TraceLevel a_level = TraceLevel.Info)
        {
            Name = a_name;
            Level = a_level;
        }

        public string Name { get; }
        public TraceLevel Level { get; set; }
        public bool EnableFileInfo { get; set; }
        public bool EnableQueue { get; set; }
        public string FileName { get; private set; }
        public string MessagePrefix { get => m_prefix; set => m_prefix = value; }
        public string MessagePrefixPart => TelTraceClient.PrefixPart(m_prefix);
        /// <summary>
        /// Verbose is the highest TraceLevel value, so this is true only at Verbose.
        /// </summary>
        public bool IsDebugLevel => Level >= TraceLevel.Verbose;

        /// <summary>
        /// Lower TraceLevel values are more severe, so an entry passes when its level is at or
        /// below Level; Off (0) entries pass whenever a file is open and Level is not Off.
        /// </summary>
        public bool IsEnabled(TraceLevel a_level) => m_writer != null && a_level <= Level && Level != TraceLevel.Off;

        /// <summary>Opens (appends to) the log file; an empty name turns file tracing off.</summary>
        public void EnableFileTrace(string a_file, TraceLevel a_level, bool a_append = true)
        {
            lock (m_lock)
            {
                // Any open file is closed first, so calling again switches files; the level is set
                // even when no file ends up open.
                DisableFileTrace();
                Level = a_level;
                if (string.IsNullOrWhiteSpace(a_file) || a_level == TraceLevel.Off)
                    return;
                // Creates the log file's folder when it is missing; GetFullPath resolves a
                // relative name against the current directory.
                var dir = Path.GetDirectoryName(Path.GetFullPath(a_file));
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // FileShare.ReadWrite lets other processes read or write the file while it is
                // open; UTF8Encoding(false) writes no byte order mark.
                m_writer = new StreamWriter(new FileStream(a_file, a_append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
                FileName = a_file;
            }
        }

        /// <summary>Opens the log file at the level of a_levels; a_uniqueName adds the process id to the file name.</summary>
        public void EnableFileTrace(string a_file, SourceLevels a_levels, bool a_append, bool a_uniqueName)
        {
            // The most detailed complete flag set wins: the full Verbose set gives Verbose, then
            // Information gives Info, then Warning, else Error; e.g. SourceLevels.Warning, which
            // also holds Error and Critical, gives Warning.
            var level = a_levels == SourceLevels.Off ? TraceLevel.Off : (a_levels & SourceLevels.Verbose) == SourceLevels.Verbose ? TraceLevel.Verbose
                : (a_levels & SourceLevels.Information) == SourceLevels.Information ? TraceLevel.Info
                : (a_levels & SourceLevels.Warning) == SourceLevels.Warning ? TraceLevel.Warning : TraceLevel.Error;
            // E.g. "pbx.log" in process 1234 becomes "pbx_1234.log" in the same folder.
            if (a_uniqueName && !string.IsNullOrEmpty(a_file))
                a_file = Path.Combine(Path.GetDirectoryName(a_file) ?? "", Path.GetFileNameWithoutExtension(a_file) + "_" + Process.GetCurrentProcess().Id + Path.GetExtension(a_file));
            EnableFileTrace(a_file, level, a_append);
        }

        /// <summary>Runs a log command (enumLogCommands): flush, or reopen the file.</summary>
        public void ExecuteLogCommand(int a_command)
        {
            switch ((enumLogCommands)a_command)
            {
                case enumLogCommands.Flush:
                    Flush();
                    break;
                case enumLogCommands.Reopen:
                    // File and level are saved before DisableFileTrace clears FileName, and the
                    // file is then opened again for appending; any other command value does
                    // nothing.
                    var file = FileName;
                    var level = Level;
                    DisableFileTrace();
                    EnableFileTrace(file, level);
                    break;
            }
        }

        public void DisableFileTrace()
        {
            lock (m_lock)
            {
                m_writer?.Dispose();
                m_writer = null;
                FileName = null;
            }
        }

        public void Write(TraceLevel a_level, string a_member, string a_message)
        {
            lock (m_lock)
            {
                // The same filter as IsEnabled, checked again under the lock, because the writer
                // may have closed in between.
                if (m_writer == null || Level == TraceLevel.Off || a_level > Level)
                    return;
                // Off marks an entry that always passes, and it is printed as ALWAYS.
                var level = a_level == TraceLevel.Off ? "ALWAYS" : a_level.ToString().ToUpperInvariant();
                // Each line holds the local time with milliseconds, the managed thread id padded
                // to 3, the level padded to 7 and the trace name, then the prefix and member
                // joined directly, e.g. "INFO    Pbx Line1.Connect: text".
                m_writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{System.Threading.Thread.CurrentThread.ManagedThreadId,3}] {level,-7} {Name} {m_prefix}{a_member}: {a_message}");
            }
        }

        public void Flush()
        {
            lock (m_lock)
                m_writer?.Flush();
        }

        public override string ToString() => $"TelTrace({Name},{Level},{FileName})";
    }

    /// <summary>Forwards to another trace with its own message prefix.</summary>
    public class TelTraceClient : ITelTrace
    {
        /// <summary>
        /// A client with no inner trace: it reports every level disabled and writes nothing; Verify
        /// returns it in place of null.
        /// </summary>
        public static readonly TelTraceClient Null = new TelTraceClient(null);
        private readonly ITelTrace m_inner;
        private readonly bool m_chainPrefix;

        /// <param name="a_chainPrefix">true: the inner trace's prefix comes before this one; false: it is left out.</param>
        public TelTraceClient(ITelTrace a_inner, bool a_chainPrefix = false)
        {
            m_inner = a_inner;
            m_chainPrefix = a_chainPrefix;
        }

        public string MessagePrefix { get; set; }
        public string MessagePrefixPart => PrefixPart(MessagePrefix);
        public bool IsDebugLevel => m_inner?.IsDebugLevel ?? false;
        public bool IsEnabled(TraceLevel a_level) => m_inner?.IsEnabled(a_level) ?? false;

        /// <summary>Chained: the inner trace adds its prefix before this one's; else this prefix stands alone.</summary>
        public void Write(TraceLevel a_level, string a_member, string a_message)
        {
            // When chained, or when the inner trace is not a client, the prefix goes before the
            // member and the inner trace adds its own. Otherwise WriteRoot skips the inner
            // clients' prefixes. E.g. client B ("B.") over client A ("A.") over TelTrace T:
            // chained, T receives "A.B.Connect"; unchained, T receives "B.Connect".
            if (m_chainPrefix || !(m_inner is TelTraceClient client))
                m_inner?.Write(a_level, MessagePrefix + a_member, a_message);
            else
                client.WriteRoot(a_level, MessagePrefix + a_member, a_message);
        }

        /// <summary>
        /// Walks down nested clients without adding their prefixes until it reaches the first trace
        /// that is not a client, which writes the entry.
        /// </summary>
        private void WriteRoot(TraceLevel a_level, string a_member, string a_message)
        {
            if (m_inner is TelTraceClient client)
                client.WriteRoot(a_level, a_member, a_message);
            else
                m_inner?.Write(a_level, a_member, a_message);
        }

        public void Flush() => m_inner?.Flush();

        /// <summary>
        /// E.g. "Line1." gives "Line1"; null or empty gives null.
        /// </summary>
        internal static string PrefixPart(string a_prefix) => string.IsNullOrEmpty(a_prefix) ? null : a_prefix.TrimEnd('.');
    }

    /// <summary>Trace entry points; messages given as functions are only built when the level is on.</summary>
    public static class TelTraceExtensions
    {
        public static ITelTrace Verify(this ITelTrace a_trace) => a_trace ?? TelTraceClient.Null;

        public static void TRACE(this ITelTrace a_trace, TraceLevel a_level, Func<string> a_message, string a_member)
        {
            // Entries that always pass (Off) are checked as Error, so they are skipped only when
            // no file is open or the level is Off; the message function runs only after this check
            // passes.
            if (a_trace == null || !a_trace.IsEnabled(a_level == TraceLevel.Off ? TraceLevel.Error : a_level))
                return;
            string msg;
            // An exception from the message builder does not escape; its message is written in
            // place of the entry's text.
            try { msg = a_message?.Invoke(); }
            catch (Exception ex) { msg = "<trace message failed: " + ex.Message + ">"; }
            a_trace.Write(a_level, a_member, msg);
        }

        /// <summary>
        /// CallerMemberName fills m with the calling method's name, which becomes the member part
        /// of the line.
        /// </summary>
        public static void TRACE_Error(this ITelTrace t, Exception a_ex, [CallerMemberName] string m = "") => t.TRACE(TraceLevel.Error, () => a_ex?.ToString(), m);
        public static void TRACE_Error(this ITelTrace t, string a_msg, [CallerMemberName] string m = "") => t.TRACE(TraceLevel.Error, () => a_msg, m);
        public static void TRACE_Error(this ITelTrace t, Func<string> a_msg, [CallerMemberName] string m = "") => t.TRACE(TraceLevel.Error, a_msg, m);
        public static void TRACE_Warning(this ITelTrace t, string a_msg, [CallerMemberName] string m = "") => t.TRACE(TraceLevel.Warning, () => a_msg, m);
        public static void TRACE_Warning(this ITelTrace t, Func<string> a_msg, [CallerMemberName] string m = "") => t.TRACE(TraceLevel.Warning, a_msg, m);
        /// <summary>
        /// Writes only the caller's name, with an empty message.
        /// </summary>
        public static void TRACE_Information(this ITelTrace t, [CallerMemberName] string m = "") => t.TRACE(TraceLevel.Info, () => string.Empty, m);
        public static void TRACE_Information(this ITelTrace t, string a_msg, TraceLevel a_level = TraceLevel.Info, [CallerMemberName] string m = "") => t.TRACE(a_level, () => a_msg, m);
        public static void TRACE_Information(this ITelTrace t, Func<string> a_msg, TraceLevel a_level = TraceLevel.Info, [CallerMemberName] string m = "") => t.TRACE(a_level, a_msg, m);
        public static void TRACE_Information(this ITelTrace t, object a_obj, TraceLevel a_level = TraceLevel.Info, [CallerMemberName] string m = "") => t.TRACE(a_level, () => a_obj?.ToString(), m);
        public static void TRACE_Verbose(this ITelTrace t, string a_msg, [CallerMemberName] string m = "") => t.TRACE(TraceLevel.Verbose, () => a_msg, m);
        public static void TRACE_Verbose(this ITelTrace t, Func<string> a_msg, [CallerMemberName] string m = "") => t.TRACE(TraceLevel.Verbose, a_msg, m);
        public static void TRACE_Always(this ITelTrace t, string a_msg, [CallerMemberName] string m = "") => t.TRACE(TraceLevel.Off, () => a_msg, m);
        public static void TRACE_Always(this ITelTrace t, Func<string> a_msg, [CallerMemberName] string m = "") => t.TRACE(TraceLevel.Off, a_msg, m);

        /// <summary>
        /// Only a TelTrace has a file to close; for clients and for null this does nothing.
        /// </summary>
        public static void DisableFileTrace(this ITelTrace t) => (t as TelTrace)?.DisableFileTrace();
    }
}
