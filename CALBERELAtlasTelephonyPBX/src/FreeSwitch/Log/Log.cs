using System.Runtime.CompilerServices;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log
{
    /// <summary>Log priorities and the source-position text of log lines.</summary>
    public static class Log
    {
        /// <summary>
        /// Priorities by syslog severity (lower is more severe). The files spell them in several ways; every spelling is kept,
        /// each on the severity it names.
        /// </summary>
        public enum Prio
        {
            Emergency = 0,
            Alert = 1,
            Crit = 2, Critical = Crit,
            Error = 3, ERROR = Error, CError = Error, EXCEPTION = Error, LOG_ERR = Error,
            Warning = 4, WARNING = Warning, WARN = Warning, LOG_WARNING = Warning,
            Notice = 5, LOG_NOTICE = Notice, High = Notice, HIGH_PRIO = Notice, IMPORTANT = Notice, NORMAL = Notice, Normal = Notice,
            Info = 6, INFO = Info, Information = Info, LOG_INFORMATIONAL = Info, MIDDLE_PRIO = Info, Progress = Info, Default = Info,
            Debug = 7, DEBUG = Debug, VERBOSE = Debug, LOG_DEBUG = Debug,
            Trace = 8,
        }

        /// <summary>"file(line):member(...)" of the caller; callers may also name the member and line themselves.</summary>
        public static string FileInfo([CallerMemberName] string a_function = "", [CallerLineNumber] int a_lineNumber = 0, [CallerFilePath] string a_fileName = "")
        {
            string file = a_fileName ?? "";
            int i = file.LastIndexOfAny(new[] { '\\', '/' });
            if (i >= 0)
                file = file.Substring(i + 1);
            return string.Format("{0}({1}):{2}(...)", file, a_lineNumber, a_function);
        }

        /// <summary>Same as FileInfo, with a file name other than the caller's (e.g. a log path).</summary>
        public static string FileInfo(string a_function, string a_fileName, [CallerLineNumber] int a_lineNumber = 0)
            => FileInfo(a_function, a_lineNumber, a_fileName);
    }

    /// <summary>
    /// The priority names as instance members, so a log object can be asked for them (Log.Prio.Debug where Log is a log object).
    /// </summary>
    public sealed class PrioNames
    {
        internal static readonly PrioNames Instance = new PrioNames();
        private PrioNames() { }
        public Log.Prio Emergency => Log.Prio.Emergency;
        public Log.Prio Alert => Log.Prio.Alert;
        public Log.Prio Crit => Log.Prio.Crit;
        public Log.Prio Critical => Log.Prio.Critical;
        public Log.Prio Error => Log.Prio.Error;
        public Log.Prio ERROR => Log.Prio.ERROR;
        public Log.Prio CError => Log.Prio.CError;
        public Log.Prio EXCEPTION => Log.Prio.EXCEPTION;
        public Log.Prio LOG_ERR => Log.Prio.LOG_ERR;
        public Log.Prio Warning => Log.Prio.Warning;
        public Log.Prio WARNING => Log.Prio.WARNING;
        public Log.Prio LOG_WARNING => Log.Prio.LOG_WARNING;
        public Log.Prio Notice => Log.Prio.Notice;
        public Log.Prio LOG_NOTICE => Log.Prio.LOG_NOTICE;
        public Log.Prio High => Log.Prio.High;
        public Log.Prio HIGH_PRIO => Log.Prio.HIGH_PRIO;
        public Log.Prio IMPORTANT => Log.Prio.IMPORTANT;
        public Log.Prio NORMAL => Log.Prio.NORMAL;
        public Log.Prio Normal => Log.Prio.Normal;
        public Log.Prio Info => Log.Prio.Info;
        public Log.Prio INFO => Log.Prio.INFO;
        public Log.Prio Information => Log.Prio.Information;
        public Log.Prio LOG_INFORMATIONAL => Log.Prio.LOG_INFORMATIONAL;
        public Log.Prio MIDDLE_PRIO => Log.Prio.MIDDLE_PRIO;
        public Log.Prio Progress => Log.Prio.Progress;
        public Log.Prio Default => Log.Prio.Default;
        public Log.Prio Debug => Log.Prio.Debug;
        public Log.Prio DEBUG => Log.Prio.DEBUG;
        public Log.Prio VERBOSE => Log.Prio.VERBOSE;
        public Log.Prio LOG_DEBUG => Log.Prio.LOG_DEBUG;
    }
}
