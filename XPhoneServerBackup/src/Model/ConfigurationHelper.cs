/*
 * Builds, loads and saves the backup settings, which are kept in an XML file named after the
 * executable. Initialize must run first: it creates the shared BackupConfigResult, sets the file
 * path, finds the install directory in the registry and then reads database connection data from
 * Atlas.xml in that directory. ReadConfig fills the editable settings from the file, puts defaults
 * in for some of them and writes the whole set straight back, so the file also carries the
 * detected read-only values. ReadConfig, WriteConfig and CreateDefaultConfig all work on the same
 * _configResult instance, and messages go out through OutLog and OutErrorLog.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using XPhoneServerBackup.contracts;

namespace XPhoneServerBackup.Model
{
    /// <summary>
    /// Configuration helper class.
    /// </summary>
    internal class ConfigurationHelper
    {
        #region Fields

        /// <summary>
        /// Represents the <see cref="BackupConfigResult"/> instance which loaded from config file.
        /// </summary>
        public BackupConfigResult _configResult;

        /// <summary>
        /// The name of the XML tag of the read backup configuration.
        /// </summary>
        private string c_XMLName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);

        #endregion

        #region Properties
        #endregion

        #region Events

        /// <summary>
        /// Occurs when one or more log entries are to be written.
        /// </summary>
        public event Action<string, enLogMode> OutLog;

        /// <summary>
        /// Occurs when an error is written to the error log.
        /// </summary>
        public event Action<string> OutErrorLog;

        #endregion

        #region Constructors & Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationHelper"/> class.
        /// </summary>
        public ConfigurationHelper()
        {

        }

        /// <summary>
        /// Initialize Configuration Helper
        /// </summary>
        public void Initialize()
        {
            // A new result object replaces any earlier state here. ReadConfig then returns this
            // same instance on every call, so all callers share it and see each later change.
            _configResult = new BackupConfigResult();
            _configResult.Config.ConfigFileName = CreateConfigFileName();

            // XPhoneServer: 
            GetInstallDirectory();

            // Get SQL server connecion (=sqlserver) and database name (=XPhone)
            // from \Program Files (x86)\CALBEREL\XPhoneServer\Atlas.xml
            GetConnectionStringFromXML();
        }

        /// <summary>
        /// Gets <see cref="BackupConfigResult"/> instance from the configuration file in the configuration directory.
        /// Returns Backup configs from XML file.
        /// </summary>
        /// <returns><see cref="BackupConfigResult"/> instance with <see cref="bool"/> indicator of availability of configuration.</returns>
        public BackupConfigResult ReadConfig()
        {
            // OutLog is raised without a null check, so a handler must be attached before this
            // runs. When the file is missing, hasConfig is reset to false even if an earlier read
            // had succeeded.
            if (!File.Exists(_configResult.Config.ConfigFileName))
            {
                OutLog($"Configuration file does not exist: {_configResult.Config.ConfigFileName}", enLogMode.Log);
                _configResult.hasConfig = false;
                return _configResult;
            }

            try
            {
                _configResult.Config.BackupDir = XPXML.ReadXMLElement(_configResult.Config.ConfigFileName, "BackupDir", c_XMLName, OutErrorLog);
                _configResult.Config.NumberOfBackups = XPXML.ReadXMLElement(_configResult.Config.ConfigFileName, "NumberOfBackups", c_XMLName, OutErrorLog);

                // email notification:
                _configResult.Config.EmailNotification.MailServer = XPXML.ReadXMLElement(_configResult.Config.ConfigFileName, "MailServer", c_XMLName, OutErrorLog);
                _configResult.Config.EmailNotification.SMTPUser = XPXML.ReadXMLElement(_configResult.Config.ConfigFileName, "SMTPUser", c_XMLName, OutErrorLog);
                _configResult.Config.EmailNotification.SMTPPassword = XPXML.ReadXMLElement(_configResult.Config.ConfigFileName, "SMTPPassword", c_XMLName, OutErrorLog);
                _configResult.Config.EmailNotification.SenderMailAddress = XPXML.ReadXMLElement(_configResult.Config.ConfigFileName, "SenderMailAddress", c_XMLName, OutErrorLog);
                _configResult.Config.EmailNotification.SendMailBackupReport = XPXML.ReadXMLElementBool(_configResult.Config.ConfigFileName, "SendMailBackupReport", c_XMLName, OutErrorLog);
                _configResult.Config.EmailNotification.RecipientMailAddress = XPXML.ReadXMLElement(_configResult.Config.ConfigFileName, "RecipientMailAddress", c_XMLName, OutErrorLog);

                _configResult.Config.SQLTimeout = XPXML.ReadXMLElementInt32(_configResult.Config.ConfigFileName, "SQLTimeout", c_XMLName, OutErrorLog);
                _configResult.Config.SQLBackupShareRemote = XPXML.ReadXMLElement(_configResult.Config.ConfigFileName, "SQLShareRemote", c_XMLName, OutErrorLog);
                _configResult.Config.SQLBackupShareLocal = XPXML.ReadXMLElement(_configResult.Config.ConfigFileName, "SQLShareLocal", c_XMLName, OutErrorLog);

                // These three keys go through ReadOrDefault, so raw text that is null, empty or
                // fails to convert falls back to the given default. For example,
                // DeleteLogsAfterXDays "abc" yields 7, while "0" parses and yields 0.
                _configResult.Config.WorkingDirectory = ReadOrDefault("WorkDir", @"C:\ProgramData\CALBEREL\Backup\Backups\tmp", ParseSafeString);
                _configResult.Config.IgnoreDatabases = ReadOrDefault("IgnoreDatabases", false, ParseSafeBool);
                _configResult.Config.DeleteLogsAfterXDays = ReadOrDefault("DeleteLogsAfterXDays", 7, ParseSafeInt);

                // after read config -> rewrite config with all values
                WriteConfig(_configResult.Config);

                // hasConfig becomes true only when every read and the rewrite above finish without
                // an exception. After an exception it keeps its previous value, and any fields
                // read before the failure stay changed.
                _configResult.hasConfig = true;
            }
            catch (Exception ex)
            {
                OutLog(ResX.Err_ConfigNotRead, enLogMode.Log);
                OutErrorLog($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {ex}");
            }

            return _configResult;
        }

        /// <summary>
        /// Helper to parse string from different source (=can be empty)
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static (bool ok, string value) ParseSafeString(string value)
        {
            // Null or empty counts as not ok, so ReadOrDefault uses the default. The `?? ""` only
            // shapes a value that is then thrown away.
            return (!string.IsNullOrEmpty(value), value ?? "");
        }

        /// <summary>
        /// Helper to parse int from different source (=can be empty)
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static (bool ok, int value) ParseSafeInt(string value)
        {
            // On failure TryParse leaves parsed at 0, but ok is false, so that 0 is never used.
            return (int.TryParse(value, out int parsed), parsed);
        }

        /// <summary>
        /// Helper to parse bool from different source (=can be empty)
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static (bool ok, bool value) ParseSafeBool(string value)
        {
            // bool.TryParse ignores case, so it reads back the "True"/"False" text that
            // WriteConfig produces with bool.ToString().
            return (bool.TryParse(value, out bool parsed), parsed);
        }

        /// <summary>
        /// Helper to get value or default config value
        /// </summary>
        /// <returns></returns>
        private T ReadOrDefault<T>(string key, T defaultValue, Func<string, (bool ok, T value)> convert)
        {
            string raw = XPXML.ReadXMLElement(_configResult.Config.ConfigFileName, key, c_XMLName, OutErrorLog);
            var (ok, value) = convert(raw);
            // The conversion decides validity, so one helper serves string, int and bool keys
            // alike.
            return ok ? value : defaultValue;
        }

        /// <summary>
        /// Write configuration.
        /// </summary>
        /// <param name="a_backupConfig"></param>
        /// <returns></returns>
        public bool WriteConfig(BackupConfig a_backupConfig)  //v2.0.3
        {
            // This stays false when opening or writing the file throws. All exceptions are
            // swallowed, so callers learn of a failure only through this value.
            bool returnVal = false;

            // File writer settings
            XmlWriterSettings settings = new XmlWriterSettings();

            // These settings give four-space indented elements with CRLF line endings.
            settings.NewLineOnAttributes = true;
            settings.Indent = true;
            settings.IndentChars = ("    ");
            settings.NewLineOnAttributes = true;
            settings.NewLineChars = "\r\n";
            settings.NewLineHandling = NewLineHandling.Replace;

            try
            {
                // This only logs that the file will be new. XmlWriter.Create below creates or
                // overwrites the file, but the cfg folder must already exist, which
                // CreateDefaultConfig ensures; otherwise it throws and false is returned.
                if (!File.Exists(a_backupConfig.ConfigFileName))
                {
                    CreateConfigFileName();
                    OutLog($"Creating config file: {a_backupConfig.ConfigFileName}", enLogMode.Log);
                }
            }
            catch
            {
                // ignore errors
            }

            try
            {
                // The file is rewritten in full each time, so any setting not written here is lost
                // from it. LogDir and LogFileName are not written.
                using (XmlWriter writer = XmlWriter.Create(a_backupConfig.ConfigFileName, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement(c_XMLName);
                                    
                    // Backup                

                    writer.WriteElementString("BackupDir", a_backupConfig.BackupDir);

                    // NumberOfBackups is a string and is written as it is. Numbers and bools are
                    // written with ToString so that ReadConfig's parsers can read them back.
                    writer.WriteElementString("NumberOfBackups", a_backupConfig.NumberOfBackups);
                    writer.WriteElementString("DeleteLogsAfterXDays", a_backupConfig.DeleteLogsAfterXDays.ToString());

                    // email notification:
                    writer.WriteElementString("MailServer", a_backupConfig.EmailNotification.MailServer);
                    writer.WriteElementString("SMTPUser", a_backupConfig.EmailNotification.SMTPUser);
                    writer.WriteElementString("SMTPPassword", a_backupConfig.EmailNotification.SMTPPassword);
                    writer.WriteElementString("SenderMailAddress", a_backupConfig.EmailNotification.SenderMailAddress);
                    writer.WriteElementString("SendMailBackupReport", a_backupConfig.EmailNotification.SendMailBackupReport.ToString());
                    writer.WriteElementString("RecipientMailAddress", a_backupConfig.EmailNotification.RecipientMailAddress);

                    writer.WriteElementString("SQLShareRemote", a_backupConfig.SQLBackupShareRemote);
                    writer.WriteElementString("SQLShareLocal", a_backupConfig.SQLBackupShareLocal);               
                    writer.WriteElementString("WorkDir", a_backupConfig.WorkingDirectory);

                    writer.WriteElementString("SQLTimeout", a_backupConfig.SQLTimeout.ToString());
                    writer.WriteElementString("IgnoreDatabases", a_backupConfig.IgnoreDatabases.ToString());

                    //readonly
                    writer.WriteComment("---------------------------------------");

                    writer.WriteComment("---------------------------------------");
                    // The values below are written for reference only. ReadConfig never reads
                    // them, because Initialize works them out again from the registry and
                    // Atlas.xml on every start.
                    writer.WriteComment(" The following attributes are read-only and are provided by the XPhoneServer ");
                    writer.WriteComment("---------------------------------------");                    
                    writer.WriteElementString("InstallDir", a_backupConfig.InstallDir);

                    writer.WriteElementString("SQLServerXPhone", a_backupConfig.SQLConnectionStringXPhone);
                    writer.WriteElementString("SQLServerAnalytics", a_backupConfig.SQLConnectionStringAnalytics);

                    writer.WriteElementString("SaveDatabaseXPhone", a_backupConfig.SaveDatabaseXPhone.ToString());
                    writer.WriteElementString("DatabaseXPhone", a_backupConfig.DatabaseXPhone);
                    writer.WriteElementString("InstanceXPhone", a_backupConfig.InstanceXPhone);

                    writer.WriteElementString("SaveDatabaseAnalytics", a_backupConfig.SaveDatabaseAnalytics.ToString());
                    writer.WriteElementString("DatabaseAnalytics", a_backupConfig.DatabaseAnalytics);
                    writer.WriteElementString("DatabaseAnalyticsRaw", a_backupConfig.DatabaseAnalyticsRaw);
                    writer.WriteElementString("InstanceAnalytics", a_backupConfig.InstanceAnalytics);

                    writer.WriteEndElement();
                    writer.WriteEndDocument();

                    returnVal = true;
                }
            }
            catch
            {
                // ignore errors
            }

            return returnVal;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates default configuration.
        /// </summary>
        public void CreateDefaultConfig(string a_logfileName)   //v2.0.3
        {
            try
            {
                // CreateDirectory also creates any missing parent folders, and the Exists checks
                // just skip folders that are already there.
                if (!Directory.Exists(@"C:\ProgramData\CALBEREL\Backup\Backups"))
                {
                    Directory.CreateDirectory(@"C:\ProgramData\CALBEREL\Backup\Backups");
                }

                if (!Directory.Exists(@"C:\ProgramData\CALBEREL\Backup\cfg"))
                {
                    Directory.CreateDirectory(@"C:\ProgramData\CALBEREL\Backup\cfg");
                }

                if (!Directory.Exists(@"C:\ProgramData\CALBEREL\Backup\Log"))
                {
                    Directory.CreateDirectory(@"C:\ProgramData\CALBEREL\Backup\Log");
                }

                // Only these three values are set here. Everything else keeps the BackupConfig
                // constructor defaults and what Initialize detected, so the first file already
                // holds the database values.
                _configResult.Config.BackupDir = @"C:\ProgramData\CALBEREL\Backup\Backups";
                _configResult.Config.LogDir = @"C:\ProgramData\CALBEREL\Backup\Log";
                _configResult.Config.LogFileName = a_logfileName;

                // The return value is ignored here. If the write fails, no file exists and the
                // next ReadConfig reports hasConfig false.
                WriteConfig(_configResult.Config);
            }
            catch (Exception ex)
            {
                OutErrorLog($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {ex}");
            }
        }

        /// <summary>
        /// Gets installation directory of XPhoneServer.
        /// Overwrite this directory in your code if XPhoneServer has another installation path.
        /// </summary>
        public void GetInstallDirectory()
        {
            string instDir = string.Empty;

            try
            {
                instDir = GetInstallPathFromRegistry();
                if (!string.IsNullOrEmpty(instDir) && Directory.Exists(instDir))
                {
                    // This puts a trailing separator on the path: for "C:\App\Server\",
                    // GetDirectoryName gives "C:\App\Server" and the result is "C:\App\Server\".
                    instDir = $"{Path.GetDirectoryName(instDir)}{Path.DirectorySeparatorChar}";
                    _configResult.Config.IsXPhoneServerInstalled = true;
                }
                else
                {
                    OutLog(ResX.Err_NoXPhoneServerInstalled, enLogMode.Log);
                    _configResult.Config.IsXPhoneServerInstalled = false;
                }
            }
            catch (Exception ex)
            {
                OutErrorLog($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {ex}");
            }

            // This runs in every case. InstallDir becomes null when no registry entry is found,
            // and keeps the raw registry path when that directory does not exist; in that case
            // IsXPhoneServerInstalled is false.
            _configResult.Config.InstallDir = instDir;
        }

        /// <summary>
        /// Get XPhone server installation path from Windows registry.
        /// Detect 32- and 64-bit installation.
        /// </summary>
        /// <returns>XPhone installation path. If not found then <c>null</c>.</returns>
        private string GetInstallPathFromRegistry()
        {
            try
            {
                // The Wow6432Node key is tried first, so when both keys exist its InstallDir wins.
                // Each key is read twice, once to test it and once to convert it.
                if (RegistryHelpers.GetRegistryValue(@"Software\Wow6432Node\CALBEREL\XPhoneServer", "InstallDir") != null)
                {
                    // latest version of xphone 64bit (since 6.7.0)
                    return RegistryHelpers.GetRegistryValue(@"Software\Wow6432Node\CALBEREL\XPhoneServer", "InstallDir").ToString();
                }

                if (RegistryHelpers.GetRegistryValue(@"Software\CALBEREL\XPhoneServer", "InstallDir") != null)
                {
                    // latest version of xphone 32bit
                    return RegistryHelpers.GetRegistryValue(@"Software\CALBEREL\XPhoneServer", "InstallDir").ToString();
                }

                // XPhone installation path is not found.
            }
            catch (Exception ex)
            {
                OutErrorLog($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {ex}");
            }

            return null;
        }

        /// <summary>
        /// Gets the connection strings and database name from atlas.xml
        /// </summary>
        public void GetConnectionStringFromXML()
        {
            try
            {
                // With no install directory nothing is set, so the connection strings stay empty
                // and both Save flags keep their false defaults.
                if (string.IsNullOrEmpty(_configResult.Config.InstallDir))
                {
                    OutLog($"'{nameof(_configResult.Config.InstallDir)}' is empty. Database(s) cannot be determined. Backup not possible.", enLogMode.Error);
                    return;
                }

                var atlasXmlFile = Path.Combine(_configResult.Config.InstallDir, "Atlas.xml");

                if (!File.Exists(atlasXmlFile))
                {
                    OutLog($"Path to atlas.xml '{atlasXmlFile}' does not exist. Database(s) cannot be determined. Backup not possible.", enLogMode.Error);
                    return;
                }

                OutLog($"Using path to atlas.xml '{atlasXmlFile}' to determine the databases.", enLogMode.Log);

                var atlasXMLHelper = new AtlasXMLHelper(atlasXmlFile);
                AtlasXMLHelper.AtlasXmlResult dbConfig = atlasXMLHelper.LoadDbConfig();

                OutLog($"Found XPhone connection string: '{dbConfig.ConStringXPhone}'", enLogMode.Log);
                OutLog($"Found Analytics connection string: '{dbConfig.ConStringAnalytics}'", enLogMode.Log);

                // Assigning these runs the BackupConfig setters, which also recompute
                // IsXPCONNECTRemoteDatabase and IsXPSTATSRemoteDatabase from each connection
                // string.
                _configResult.Config.SQLConnectionStringXPhone = dbConfig.ConStringXPhone;
                _configResult.Config.SQLConnectionStringAnalytics = dbConfig.ConStringAnalytics;

                // The Save flags are only ever switched on here, so a database whose section is
                // absent from Atlas.xml stays unsaved.
                if (dbConfig.HasXPhoneConfig)
                {
                    _configResult.Config.InstanceXPhone = dbConfig.InstanceXPhone;
                    _configResult.Config.DatabaseXPhone = dbConfig.DBNameXPhone;
                    _configResult.Config.SaveDatabaseXPhone = true;
                }

                if (dbConfig.HasAnalyticsConfig)
                {
                    _configResult.Config.InstanceAnalytics = dbConfig.InstanceAnalytics;
                    _configResult.Config.DatabaseAnalytics = dbConfig.DBNameAnalytics;
                    _configResult.Config.DatabaseAnalyticsRaw = dbConfig.DBNameAnalyticsRaw;
                    _configResult.Config.SaveDatabaseAnalytics = true;
                }

                // This must run after the Analytics section above so it can override the
                // SaveDatabaseAnalytics value set there.
                if (!Tools.IsAnalyticsInstalled())
                {
                    _configResult.Config.SaveDatabaseAnalytics = false;
                    OutLog("Database XPSTATS will not get backuped as FeatureAnalytics is not installed.", enLogMode.Log);
                }
            }
            catch (Exception ex)
            {
                OutErrorLog($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {ex}");
            }
        }

        /// <summary>
        /// Creates configuration file name.
        /// </summary>
        private static string CreateConfigFileName()
        {
            // This uses the same base name as c_XMLName, so an executable "Backup.exe" uses
            // "Backup.xml" in the cfg folder, with root element "Backup".
            string xmlFile = Path.GetFileNameWithoutExtension(Application.ExecutablePath);

            //C:\ProgramData\CALBEREL\Backup\cfg\XPhoneServerBackup.xml
            return $@"C:\ProgramData\CALBEREL\Backup\cfg\{xmlFile}.xml";
        }

        #endregion

        #region Static Members

        /// <summary>
        /// Specifies prefix and postfix for log field.
        /// </summary>
        private static string LogPrefix = "ConfigurationHelper";

        #endregion
    }
}
