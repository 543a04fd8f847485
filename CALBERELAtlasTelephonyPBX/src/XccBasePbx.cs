/*
 * Shared base for PBX implementations driven over an XCC session. Logging reconfiguration is
 * debounced: each UpdateLogging call takes a ticket, and after a three-second delay only the
 * newest ticket applies the LogFile, LogMode2 and LogLevel properties. Setting
 * ConfigWrittenCompleted to true raises OnConfigWrittenCompleted while SyncRoot is held. Disposal
 * runs Deinit once, and ACL network lists are built from pipe-separated CIDR strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Log;

namespace CALBEREL.Atlas.Telephony.PBX
{
    public abstract class XccBasePbx : TelPbx, IDisposable
    {
        private FreeSwitch.SessionControl m_sessionControl;
        /// <summary> Already taken B2bua ports. </summary>
        protected static ConcurrentDictionary<string, Tuple<int,int>> m_globalB2buaPorts;
        protected static object m_b2buaPortCacheLock = new object();
        private XccLog m_log;

        protected List<Property> PropsPbx { get; private set; }
        protected XccLog Log
        {
            get
            {
                // Created on first access, so CreateTrace and every later Write share one XccLog
                // instance.
                if (m_log == null)
                    m_log = new XccLog(new TelTrace("XCC_PBX"));

                return m_log;
            }
        }
        public FreeSwitch.SessionControl XccSession
        {
            get => m_sessionControl;
            set
            {
                if (m_sessionControl == null || !Equals(m_sessionControl, value))
                    m_sessionControl = value;
            }
        }

        protected const string PhoneCmdProxyStartMsg = "DoNotWriteError";
        protected const string ErrorXccConnection = "XCC Connection is down!";
        protected const string ErrorSipConnection = "SIP Connection is down!";
        protected const string ErrorSipConfiguration = "SIP Configuration Exception!";

        protected int m_xccErrorCounter;
        protected bool m_disposed;

        protected bool XccIsUp { get; set; }
        protected bool m_configWrittenComplete;
        internal bool ConfigWrittenCompleted
        {
            get => m_configWrittenComplete;
            set
            {
                using (TimedLock.Lock(SyncRoot))
                {
                    Log.Write(FreeSwitch.Log.Log.FileInfo(), FreeSwitch.Log.Log.Prio.Debug, $"Setting ConfigWrittenCompleted to {value}");
                    m_configWrittenComplete = value;

                    // Setting false only records the flag; the event fires only when the value set
                    // is true, including repeated sets of true.
                    if (!value)
                        return;

                    OnConfigWrittenCompleted?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        public event EventHandler OnConfigWrittenCompleted;
        
        protected XccBasePbx()
        { PropsPbx = new List<Property>() ; }
        
        protected override TelTrace CreateTrace() => Log.Trace;

        [Flags]
        public enum LoggingChangeState
        {
            NONE = 0x00,
            LEVEL = 0x01,
            FILE = 0x02,
            MODE = 0x04,
            COMPLETE = LEVEL | MODE | FILE,
        }
        
        private static readonly TimeSpan m_loggingChangeDelay = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Ticket counter incremented per request; m_loggingChangeDone holds the last ticket whose
        /// apply attempt finished.
        /// </summary>
        private long m_loggingChangePending = 0;
        private long m_loggingChangeDone = 0;

        protected void UpdateLogging(bool a_syncWait = false)
        {
            // Example: three calls within three seconds get tickets 1, 2 and 3; when their delays
            // expire, only the continuation holding 3 still matches the pending counter and
            // applies the settings, while the other two only wait if asked to.
            long change = Interlocked.Increment(ref m_loggingChangePending);
            Task task = Task.Delay(m_loggingChangeDelay).ContinueWith((t) =>
            {
                try
                {
                    if (change == m_loggingChangePending)
                    {
                        try
                        {
                            SetLogging((string)Properties["LogFile"].Value, (enumLogModes2)Properties["LogMode2"].Value, (int)Properties["LogLevel"].Value);
                        }
                        finally
                        {
                            // Recorded in finally so waiting callers are released even if
                            // SetLogging throws.
                            Interlocked.Exchange(ref m_loggingChangeDone, change);
                        }
                    }
                    else if (a_syncWait)
                    {
                        // A superseded caller that wants to wait polls until a later ticket has
                        // finished, giving up after eleven 500 ms sleeps (about 5.5 s).
                        int i = 0;
                        while (Interlocked.Read(ref m_loggingChangeDone) < change)
                        {
                            if (i++ > 10)
                                break;

                            Thread.Sleep(500);
                        }
                    }
                }
                catch { /* intentionally left empty */ }
            });

            // Blocks for the delay plus any apply or poll time; exceptions inside the continuation
            // are swallowed, so this wait does not rethrow them.
            if (a_syncWait)
                task.Wait();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag lets repeated Dispose calls run Deinit only once; a false argument does
            // nothing.
            if (disposing && !m_disposed)
            {
                m_disposed = true;
                Deinit();
            }
        }

        internal static string GetAssemblyFileVersion()
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
            catch { }

            // Fallback when reading the version info throws.
            return "?.?.?.?";
        }

        protected bool TryGetAclNetworkList(
            string a_nodeName,
            string a_defaultBehavior,
            string a_aclRules,
            out aclConfigurationNetworklistsList a_aclNetworkList)
        {
            a_aclNetworkList = null;

            // All three inputs are required; any null or empty one yields false with a null list.
            if (string.IsNullOrEmpty(a_nodeName) ||
                string.IsNullOrEmpty(a_defaultBehavior) ||
                string.IsNullOrEmpty(a_aclRules))
            {
                return false;
            }

            try
            {
                var nodes = new List<aclConfigurationNetworklistsListNode>();
                // Empty segments are dropped, so "a||b|" gives two nodes; a string of only pipes
                // yields an empty node array yet still returns true.
                foreach (string cidr in a_aclRules.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var node = new aclConfigurationNetworklistsListNode();
                    node.type = a_defaultBehavior == "allow" ? "deny" : "allow";
                    node.cidr = cidr;

                    nodes.Add(node);
                }

                var list = new aclConfigurationNetworklistsList();
                list.name = a_nodeName;
                list.@default = a_defaultBehavior;
                list.node = nodes.ToArray();

                a_aclNetworkList = list;
                return true;
            }
            catch (Exception exc)
            {
                // Failures are logged and reported as false, leaving the out list null.
                Log.Write(FreeSwitch.Log.Log.FileInfo(), exc);
            }

            return false;
        }
    }
}
