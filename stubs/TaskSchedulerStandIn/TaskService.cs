// Stand-in for the Windows Task Scheduler (the TaskScheduler library's TaskService), used in its place outside Windows,
// where the real library needs the Windows Task Scheduler through COM. Registered tasks are kept in one XML file, named
// by the environment variable TASK_SCHEDULER_FILE (default: <temp>/task-scheduler.xml). It registers and finds tasks;
// it does not run them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskTriggerType { Event = 0, Time = 1, Daily = 2, Weekly = 3, Monthly = 4, MonthlyDOW = 5, Idle = 6, Registration = 7, Boot = 8, Logon = 9 }

    public enum TaskLogonType { None = 0, Password = 1, S4U = 2, InteractiveToken = 3, Group = 4, ServiceAccount = 5, InteractiveTokenOrPassword = 6 }

    public abstract class Trigger
    {
        protected Trigger(TaskTriggerType a_type) { TriggerType = a_type; }
        public TaskTriggerType TriggerType { get; }
        public bool Enabled { get; set; } = true;
        public DateTime StartBoundary { get; set; }
        public TimeSpan ExecutionTimeLimit { get; set; }
    }

    public class DailyTrigger : Trigger { public DailyTrigger() : base(TaskTriggerType.Daily) { } }

    [Flags]
    public enum DaysOfTheWeek : short { Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64 }

    public class WeeklyTrigger : Trigger
    {
        public WeeklyTrigger(DaysOfTheWeek a_daysOfWeek = DaysOfTheWeek.Sunday) : base(TaskTriggerType.Weekly) { DaysOfWeek = a_daysOfWeek; }
        public DaysOfTheWeek DaysOfWeek { get; }
    }

    public class MonthlyTrigger : Trigger
    {
        public MonthlyTrigger(int a_dayOfMonth = 1) : base(TaskTriggerType.Monthly) { DaysOfMonth = new[] { a_dayOfMonth }; }
        public int[] DaysOfMonth { get; }
    }

    public abstract class Action { }

    public class ExecAction : Action
    {
        public ExecAction(string a_path, string a_arguments) { Path = a_path; Arguments = a_arguments; }
        public string Path { get; }
        public string Arguments { get; }
    }

    public class RegistrationInfo
    {
        private readonly Task m_task;
        internal RegistrationInfo(Task a_task) { m_task = a_task; }
        internal string m_description;
        /// <summary>
        /// Setting the description here writes the whole task to the store file at once; in the
        /// real TaskScheduler library, changes to a task's definition take effect only when the
        /// task is registered again, for example with RegisterChanges.
        /// </summary>
        public string Description { get => m_description; set { m_description = value; m_task.Save(); } }
    }

    public class TaskPrincipal
    {
        public string UserId { get; internal set; }
        public TaskLogonType LogonType { get; internal set; }
        public override string ToString() => UserId;
    }

    public class TaskDefinition
    {
        internal TaskDefinition(Task a_task) { RegistrationInfo = new RegistrationInfo(a_task); }
        public List<Trigger> Triggers { get; } = new List<Trigger>();
        public List<Action> Actions { get; } = new List<Action>();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public RegistrationInfo RegistrationInfo { get; }
    }

    public class Task
    {
        internal Task(string a_path) { Path = a_path; Definition = new TaskDefinition(this); }
        public string Path { get; }
        public string Name => Path.Split('\\').Last();
        public TaskDefinition Definition { get; }
        internal void Save() => TaskService.Store(this);
    }

    public class TaskService : IDisposable
    {
        public static string StoreFile
        {
            get
            {
                string file = Environment.GetEnvironmentVariable("TASK_SCHEDULER_FILE");
                return string.IsNullOrEmpty(file) ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "task-scheduler.xml") : file;
            }
        }

        private static readonly object s_lock = new object();

        private static XDocument Load() => File.Exists(StoreFile) ? XDocument.Load(StoreFile) : new XDocument(new XElement("Tasks"));

        public Task AddTask(string a_path, Trigger a_trigger, Action a_action, string a_userId, string a_password, TaskLogonType a_logonType)
        {
            var task = new Task(a_path);
            task.Definition.Triggers.Add(a_trigger);
            task.Definition.Actions.Add(a_action);
            task.Definition.Principal.UserId = a_userId;
            task.Definition.Principal.LogonType = a_logonType;
            Store(task);
            return task;
        }

        /// <summary>The first task of that name (in any folder when a_searchAllFolders, else in the root folder); null if none.</summary>
        public Task FindTask(string a_name, bool a_searchAllFolders)
        {
            lock (s_lock)
            {
                XElement found = Load().Root.Elements("Task").FirstOrDefault(t =>
                    a_searchAllFolders ? ((string)t.Attribute("path")).Split('\\').Last() == a_name : (string)t.Attribute("path") == a_name);
                return found == null ? null : Read(found);
            }
        }

        internal static void Store(Task a_task)
        {
            lock (s_lock)
            {
                XDocument doc = Load();
                doc.Root.Elements("Task").Where(t => (string)t.Attribute("path") == a_task.Path).Remove();
                // Only ExecAction actions are written to the store, so other kinds of action are
                // missing when the task is read back; the real Task Scheduler keeps every action
                // of a task.
                doc.Root.Add(new XElement("Task", new XAttribute("path", a_task.Path),
                    new XAttribute("user", a_task.Definition.Principal.UserId ?? ""),
                    new XAttribute("logonType", a_task.Definition.Principal.LogonType),
                    new XAttribute("description", a_task.Definition.RegistrationInfo.m_description ?? ""),
                    a_task.Definition.Triggers.Select(t => new XElement("Trigger", new XAttribute("type", t.TriggerType),
                        new XAttribute("enabled", t.Enabled), new XAttribute("start", t.StartBoundary),
                        new XAttribute("limit", t.ExecutionTimeLimit), new XAttribute("days", (t as WeeklyTrigger)?.DaysOfWeek.ToString()
                            ?? (t as MonthlyTrigger)?.DaysOfMonth[0].ToString() ?? ""))),
                    a_task.Definition.Actions.OfType<ExecAction>().Select(a => new XElement("Exec",
                        new XAttribute("path", a.Path), new XAttribute("arguments", a.Arguments ?? "")))));
                doc.Save(StoreFile);
            }
        }

        private static Task Read(XElement a_element)
        {
            var task = new Task((string)a_element.Attribute("path"));
            task.Definition.Principal.UserId = (string)a_element.Attribute("user");
            task.Definition.Principal.LogonType = (TaskLogonType)Enum.Parse(typeof(TaskLogonType), (string)a_element.Attribute("logonType"));
            task.Definition.RegistrationInfo.m_description = (string)a_element.Attribute("description");
            foreach (XElement t in a_element.Elements("Trigger"))
            {
                var type = (TaskTriggerType)Enum.Parse(typeof(TaskTriggerType), (string)t.Attribute("type"));
                string days = (string)t.Attribute("days");
                Trigger trigger = type == TaskTriggerType.Daily ? new DailyTrigger() : type == TaskTriggerType.Weekly
                    ? (Trigger)new WeeklyTrigger((DaysOfTheWeek)Enum.Parse(typeof(DaysOfTheWeek), days)) : new MonthlyTrigger(int.Parse(days));
                trigger.Enabled = (bool)t.Attribute("enabled");
                trigger.StartBoundary = (DateTime)t.Attribute("start");
                trigger.ExecutionTimeLimit = (TimeSpan)t.Attribute("limit");
                task.Definition.Triggers.Add(trigger);
            }
            foreach (XElement a in a_element.Elements("Exec"))
                task.Definition.Actions.Add(new ExecAction((string)a.Attribute("path"), (string)a.Attribute("arguments")));
            return task;
        }

        /// <summary>
        /// Disposing does nothing in this stub; the real TaskService releases its connection to the
        /// Task Scheduler.
        /// </summary>
        public void Dispose() { }
    }
}
