// The logs on the telephony framework's traces (CALBERELAtlas): a log with a trace writes its lines there.
using System.Diagnostics;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log
{
    public abstract partial class LogBase
    {
        /// <summary>The telephony trace the lines go to.</summary>
        public TelTrace Trace { get; protected set; }
        /// <summary>Where the lines go when not to Trace itself (a line's trace client).</summary>
        protected ITelTrace Sink { get; set; }

        partial void TraceLine(Log.Prio a_prio, string a_line, ref bool a_written)
        {
            var sink = Sink ?? Trace;
            if (sink == null)
                return;
            var level = a_prio <= Log.Prio.Error ? TraceLevel.Error : a_prio == Log.Prio.Warning ? TraceLevel.Warning
                : a_prio <= Log.Prio.Info ? TraceLevel.Info : TraceLevel.Verbose;
            sink.Write(level, Prefix, a_line);
            a_written = true;
        }
    }

    public partial class XccLog
    {
        public XccLog(TelTrace a_trace) : this(a_trace, "") { }

        public XccLog(TelTrace a_trace, string a_prefix) : base(a_prefix ?? "") { Trace = a_trace; }
    }

    public partial class XccLineLog
    {
        public XccLineLog(ITelTrace a_trace, string a_prefix) : base(a_prefix ?? "") { Trace = a_trace as TelTrace; Sink = a_trace; }
    }
}
