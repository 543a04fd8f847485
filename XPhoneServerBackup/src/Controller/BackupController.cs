/*
 * Sets up logging, the model and, when needed, the view, then picks one of three runs from the
 * command line: an unattended backup, an unattended restore of the latest backup, or the Windows
 * Forms GUI. The model's and view's events are routed into the shared Log instance. In GUI mode,
 * requests from the view are forwarded to the model: backup and restore run on background tasks,
 * while settings changes are written and then sent back to the view. The log is closed after the
 * unattended backup or once the GUI window closes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using XPhoneServerBackup.contracts;
using XPhoneServerBackup.Model;
using XPhoneServerBackup.View;

// ReSharper disable CoVariantArrayConversion

namespace XPhoneServerBackup.Controller
{
    /// <summary>
    /// Backup controller.
    /// </summary>
    internal sealed class BackupController
    {
        #region Fields

        /// <summary>
        /// Represents <see cref="IBackupModel"/> instance.
        /// </summary>
        private IBackupModel _backupModel;

        /// <summary>
        /// Represents <see cref="IBackupView"/> instance.
        /// </summary>
        private IBackupView _backupView;

        /// <summary>
        /// Represents the <see cref="Log"/> instance.
        /// </summary>
        private Log _log;

        #endregion

        #region Properties
        #endregion

        #region Constructors & Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BackupController"/> class.
        /// </summary>
        /// <param name="a_args"></param>
        public BackupController(string[] a_args)
        {
            // Each switch must match a whole argument exactly and with the same case, so "/Backup"
            // does not count. If both switches are given, the backup branch wins because it is
            // tested first.
            bool isAutoBackupSet = a_args.Contains("/backup") || a_args.Contains("-backup");
            bool isAutoRestoreSet = a_args.Contains("/restoreLatest") || a_args.Contains("-restoreLatest");

            // Init log section:
            _log = new Log();
            _log.Init(string.Empty);
            _log.WriteLog("#########################################", enLogMode.Log);
            _log.WriteLog("Program start", enLogMode.Log);
            _log.WriteLog("#########################################", enLogMode.Log);

            // Init model section:
            _backupModel = BackupModelFactory.Create();
            // The model's handlers are attached before Initialize, so messages raised during
            // initialization reach the log.
            _backupModel.OutError += errMsg => { _log.WriteError(errMsg); };
            _backupModel.OutLog += (x, y) => { _log.WriteLog(x, y); };
            _backupModel.Initialize();            
            Tools.OutErrorLog += errMsg => { _log.WriteError(errMsg); };
            Tools.OutLog += (x, y) => { _log.WriteLog(x, y); };
            
            var result = _backupModel.ReadConfig();

            // Without a config file, a default one is written. The result read above keeps
            // hasConfig false, because only a later ReadConfig call sets it.
            if (!result.hasConfig)
            {
                _backupModel.CreateDefaultConfig(_log.LogFileName);
            }

            
            if (isAutoBackupSet)
            {
                // This runs synchronously on the startup thread, and the log is closed only after
                // the backup call returns.
                _backupModel.StartBackup(string.Empty, enBackupMode.Automatic);
                _log.DeInit();
            }
            else if (isAutoRestoreSet)
            {
                _backupModel.StartRestoreLatestBackup();
            }
            else
            {
                // Init view section:
                StartGuiMode(a_args);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Start XPhoneServerBackup in GUI mode.
        /// </summary>
        /// <param name="a_args">The application start arguments.</param>
        private void StartGuiMode(string[] a_args)
        {
            // Both calls must come before the first form is created, which is why they precede
            // BackupViewFactory.Create.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Init view section:
            _backupView = BackupViewFactory.Create();
            _backupView.OutError += errMsg => { _log.WriteError(errMsg); };
            _backupView.OutLog += (x, y) => { _log.WriteLog(x, y); };
            _backupView.OutCancelRequested += CancelRequested;
            _backupView.OutStartBackup += (x, y) => { StartBackup(x, y); };
            _backupView.OutStartRestore += (x) => { StartRestore(x); };
            _backupView.OutSendEmailNotification += (x, y) => { SendEmailNotification(x, y); };
            _backupView.OutSettingsConfirmed += (x) => { WriteConfig(x); };
            // The model raises progress while a backup or restore runs inside a Task, so
            // UpdateProgressDlg can be called from a thread-pool thread.
            _backupModel.OutUpdateProgress += (x, y) => { _backupView.UpdateProgressDlg(x, y); };

            var mode = "ModeDefault";
            // "/restore" only opens the GUI in restore mode. It is a different argument from
            // "/restoreLatest", which is handled before this method is reached.
            if (a_args.Contains("/restore") || a_args.Contains("-restore"))
            {
                mode = "ModeRestore";
            }

            // The view is initialized only once its form has been shown, and it is given a freshly
            // read config at that point.
            _backupView.OutFormShown += () =>
            {
                _backupView.Initialize(_backupModel.ReadConfig(), mode, a_args);
            };
            // This call blocks until the form closes, and the view object must be a Form for the
            // cast to work. The log is closed only after the window is gone.
            Application.Run((Form)_backupView);
            _log.DeInit();            
        }

        /// <summary>
        /// Starts Backup.
        /// </summary>
        /// <param name="a_comment">The a_comment.</param>
        /// <param name="a_backupMode">The a_backup mode.</param>
        private void StartBackup(string a_comment, enBackupMode a_backupMode)
        {
            // The config is read again on every request, and without a config file the request
            // does nothing. The work runs on a Task so the message loop keeps running and can
            // still deliver a cancel request.
            if (_backupModel.ReadConfig().hasConfig)
            {
                Task.Factory.StartNew(() => 
                { 
                    _backupModel.StartBackup(a_comment, a_backupMode);
                });
            }
        }

        /// <summary>
        /// Starts restore.
        /// </summary>
        /// <param name="a_ZipfileName">Name of the A_zipfile.</param>
        private void StartRestore(string a_ZipfileName)
        {
            if (_backupModel.ReadConfig().hasConfig)
            {
                Task.Factory.StartNew(() =>
                {
                    _backupModel.StartRestore(a_ZipfileName);
                });
            }
        }

        /// <summary>
        /// Sends message to all configured mail recipient.
        /// </summary>
        /// <param name="a_mode"></param>
        /// <param name="a_emailNotificationConfig"></param>
        private void SendEmailNotification(string a_mode, BackupEmailNotification a_emailNotificationConfig)
        {
            // In "TestMode" the settings passed from the view are used as they are, so values not
            // yet saved can be tried. Any other mode uses the email settings from the stored
            // config.
            if (a_mode == "TestMode")
            {
                _backupModel.SendEmailNotification(a_mode, a_emailNotificationConfig, false, null);
            }
            else
            {
                _backupModel.SendEmailNotification(a_mode, _backupModel.ReadConfig().Config.EmailNotification, false, null);
            }
        }

        /// <summary>
        /// Writes configuration.
        /// </summary>
        /// <param name="a_config"></param>
        private void WriteConfig(BackupConfig a_config)
        {
            // Reading the config again after writing it shows the GUI the values as ReadConfig
            // settles them, with defaults filled in for empty or unparsable entries.
            _backupModel.WriteConfig(a_config);
            _backupView.UpdateGUIWithConfig(_backupModel.ReadConfig());
        }

        /// <summary>
        /// Backup was canceled.
        /// </summary>
        private void CancelRequested()
        {
            // This is raised from the view while the backup or restore Task may still be running.
            // How that work stops is left to the model.
            _backupModel.DoCancel();
        }

        #endregion
    }
}
