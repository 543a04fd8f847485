using System;

namespace XPhoneServerBackup.contracts
{
    /// <summary>
    /// Contains all information, handling and operations for XPhoneServerBackup program in "GUI" and console mode.
    /// </summary>
    public interface IBackupModel
    {
        /// <summary>
        /// Occurs when one or more log entries are to be written.
        /// </summary>
        event Action<string, enLogMode> OutLog;

        /// <summary>
        /// Occurs when an error is written to the error log.
        /// </summary>
        event Action<string> OutError;
        
        /// <summary>
        /// Occurs when the progress dialog settings are passed to <see cref="IBackupView"/> interface.
        /// </summary>
        event Action<string, int> OutUpdateProgress;

        /// <summary>
        /// Initialize <see cref="BackupModel"/> 
        /// </summary>
        void Initialize();


        /// <summary>
        /// Read XPhoneServerBackup configuration.
        /// </summary>
        /// <returns>Backup configuration.</returns>
        BackupConfigResult ReadConfig();

        /// <summary>
        /// Write parameter to config file.
        /// </summary>
        /// <param name="a_backupConfig"></param>   
        void WriteConfig(BackupConfig a_backupConfig);

        /// <summary>
        /// Creates default configuration.
        /// </summary>
        /// <param name="a_logfileName">The log fully qualified file name.</param>
        void CreateDefaultConfig(string a_logfileName);

        /// <summary>
        /// Sends email notification.
        /// </summary>
        /// <param name="a_mode"></param>
        /// <param name="notification"></param>
        /// <param name="a_successfullBackup"></param>
        /// <param name="a_errorLog"></param>
        void SendEmailNotification(string a_mode, BackupEmailNotification notification, bool a_successfullBackup, string a_errorLog);

        /// <summary>
        /// Start backup.
        /// </summary>
        /// <param name="a_comment">The comment for backup.</param>
        /// <param name="a_backupMode">The a_backup mode.</param>
        void StartBackup(string a_comment, enBackupMode a_backupMode);

        /// <summary>
        /// Start restore.
        /// </summary>
        /// <param name="a_zipFileName">The name of the A_zip file.</param>
        void StartRestore(string a_zipFileName);

        /// <summary>
        /// Start restore with latest backup.
        /// </summary>
        void StartRestoreLatestBackup();

        /// <summary>
        /// Do cancel.
        /// </summary>
        void DoCancel();
    }

}
