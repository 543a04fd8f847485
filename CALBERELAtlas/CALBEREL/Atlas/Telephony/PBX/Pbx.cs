using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CALBEREL.Atlas.Telephony.PBX
{
    /// <summary>Base of a pbx interface: state, properties and the events reported to the owner.</summary>
    public abstract partial class Pbx
    {
        [Flags]
        public enum PbxState
        {
            Disconnected = 0,
            Connected = 0x1,
            Inservice = Connected | 0x2,
            ConnectionLost = Connected | 0x4,
            // Started, not yet in service (a bit of its own: in service replaces it).
            Opened = 0x8, Open = Opened,
            InService = Inservice, Initial = Disconnected, Closed = Disconnected, IS_UNAVAIL = 0x4,
            // Spellings of the FreeSWITCH gateway (003): started is the connected bit, available the in-service bit
            Off = Disconnected,
            Started = Connected,
            UP = Inservice,
            Available = 0x2,
            Err = 0x10,
            // Spellings of the internal-session PBX (003)
            OutOfService = IS_UNAVAIL, Stopped = Disconnected,
        }

        public PbxState State { get; private set; } = PbxState.Disconnected;
        public PropertyCollection Properties { get; private set; }
        public object SyncRoot { get; } = new object();

        /// <summary>Every pbx, line and call event, in the order fired.</summary>
        public event EventHandler<TelEventArgs> OnTelEvent;

        protected void SetProperties(PropertyCollection a_properties) => Properties = a_properties;

        internal protected void SetState(PbxState a_state) => State = a_state;

        internal void Raise(TelEventArgs a_event)
        {
            try { OnTelEvent?.Invoke(this, a_event); }
            catch (Exception ex) { Debug.WriteLine(ex); }
        }
    }

    /// <summary>
    /// A pbx plug-in: holds its properties (pbx, line and static line defaults), its lines and its trace,
    /// and fires pbx and line state to the owner. Plug-ins implement Start/Stop and CreateLine.
    /// </summary>
    public abstract partial class TelPbx : Pbx
    {
        public static readonly Guid PhoneCmdComCategoryGuid = new Guid("5A3E0A55-3E51-4F4A-9B7B-6A0F21C0D2A1");

        private List<Property> m_lineDefaults;
        private List<Property> m_staticDefaults;
        private int m_lastRegCfgHash;

        public event PropertyChangeHandler OnPropertyChange;

        public bool IsInitialized { get; private set; }
        public TelTrace Trace { get; private set; }
        public LineCollection Lines { get; } = new LineCollection();
        public InstalledLines InstalledLines { get; private set; } = new InstalledLines();

        /// <summary>Sets up properties from their definitions and creates the trace; must precede all else.</summary>
        protected void Init(IEnumerable<Property> a_pbx, IEnumerable<Property> a_line, IEnumerable<Property> a_static)
        {
            Trace = CreateTrace() ?? new TelTrace(GetType().Name);
            m_lineDefaults = a_line?.ToList() ?? new List<Property>();
            m_staticDefaults = a_static?.ToList() ?? new List<Property>();
            InstalledLines = new InstalledLines(m_staticDefaults);
            var props = new PropertyCollection(a_pbx);
            // Outside changes of pbx properties are allowed only while disconnected; handlers may allow more.
            props.AllowChange = p => State == PbxState.Disconnected;
            props.OnPropertyChange += (Property p, object o, ref bool a) => OnPropertyChange?.Invoke(p, o, ref a);
            SetProperties(props);
            IsInitialized = true;
        }

        protected void Deinit()
        {
            foreach (var line in Lines.Snapshot)
            {
                try { line.Deinit(); }
                catch (Exception ex) { Trace?.TRACE_Error(ex); }
            }
            Lines.Clear();
            IsInitialized = false;
        }

        public void VerifyInitialized()
        {
            if (!IsInitialized)
                throw new TelException(enumTelErrors.Not_Initialized, this);
        }

        /// <summary>Sets a property as the plug-in itself: no veto; fires the change with a null old value if a_raise.</summary>
        public void SetProperty(string a_name, object a_value, bool a_raise = true) => Properties[a_name].SetInternal(a_value, a_raise);

        public abstract void Start();
        public abstract void Stop();
        /// <summary>A pbx with lines creates its line class here (one without lines, e.g. the internal-session gateway, has none).</summary>
        protected virtual Line CreateLine() => throw new NotSupportedException();
        protected virtual TelTrace CreateTrace() => new TelTrace(GetType().Name);
        /// <summary>Sets the defaults of every line again (e.g. after a setting they depend on changed).</summary>
        protected virtual void OnInitDefaultProperties()
        {
            foreach (var line in Lines.Snapshot)
                line.InitDefaultProperties();
        }
        public virtual string[] StateDescription => new[] { GetType().Name, "    State: " + State };
        public virtual void ShowConfigDialog(int a_hWndParent) => throw new NotSupportedException();
        protected virtual void RegCfgInstalledLines(InstalledLines a_installedLines, ref int a_lastRegCfgHashValue) { }
        public virtual Task<bool> IsValidAddressAsync(string a_address, TelOptions a_options = null) => Task.FromResult(false);
        public virtual Task<string[]> FilterValidAddressesAsync(IEnumerable<string> a_addresses, TelOptions a_options = null) => Task.FromResult(new string[0]);
        public virtual Task<(bool success, Exception lastError, bool? isAuthenticationFailed)> ConnectionTestAsync((string Host, int Port, string Username, string Password) a_pbx, (string Host, int Port, string Username, string Password)? a_proxy = null, string a_connectionType = null, string a_options = null)
            => Task.FromResult<(bool, Exception, bool?)>((false, new NotSupportedException(), null));

        /// <summary>Refreshes the installed lines from the registry configuration (if the plug-in keeps one).</summary>
        public InstalledLines UpdateInstalledLines()
        {
            RegCfgInstalledLines(InstalledLines, ref m_lastRegCfgHash);
            return InstalledLines;
        }

        /// <summary>Creates and initializes a line of this pbx; its properties start from the line defaults.</summary>
        public Line AddLine(string a_lineName, Guid a_lineGuid = default)
        {
            VerifyInitialized();
            var line = CreateLine();
            line.Init(this, a_lineGuid == default ? Guid.NewGuid() : a_lineGuid, a_lineName, m_lineDefaults);
            Lines.Add(line);
            return line;
        }

        public void RemoveLine(Line a_line)
        {
            if (a_line == null || !Lines.Remove(a_line))
                return;
            a_line.Deinit();
        }

        /// <summary>Applies the log settings to the trace: a file and a level (TraceLevel), or off; returns the level as source levels.</summary>
        protected virtual SourceLevels SetLogging(string a_file, enumLogModes2 a_mode, int a_level)
        {
            if (a_mode == enumLogModes2.Off || string.IsNullOrWhiteSpace(a_file))
                Trace.DisableFileTrace();
            else if (Trace.FileName == null || !string.Equals(Trace.FileName, a_file, StringComparison.OrdinalIgnoreCase) || Trace.Level != (TraceLevel)a_level)
                Trace.EnableFileTrace(a_file, (TraceLevel)a_level);
            switch ((TraceLevel)a_level)
            {
                case TraceLevel.Error: return SourceLevels.Error;
                case TraceLevel.Warning: return SourceLevels.Warning;
                case TraceLevel.Info: return SourceLevels.Information;
                case TraceLevel.Verbose: return SourceLevels.Verbose;
                default: return SourceLevels.Off;
            }
        }

        protected virtual void ExecuteLogCommand(int a_command)
        {
            switch ((enumLogCommands)a_command)
            {
                case enumLogCommands.Flush:
                    Trace.Flush();
                    break;
                case enumLogCommands.Reopen:
                    var file = Trace.FileName;
                    var level = Trace.Level;
                    Trace.DisableFileTrace();
                    Trace.EnableFileTrace(file, level);
                    break;
            }
        }

        /// <summary>With this set, an out of service state (IS_UNAVAIL) is reported only with a description (why).</summary>
        protected bool m_enableOutOfServiceEventWithValidDescriptionOnly;

        /// <summary>Sets the pbx state and reports it (with a description, e.g. why it is out of service); returns false if unchanged.</summary>
        protected bool FireOnPbxState(PbxState a_state, string a_description = null)
        {
            if (State == a_state)
                return false;
            SetState(a_state);
            Trace?.TRACE_Information(() => "PbxState=" + a_state + " " + a_description);
            if (m_enableOutOfServiceEventWithValidDescriptionOnly && (a_state & PbxState.IS_UNAVAIL) != 0 && string.IsNullOrEmpty(a_description))
                return true;
            Raise(new TelEventArgs { Kind = TelEventKind.PbxState, PbxState = a_state, Text = a_description });
            return true;
        }

        /// <summary>The state the pbx last gave all its lines (a line opened later takes its part too).</summary>
        internal enumLineStates LineStateOfPbx { get; private set; }

        /// <summary>Sets the state of every open line (a line not yet opened takes it when it opens).</summary>
        protected void FireOnLineState(enumLineStates a_state, object a_reason = null)
        {
            LineStateOfPbx = a_state;
            foreach (var line in Lines.Snapshot)
                if (line.SimpleState != Line.LineState.Closed)
                    line.FireOnLineStateFromPbx(a_state);
        }

        public static void RegisterComCat(Guid a_clsid, Guid a_category)
        {
            using (var key = Registry.ClassesRoot.CreateSubKey($@"CLSID\{a_clsid:B}\Implemented Categories\{a_category:B}"))
            {
            }
        }

        public static void UnregisterComCat(Guid a_clsid, Guid a_category)
        {
            Registry.ClassesRoot.DeleteSubKeyTree($@"CLSID\{a_clsid:B}\Implemented Categories\{a_category:B}", false);
        }
    }

    /// <summary>The lines of a pbx.</summary>
    public class LineCollection
    {
        private readonly List<Line> m_lines = new List<Line>();
        public object SyncRoot { get; } = new object();
        public int Count { get { lock (SyncRoot) return m_lines.Count; } }
        public List<Line> Snapshot { get { lock (SyncRoot) return m_lines.ToList(); } }
        public Line this[Guid a_guid] { get { lock (SyncRoot) return m_lines.FirstOrDefault(x => x.LineGuid == a_guid); } }
        public Line this[int a_index] { get { lock (SyncRoot) return m_lines[a_index]; } }
        internal void Add(Line a_line) { lock (SyncRoot) m_lines.Add(a_line); }
        internal bool Remove(Line a_line) { lock (SyncRoot) return m_lines.Remove(a_line); }
        internal void Clear() { lock (SyncRoot) m_lines.Clear(); }
    }
}
