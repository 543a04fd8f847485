using System;
using System.IO;
using XPhoneServerBackup.Model;

namespace XPhoneServerBackup.contracts
{
    /// <summary>
    /// Class to hold all configuration for XPhoneServerBackup.
    /// </summary>
    public class BackupConfig
    {
        #region Properties

        /// <summary>
        /// XPhoneServerBackup configuration file name.
        /// </summary>
        public string ConfigFileName { get; set; }

        /// <summary>
        /// XPhone Server installation directory.
        /// Read only configuration setting. Read from configuration file at application startup.
        /// Should only be changed if you really want to backup and restore another XPhone version in a different directory.
        /// Example: @"C:\Program Files (x86)\CALBEREL\XPhoneServer\"
        /// </summary>
        public string InstallDir { get; internal set; }

        /// <summary>
        /// Directory for XPhone backup, e.g.: a network fileserver share.
        /// NTFS access has to be set to domain\SQLServiceAccount -
        /// the user with which the sql server service runs on the sql server.
        /// </summary>
        public string BackupDir { get; set; }

        /// <summary>
        /// Backup log directory.
        /// </summary>
        public string LogDir { get; set; }

        /// <summary>
        /// Backup log file name.
        /// </summary>
        public string LogFileName { get; set; }

        /// <summary>
        /// Email notification configuration
        /// </summary>
        public BackupEmailNotification EmailNotification { get; set; }

        /// <summary>
        /// XPhoneServer SQL connection config string.
        /// Represents the connection to the sql instance.
        /// Read from the Atlas.xml file in the XPhoneServer installation directory.
        /// </summary>
        private string _SQLConnectionStringXPhone;

        public string SQLConnectionStringXPhone
        {
            get => _SQLConnectionStringXPhone;
            internal set
            {
                _SQLConnectionStringXPhone = value;
                // The remote flag is derived on each assignment, so it always matches the current
                // string; an empty string counts as not remote.
                IsXPCONNECTRemoteDatabase = !string.IsNullOrEmpty(_SQLConnectionStringXPhone) && !SQLHelper.IsLocalDatabase(_SQLConnectionStringXPhone);
            }
        }

        /// <summary>
        /// XPhoneServer SQL connection config extensions
        /// </summary>
        private string _SQLConnectionStringAnalytics;

        public string SQLConnectionStringAnalytics
        {
            get => _SQLConnectionStringAnalytics;
            internal set
            {
                _SQLConnectionStringAnalytics = value;
                // Same rule as the XPhone string: empty means not remote, otherwise SQLHelper
                // decides.
                IsXPSTATSRemoteDatabase = !string.IsNullOrEmpty(_SQLConnectionStringAnalytics) && !SQLHelper.IsLocalDatabase(_SQLConnectionStringAnalytics);
            }
        }

        /// <summary>
        /// XPhoneServer SQL backup timeout in seconds (default: 3600s (= 1h))
        /// </summary>
        public int SQLTimeout { get; set; }

        /// <summary>
        /// Set to true to not backup the database XPhone and the XPSTATSXX database.
        /// </summary>
        public bool IgnoreDatabases { get; set; }

        /// <summary>
        /// Number of existing backups.
        /// In BackupDir, the last "c_NUMBER_OF_BACKUPS" will be kept, all older one will be deleted.
        /// </summary>
        public string NumberOfBackups { get; set; }

        /// <summary>
        /// Number of days to keep log files.  x> 0
        /// </summary>
        public int DeleteLogsAfterXDays { get; set; }

        /// <summary>
        /// Save the database specified in <see cref="DatabaseXPhone"/>
        /// </summary>
        public bool SaveDatabaseXPhone { get; set; }

        /// <summary>
        /// XPhone site database to save
        /// Read from the Atlas.xml file in the XPhoneServer installation directory.
        /// </summary>
        public string DatabaseXPhone { get; set; }

        /// <summary>
        /// Used when XPhone is installed as cluster database, right after SQL Server instance name.
        /// Example: XPhone-01 (<=> SERVERNAME01)
        /// Use format: "hostName".
        /// </summary>
        public string InstanceXPhone { get; set; }

        /// <summary>
        /// Save the database specified in <see cref="DatabaseAnalytics"/>
        /// </summary>
        public bool SaveDatabaseAnalytics { get; set; }

        /// <summary>
        /// XPhone Analytics site database to save
        /// Read from the Atlas.xml file in the XPhoneServer installation directory.
        /// </summary>
        public string DatabaseAnalytics { get; set; }

        /// <summary>
        /// Used when XPhone is installed as cluster database, right after SQL Server instance name.
        /// Example: XPhone-01 (<=> SERVERNAME01)
        /// use format: "hostName\instanceName"
        /// </summary>
        public string InstanceAnalytics { get; set; }

        /// <summary>
        /// XPhone Analytics raw data database
        /// Read from the Atlas.xml file in the XPhoneServer installation directory.
        /// </summary>
        public string DatabaseAnalyticsRaw { get; set; }

        /// <summary>
        /// Indicates if XPhoneServer is installed. If not, an error message is show and backup cannot be performed because of missing information on install path.
        /// </summary>
        public bool IsXPhoneServerInstalled { get; set; }

        /// <summary>
        /// Indicates if database XPCONNECT resides on remote instance. If remote no restore will be possible.
        /// </summary>
        public bool IsXPCONNECTRemoteDatabase { get; set; }

