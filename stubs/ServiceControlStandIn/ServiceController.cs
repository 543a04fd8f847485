// Stand-in for the Windows service control manager, used in place of System.ServiceProcess outside Windows.
// The installed services are files in one folder: the folder named by the environment variable
// SERVICE_CONTROL_DIR (default: <temp>/service-control). A file's name is the service name, its first word the
// state (Running, Stopped, Paused); a second word "refuses-stop" makes Stop fail as a service that does not
// accept the stop control. A service without a file is not installed.
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string a_message) : base(a_message) { }
    }

    public class ServiceController : IDisposable
    {
        private ServiceControllerStatus? m_status;

        public ServiceController(string a_name)
        {
            m_name = a_name;
        }

        private readonly string m_name;

        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("SERVICE_CONTROL_DIR");
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "service-control") : folder;
            }
        }

        private string StateFile => Path.Combine(Folder, m_name);

        private string[] ReadState()
        {
            if (!File.Exists(StateFile))
                throw new InvalidOperationException($"Service {m_name} was not found on computer '.'.");
            return File.ReadAllText(StateFile).Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private void WriteState(ServiceControllerStatus a_status)
        {
            string[] state = ReadState();
            File.WriteAllText(StateFile, a_status + (state.Length > 1 ? " " + state[1] : ""));
            m_status = a_status;
        }

        public string ServiceName
        {
            get { ReadState(); return m_name; }
        }

        /// <summary>The installed services have no display name of their own here: the service name.</summary>
        public string DisplayName => ServiceName;

        /// <summary>false for a service marked refuses-stop, or one not running.</summary>
        public bool CanStop
        {
            get { string[] state = ReadState(); return Status == ServiceControllerStatus.Running && !(state.Length > 1 && state[1] == "refuses-stop"); }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (m_status == null)
                    m_status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), ReadState()[0]);
                return m_status.Value;
            }
        }

        public void Refresh()
        {
            m_status = null;
        }

        public void Start()
        {
            if (Status == ServiceControllerStatus.Running)
                throw new InvalidOperationException($"Cannot start service {m_name}: it is already running.");
            WriteState(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            string[] state = ReadState();
            if (state.Length > 1 && state[1] == "refuses-stop")
                throw new InvalidOperationException($"Cannot stop {m_name} service on computer '.'.");
            WriteState(ServiceControllerStatus.Stopped);
        }

        public void Continue()
        {
            WriteState(ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus a_desiredStatus, TimeSpan a_timeout)
        {
            DateTime end = DateTime.UtcNow + a_timeout;
            while (true)
            {
                Refresh();
                if (Status == a_desiredStatus)
                    return;
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Threading.Thread.Sleep(100);
            }
        }

        public void Dispose() { }
    }
}
