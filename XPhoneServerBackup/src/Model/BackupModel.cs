/*
 * Connects the view to configuration, backup, restore and mail helpers, and relays their log,
 * error and progress messages through its own three events. Initialize must run before any other
 * member, because it builds each helper and wires its events, and every later call relies on those
 * fields. Backup and restore calls reread the configuration each time and do nothing when none
 * exists. Restoring the latest backup picks the newest zip by creation time. Mail notifications
 * use fixed texts in test mode and formatted status texts otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using XPhoneServerBackup.contracts;

namespace XPhoneServerBackup.Model
{
    public class BackupModel : IBackupModel
    {
        private ConfigurationHelper _configHelper;
        private ATBackup _backup;
        private ATRestore _restore;
        private MailFactory _mailFactory;

        public event Action<string, enLogMode> OutLog;
        public event Action<string> OutError;
        public event Action<string, int> OutUpdateProgress;

        public void Initialize()
        {
            _configHelper = new ConfigurationHelper();

            // The forwarding handlers raise OutLog and OutError without a null check, so both need
            // a subscriber before any helper raises a message.
            _configHelper.OutLog += (string message, enLogMode mode) => { OutLog(message, mode); };
            _configHelper.OutErrorLog += (string message) => { OutError(message); };

            // Called after the handlers are attached, so messages raised during initialization
            // reach this model's events.
            _configHelper.Initialize();

            _backup = new ATBackup(this);
            _backup.OutLog += (string message, enLogMode mode) => { OutLog(message, mode); };
            _backup.OutErrorLog += (string message) => { OutError(message); };
            // Unlike the log and error relays, progress goes through UpdateProgressGUI, which
            // tolerates a missing subscriber.
            _backup.OutUpdateProgress += (string a_status, int step) => UpdateProgressGUI(a_status, step);

            _restore = new ATRestore(this);
            _restore.OutLog += (string message, enLogMode mode) => { OutLog(message, mode); };
            _restore.OutErrorLog += (string message) => { OutError(message); };
            _restore.OutUpdateProgress += (string a_status, int step) => UpdateProgressGUI(a_status, step);

            _mailFactory = new MailFactory();
            _mailFactory.OutLog += (string message, enLogMode mode) =>
            {
                OutLog(message, mode);
            };
            _mailFactory.OutErrorLog += (string message) => { OutError(message); };
        }


        public BackupConfigResult ReadConfig()
        {
            return _configHelper.ReadConfig();
        }

        public void WriteConfig(BackupConfig a_backupConfig)
        {
            _configHelper.WriteConfig(a_backupConfig);
        }

        public void CreateDefaultConfig(string a_logfileName)
        {
            _configHelper.CreateDefaultConfig(a_logfileName);
        }

        /// <summary>
        /// Cancels both operations, regardless of which one is running.
        /// </summary>
        public void DoCancel()
        {
            _backup.Cancel();
            _restore.Cancel();
        }

        /// <summary>
        /// "TestMode" is matched exactly and case-sensitively, and only in that mode is a message
        /// box shown, for success or failure. Otherwise the subject combines today's date, a
        /// success or failure word and the machine name. The error log file is attached only when
        /// its path is non-empty and the file exists. A failed send outside test mode produces no
        /// message here.
        /// </summary>
        public void SendEmailNotification(string a_mode, BackupEmailNotification notification, bool successfullBackup, string ErrorLog)
        {
            if (a_mode.Equals("TestMode"))
            {
                _mailFactory.Subject = ResX.Cap_Testmail_Subject_BackupServer;
                _mailFactory.Body = ResX.Cap_Testmail_Body_BackupServer;
            }
            else
            {
                _mailFactory.Subject = string.Format(ResX.Cap_MailNotificationSubject, DateTime.Today.ToShortDateString(), successfullBackup ? ResX.Cap_Successfull : ResX.Cap_Failed, System.Environment.MachineName);
                if (successfullBackup)
                    _mailFactory.Body = string.Format(ResX.Cap_MailNotificationBodySuccessfull, System.Environment.MachineName);
                else
                    _mailFactory.Body = string.Format(ResX.Cap_MailNotificationBodyWithErrors, System.Environment.MachineName);
                if (!string.IsNullOrEmpty(ErrorLog) && File.Exists(ErrorLog))
                {
                    _mailFactory.ErrorLog = ErrorLog;
                }
            }

            if (_mailFactory.Send(notification, 3))
            {
                if (a_mode.Equals("TestMode"))
                    MessageBox.Show(ResX.Inf_TestmailSent, ResX.Cap_SendTestmail, MessageBoxButtons.OK);
            }
            else
            {
                if (a_mode.Equals("TestMode"))
                    MessageBox.Show(string.Format(ResX.Err_TestmailNotSent, _mailFactory.ErrorMessage), ResX.Cap_SendTestmail, MessageBoxButtons.OK);
            }
        }

        public void StartBackup(string a_comment, enBackupMode a_backupMode)
        {
            // The configuration is reread on every start, so settings saved with WriteConfig apply
            // to the next run. SetConfiguration must precede StartBackup. Without a stored
            // configuration the call returns silently.
            BackupConfigResult result = _configHelper.ReadConfig();
            if (result.hasConfig)
            {
                _backup.SetConfiguration(result.Config);
                _backup.StartBackup(a_comment, a_backupMode);
            }
        }

        public void StartRestore(string a_zipFileName)
        {
            BackupConfigResult result = _configHelper.ReadConfig();
            if (result.hasConfig)
            {
                _restore.SetConfiguration(result.Config);
                _restore.RestoreServer(a_zipFileName);
            }
        }

        public void StartRestoreLatestBackup()
        {
            BackupConfigResult result = _configHelper.ReadConfig();
            if (!result.hasConfig)
            {
                return;
            }

            _restore.SetConfiguration(result.Config);

            // Get the latest backup zip file from the configured backup directory
            string latestBackupFile = GetLatestBackupZipFile(result.Config.BackupDir);
            // Null covers both a missing directory and an exception while listing;
            // GetLatestBackupZipFile has already reported the exception case.
            if (latestBackupFile != null)
            {
                OutLog("StartRestoreLatestBackup: Starting restore from latest backup file: " + latestBackupFile, enLogMode.Log);
                _restore.RestoreServer(latestBackupFile);
            }
            else
            {
                OutError("StartRestoreLatestBackup: No backup zip files found in backup directory '" + result.Config.BackupDir + "'.");
            }
        }

        /// <summary>
        /// Gets the most recently created backup zip file from the specified directory
        /// </summary>
        /// <param name="backupDir">The backup directory to search in</param>
        /// <returns>The full path to the latest backup zip file, or null if none found</returns>
        private string GetLatestBackupZipFile(string backupDir)
        {
            try
            {
                // A missing directory returns null without reporting anything here; the caller
                // then reports that no zip was found.
                if (!Directory.Exists(backupDir))
                {
                    return null;
                }

                // Search for all zip files in the backup directory
                string[] zipFiles = Directory.GetFiles(Path.GetFullPath(backupDir), "*.zip");

                if (zipFiles.Length == 0)
                {
                    return null;
                }

                // Sort by creation time descending and return the first (most recent)
                return zipFiles.OrderByDescending(f => File.GetCreationTime(f)).First();
            }
            catch (Exception ex)
            {
                OutError("Getting latest backup from folder: " + $"Error accessing backup directory '{backupDir}': {ex.Message}");
                return null;
            }
        }

        private void UpdateProgressGUI(string a_status, int a_step)
        {
            if (OutUpdateProgress != null)
            {
                OutUpdateProgress(a_status, a_step);
            }
        }
    }
}
