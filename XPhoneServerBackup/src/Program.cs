/*
 * Entry point of the backup tool. When it is not run as administrator, it relaunches itself
 * elevated, unless the arguments ask for a command-line backup or restore. It then sets the
 * resource culture from the arguments or the UI language. The controller runs while the process
 * holds a machine-wide mutex named after the assembly GUID, so only one instance works at a time.
 * Another instance waits two seconds, then shows a warning, or writes it to the event log when no
 * message box can be shown.
 */
using System;
using System.Globalization;
using System.Threading;
using Diagnostics = System.Diagnostics;
using System.Xml.Serialization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Resources;
using System.Security.Principal;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using XPhoneServerBackup.Controller;



namespace XPhoneServerBackup
{
    static class Program
    {
        [STAThread]
        static void Main(string[] a_args)
        {
            // Command-line backup and restore runs go on without elevation; any other run is
            // handed to an elevated copy.
            if (!Tools.IsAnAdministrator() && !IsCommandLineOperation(a_args))
            {
                // The elevated start runs on its own thread while this process returns from Main.
                var thread = new Thread(() => { Tools.StartMeAsAdmin(); });
                thread.Start();
                Application.Exit();
                return;
            }

            SetLanguage(a_args);

            // GetValue(0) needs the assembly to carry a GuidAttribute; its value names the mutex.
            var attribute = (GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0);
            string guid = attribute.Value;

            // The Global\ prefix makes the mutex shared across sessions, e.g. a GUID value abc
            // gives Global\{abc}.
            string mutexID = string.Format("Global\\{{{0}}}", guid);
            bool result;
            using (Mutex mutex = new Mutex(false, mutexID, out result))
            {
                bool hasHandle = false;
                try
                {
                    try
                    {
                        // Waits up to 2000 ms for ownership; a timeout is turned into
                        // TimeoutException to reach the warning path.
                        hasHandle = mutex.WaitOne(2000, false);
                        if (!hasHandle)
                        {
                            throw new System.TimeoutException("Timeout waiting for exclusive access");
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        // The mutex was abandoned in another process, it will still get acquired
                        hasHandle = true;
                    }

                    // The controller does all the work in its constructor, so the mutex stays held
                    // until the whole run ends.
                    new BackupController(a_args);
                }
                catch (System.TimeoutException)
                {
                    try
                    {
                        MessageBox.Show(ResX.Err_OnlyOneInstanceAllowed, ResX.Err_OnlyOneInstanceAllowedTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    catch (Exception)
                    {   //eingeschränkte bzw keine Rechte um eine MessageBox anzuzeigen
                        Write_2_EventLog(ResX.Err_OnlyOneInstanceAllowed);
                    }
                }
                finally
                {
                    // Release only a mutex this process owns, which includes the abandoned case
                    // above.
                    if (hasHandle)
                        mutex.ReleaseMutex();
                }

            }
        }

        /// <summary>
        /// Exact, case-sensitive match of the four switches; "/Backup" does not count.
        /// </summary>
        private static bool IsCommandLineOperation(string[] a_args)
        {
            return a_args.Contains("/backup") || a_args.Contains("-backup") || a_args.Contains("/restoreLatest") || a_args.Contains("-restoreLatest");
        }

        /// <summary>
        /// The first argument matching -language= or /language= with de or en wins, ignoring case,
        /// e.g. "/Language=DE" gives German. Without one, German is used only when the UI language
        /// is German, otherwise English.
        /// </summary>
        private static void SetLanguage(string[] a_args)
        {
            bool languageSet = false;
            foreach (string s in a_args)
            {
                if (s.ToLower().Equals("-language=de") || s.ToLower().Equals("/language=de"))
                {
                    ResX.Culture = new CultureInfo("de");
                    languageSet = true;
                    break;
                }
                else if (s.ToLower().Equals("-language=en") || s.ToLower().Equals("/language=en"))
                {
                    ResX.Culture = new CultureInfo("en");
                    languageSet = true;
                    break;
                }
            }
            if (!languageSet)
            {
                if (Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.Equals("de"))
                {
                    ResX.Culture = new CultureInfo("de");
                }
                else
                {
                    ResX.Culture = new CultureInfo("en");
                }
            }
        }
        /// <summary>
        /// Uses the same event source as Log. Errors, such as missing rights to create the source,
        /// are swallowed.
        /// </summary>
        private static void Write_2_EventLog(string a_msg)
        {
            try
            {
                const string source = "CALBEREL XPhone Server Backup";
                if (!Diagnostics.EventLog.SourceExists(source))
                {
                    Diagnostics.EventLog.CreateEventSource(source, "Application");
                }

                var log = new Diagnostics.EventLog { Source = source };

                log.WriteEntry(a_msg, Diagnostics.EventLogEntryType.Warning);
            }
            catch
            {
                //keine Schreibrechte
            }
        }
    }
}