        /// <summary>
        /// Indicates if database XPSTATSXX resides on remote instance. If remote no restore will be possible.
        /// </summary>
        public bool IsXPSTATSRemoteDatabase { get; set; }

        /// <summary>
        /// Share to access the backup folder remotly (in case the backup folder is on a different server)
        /// </summary>
        public string SQLBackupShareRemote { get; set; }

        /// <summary>
        /// The local path the the network share on SQL Server
        /// </summary>
        public string SQLBackupShareLocal { get; set; }

        /// <summary>
        /// Temp directory where the backup is stored
        /// <ins>default: C:\ProgramData\CALBEREL\Backup\Backups\tmp</ins>
        /// </summary>

        private string _WorkingDirectory;

        public string WorkingDirectory
        {
            get => _WorkingDirectory;
            set
            {
                _WorkingDirectory = value;
                // Setting WorkingDirectory also recomputes both sub-folders, e.g. "D:\tmp" gives
                // "D:\tmp\zip" and "D:\tmp\data"; a null value makes Path.Combine throw.
                WorkingDirectory_ZipDir = Path.Combine(value, "zip");
                WorkingDirectory_DataDir = Path.Combine(value, "data");
            }
        }

        /// <summary>
        /// These have public setters, so a value set here is overwritten the next time
        /// WorkingDirectory is assigned.
        /// </summary>
        public string WorkingDirectory_ZipDir { get; set; }
        public string WorkingDirectory_DataDir { get; set; }

        #endregion

        #region Constructors & Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BackupConfig"/> class.
        /// </summary>
        public BackupConfig()
        {
            ConfigFileName = string.Empty;
            InstallDir = string.Empty;
            BackupDir = string.Empty;
            LogDir = @"C:\ProgramData\CALBEREL\Backup\Log";
            EmailNotification = new BackupEmailNotification();
            // Assigned through the property so the remote flags are initialised consistently
            // (false for an empty string).
            SQLConnectionStringXPhone = string.Empty;
            SQLConnectionStringAnalytics = string.Empty;
            SQLTimeout = 3600;
            // Kept as a string to match the XML text; it is not checked to be a number anywhere
            // here.
            NumberOfBackups = "10";
            DeleteLogsAfterXDays = 7;
            SaveDatabaseXPhone = false;
            DatabaseXPhone = string.Empty;
            InstanceXPhone = string.Empty;
            SaveDatabaseAnalytics = false;
            DatabaseAnalytics = string.Empty;
            DatabaseAnalyticsRaw = string.Empty;
            InstanceAnalytics = string.Empty;
            IsXPhoneServerInstalled = false;
            IsXPCONNECTRemoteDatabase = false;
            IsXPSTATSRemoteDatabase = false;
            SQLBackupShareRemote = string.Empty;
            SQLBackupShareLocal = string.Empty;
            IgnoreDatabases = false;
            // Set last so both derived sub-folder paths are filled at construction.
            WorkingDirectory = @"C:\ProgramData\CALBEREL\Backup\Backups\tmp";
        }

        #endregion

        #region Methods

        /// <summary>
        /// Return string representation of all public <see cref="BackupConfig"/> properties.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The password is masked, but the SMTP user, mail addresses and connection strings
            // appear as they stand.
            return $@"Konfiguration: {Environment.NewLine}ConfigFileName = {ConfigFileName}{Environment.NewLine}InstallDir = {InstallDir}{Environment.NewLine}BackupDir = {BackupDir}{Environment.NewLine}SaveDatabaseXPhone = {SaveDatabaseXPhone}{Environment.NewLine}InstanceXPhone = {InstanceXPhone}{Environment.NewLine}DatabaseXPhone = {DatabaseXPhone}{Environment.NewLine}SQLServerXPhone = {SQLConnectionStringXPhone}{Environment.NewLine}SaveDatabaseAnalytics = {SaveDatabaseAnalytics}{Environment.NewLine}InstanceAnalytics = {InstanceAnalytics}{Environment.NewLine}DatabaseAnalytics = {DatabaseAnalytics}{Environment.NewLine}SQLServerAnalytics = {SQLConnectionStringAnalytics}{Environment.NewLine}NumberOfBackups = {NumberOfBackups}{Environment.NewLine}DeleteLogsAfterXDays = {DeleteLogsAfterXDays}{Environment.NewLine}SQLTimeout = {SQLTimeout}{Environment.NewLine}SendMailBackupReport = {EmailNotification.SendMailBackupReport}{Environment.NewLine}MailServer = {EmailNotification.MailServer}{Environment.NewLine}SMTPUser = {EmailNotification.SMTPUser}{Environment.NewLine}SMTPPassword = ********{Environment.NewLine}SenderMailAddress = {EmailNotification.SenderMailAddress}{Environment.NewLine}RecipientMailAddress = {EmailNotification.RecipientMailAddress}{Environment.NewLine}SQLShareRemote = {SQLBackupShareRemote}{Environment.NewLine}SQLShareLocal = {SQLBackupShareLocal}{Environment.NewLine}WorkDir = {WorkingDirectory}{Environment.NewLine}TempBackupDir = {WorkingDirectory_ZipDir}{Environment.NewLine}IgnoreDataBase={IgnoreDatabases}{Environment.NewLine}";
        }

        #endregion
    }
}
