using System;
using XPhoneServerBackup.View;

namespace XPhoneServerBackup.contracts
{
    /// <summary>
    /// Contains all information, handling and operations for XPhoneServerBackup program in "GUI" mode.
    /// </summary>
    public interface IBackupView
    {
        #region Events

        /// <summary>
        /// Occurs when one or more log entries are to be written.
        /// </summary>
        event Action<string, enLogMode> OutLog;

        /// <summary>
        /// Occurs when an error is written to the error log.
        /// </summary>
        event Action<string> OutError;

        /// <summary>
        /// Occurs when the backup is canceled.
        /// Should stop all activities.
        /// </summary>
        event Action OutCancelRequested;
        
        /// <summary>
        /// Occurs when the form has been completely opened.
        /// </summary>
        event Action OutFormShown;

        /// <summary>
        /// Occurs when model should start backup.
        /// </summary>
        event Action<string, enBackupMode> OutStartBackup;

        /// <summary>
        /// Occurs when model should start restore of backup.
        /// </summary>
        event Action<string> OutStartRestore;

        /// <summary>
        /// Occurs when model is to send email notification.
        /// </summary>
        event Action<string, BackupEmailNotification> OutSendEmailNotification;

        /// <summary>
        /// Occurs when backup view settings are confirmed and can be passed to model.
        /// </summary>
        event Action<BackupConfig> OutSettingsConfirmed;
        #endregion

        #region Methods

        /// <summary>
        /// Update GUI with backup configuration
        /// </summary>
        /// <param name="a_configresult"></param>
        void UpdateGUIWithConfig(BackupConfigResult a_configresult);

        /// <summary>
        /// Initialize view parameters
        /// </summary>
        /// <param name="a_configresult"></param>
        /// <param name="a_mode"></param>
        /// <param name="a_args"></param>      
        void Initialize(BackupConfigResult a_configresult, string a_mode, string[] a_args);

        /// <summary>
        /// Shows progress of application.
        /// </summary>
        /// <param name="a_status"></param>
        /// <param name="a_step"></param>
        void UpdateProgressDlg(string a_status, int a_step);

        #endregion
    }
}
