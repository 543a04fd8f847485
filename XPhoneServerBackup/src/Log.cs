/*
 * Writes timestamped, tagged lines to a log file under a fixed data directory, and for the
 * application log only, entries to the Windows event log. Init must run before any write. It picks
 * the file name, decides whether this is the application log, and opens the shared writer that
 * WriteToFile and DeInit then use. WriteLog echoes each message to the console and routes it by
 * mode to the file, the event log or both. WriteError writes to the file and the console. Failures
 * inside the logger go to the event log and are not thrown.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace XPhoneServerBackup
{
    /// <summary>
    /// Log, LogAndEvent, Warning and Error write to the file. The Event* modes write only to the event
    /// log.
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Shared appending writer opened by InitTextWriter and closed by DeInit. It stays null if
        /// Init was not called or opening failed, and then each WriteToFile call ends in its catch.
        /// </summary>
        private TextWriter tw = null;
        /// <summary>
        /// Set only when Init gets no file name. WriteToEventLog returns at once unless this is
        /// true, so a named log never writes event-log entries, not even for the Event modes.
        /// </summary>
        private bool _isAppLog = false;
        /// <summary>
        /// Suffix for the next fallback file name. It starts at 0 and grows by one for each refused
        /// file.
        /// </summary>
        private int _logfileNameCounter;

        /// <summary>
        /// Serializes WriteToFile so lines written from several threads are not interleaved in the
        /// one writer.
        /// </summary>
        private object errorFileLock = new object();

        internal string LogFileName { get; set; }
        /// <summary>
        /// Each read creates the directory if it is missing, so callers can combine paths with it
        /// without checking.
        /// </summary>
        public string LogDir
        {
            get
            {
                if (!Directory.Exists(@"C:\ProgramData\CALBEREL\Backup\Log"))
                {
                    Directory.CreateDirectory(@"C:\ProgramData\CALBEREL\Backup\Log");
                }
                return @"C:\ProgramData\CALBEREL\Backup\Log";
            }
        }
        /// <summary>
        /// Protokoll starten
        /// </summary>
        public void Init(string a_logFileName)
        {
            try
            {
                if (string.IsNullOrEmpty(a_logFileName))
                {
                    // An empty name gives the application log, with the date as yyyyMMdd in the
                    // name, so each day gets its own file and later runs on the same day append to
                    // it.
                    LogFileName = Path.Combine(LogDir, string.Format("{0}{1:yyyyMMdd}.log", "XPhoneServerBackup_", DateTime.Now));
                    _isAppLog = true;
                }
                else
                {
                    // A given name is used in place of the date, e.g. "Restore" gives
                    // XPhoneServerBackup_Restore.log, and no event-log output follows.
                    LogFileName = Path.Combine(LogDir, string.Format("{0}{1}.log", "XPhoneServerBackup_", a_logFileName));
                }
                Directory.CreateDirectory(LogDir);
                InitTextWriter();
            }
            catch (Exception ex)
            {
                WriteToEventLog(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// TextWriter initialisieren und ggf. erhöhen wenn Datei nicht existiert
        /// </summary>
        private void InitTextWriter()
        {
            // Retries only while the file is refused. If X.log is refused the next try is X_0.log;
            // if that is refused too, it is X_0_1.log, because the suffix is added to the current
            // name.
            bool ready = false;
            while (!ready)
            {
                try
                {
                    // The second argument opens the file for appending, so an existing log keeps
                    // its lines.
                    tw = new StreamWriter(Path.Combine(new string[] { LogFileName }), true);
                    ready = true;
                }
                catch (UnauthorizedAccessException)
                {
                    ready = false;
                    LogFileName = string.Format(@"{0}\{1}_{2}.log", Path.GetDirectoryName(LogFileName), Path.GetFileNameWithoutExtension(LogFileName), _logfileNameCounter++);
                }
                catch (Exception ex)
                {
                    // Any other error ends the loop with no writer; it is reported to the event
                    // log.
                    ready = true;
                    WriteToEventLog(ex.ToString(), EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Info ins Protokoll schreiben
        /// </summary>
        public void WriteLog(string a_message, enLogMode a_mode)
        {
            // The console echo happens for every mode, before the mode is checked.
            Console.WriteLine(a_message);
            if (a_mode == enLogMode.Log)
                WriteToFile(a_message, MsgType.Debug);
            if (a_mode == enLogMode.Warning)
                WriteToFile(a_message, MsgType.Warning);
            if (a_mode == enLogMode.Error)
                WriteToFile(a_message, MsgType.Error);
            if (a_mode == enLogMode.Event)
                WriteToEventLog(a_message, EventLogEntryType.Information);
            if (a_mode == enLogMode.EventWarning)
                WriteToEventLog(a_message, EventLogEntryType.Warning);
            if (a_mode == enLogMode.EventError)
                WriteToEventLog(a_message, EventLogEntryType.Error);
            if (a_mode == enLogMode.LogAndEvent)
            {
                WriteToFile(a_message, MsgType.Debug);
                WriteToEventLog(a_message, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Error ins Protokoll schreiben
        /// </summary>
        public void WriteError(string a_error)
        {
            WriteToFile(a_error, MsgType.Error);
            Console.WriteLine(a_error);

        }

        /// <summary>
        /// Stream writer schreibt Nachricht in Datei
        /// </summary>
        private void WriteToFile(string a_message, MsgType a_msgType)
        {
            lock (errorFileLock)
            {
                try
                {
                    string messageTag = string.Empty;

                    switch (a_msgType)
                    {
                        case MsgType.Debug:
                            messageTag = "INF";
                            break;
                        case MsgType.Warning:
                            messageTag = "WRN";
                            break;
                        case MsgType.Error:
                            messageTag = "ERR";
                            break;
                    }

                    // Line layout is the current date and time in the current culture, the tag,
                    // then the message, e.g. "... INF Backup started". Flush after each line keeps
                    // the file current if the process ends without DeInit.
                    tw.WriteLine(string.Format("{0} {1} {2}", DateTime.Now, messageTag, a_message));
                    tw.Flush();
                }
                catch (Exception ex)
                {
                    WriteToEventLog(ex.ToString(), EventLogEntryType.Error);
                }
            }
        }


        /// <summary>
        /// In das Ereignislog schreiben
        /// </summary>
        private void WriteToEventLog(string a_message, EventLogEntryType a_type)
        {
            // Named logs, and the application log before Init has set the flag, write nothing to
            // the event log.
            if (!_isAppLog)
            {
                return;
            }

            // Event Log
            try
            {
                const string source = "CALBEREL XPhone Server Backup";
                // Registers the source in the Application log on first use. Any failure here or
                // while writing is swallowed, so event logging never throws.
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "Application");
                }

                var log = new EventLog { Source = source };

                log.WriteEntry(a_message, a_type);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Protokoll beenden
        /// </summary>
        public void DeInit()
        {
            try
            {
                tw.Close();
            }
            catch (Exception ex)
            {
                WriteToEventLog(ex.ToString(), EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// Maps to the file tags: Debug is INF, Warning is WRN and Error is ERR.
        /// </summary>
        private enum MsgType
        {
            Error,
            Warning,
            Debug
        }
    }
}
