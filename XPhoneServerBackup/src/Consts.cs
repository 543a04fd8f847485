/*
 * Groups the fixed strings and numbers the backup tool shares, in nested static classes: registry
 * paths, XML element names, progress step codes, file names, command-line switches, configuration
 * keys, default folders, service and SQL instance names, and Task Scheduler names. All members are
 * const, so their values are compiled into each place that uses them.
 */
using System;

namespace XPhoneServerBackup
{
   internal class Consts
   {
       /// <summary>
       /// Each x64/x86 pair names the same key; the x86 variant inserts Wow6432Node, the branch
       /// where 64-bit Windows keeps the data of 32-bit programs.
       /// </summary>
       internal static class RegistryInstallPath
       {
           public const string x64XPhoneServerRoot = @"Software\CALBEREL\XPhoneServer";
           public const string x86XPhoneServerRoot = @"Software\Wow6432Node\CALBEREL\XPhoneServer";

           /// <summary>
           /// The registry key where .NET Framework 4 Full setup records its installation details.
           /// </summary>
           public const string netInstallPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
           /// <summary>
           /// The last segment matches ServiceNames.XPhoneServer, the Windows service entry under
           /// CurrentControlSet\services.
           /// </summary>
           public const string x64AtlasServicePath = @"System\CurrentControlSet\services\AtlasService";
           public const string x86AtlasServicePath = @"System\Wow6432Node\CurrentControlSet\services\AtlasService";
       }

       /// <summary>
       /// Plain literals whose spelling matches their identifiers; unlike the nameof-based classes
       /// below, renaming an identifier here leaves the element name unchanged.
       /// </summary>
       internal static class ArchiveInfoElementNames
       {
           public const string XPhoneBackupInfo = "XPhoneBackupInfo";
           public const string CreationDateTime = "CreationDateTime";
           public const string Status = "Status";
           public const string Size = "Size";
           public const string Type = "Type";
           public const string HardwareID = "HardwareID";
           public const string Servername = "Servername";
           public const string Version = "Version";
           public const string Files = "Files";
           public const string Comment = "Comment";
           public const string OperatingMode = "OperatingMode";
       }

       /// <summary>
       /// Working steps count up from 1 to 6, and the end states use 20, 58 and 59. None of these
       /// overlap the 30 to 89 range of RestoreProgressSteps, so a single code identifies both the
       /// operation and its step.
       /// </summary>
       internal static class BackupProgressSteps
       {
           public const Int32 PrepareFiles = 1;
           public const Int32 PrepareDatabase = 2;
           public const Int32 CopyDatabase = 3;
           public const Int32 CopyFiles = 4;
           public const Int32 CreateZipArchive = 5;
           public const Int32 CleanFilessystem = 6;
           public const Int32 BackupFinished = 20;
           public const Int32 BackupCanceled = 58;
           public const Int32 BackupFailed = 59;
       }

       /// <summary>
       /// Bare file names with no folder. ExeConfig starts with a dot and has no base name, so it
       /// is a suffix to append to a program name.
       /// </summary>
       internal static class ConfigFiles
       {
           public const string AtlasXml = "Atlas.xml";
           public const string ArchiveInfoXml = "ArchiveInfo.xml";
           public const string AutorunConfigIni = "CALBEREL_SqlServer_Config.ini";
           public const string WebConfig = "Web.Config";
           public const string ExeConfig = ".Exe.Config";
           public const string LicenseXml = "license.xml";
       }

       /// <summary>
       /// Each option has a slash spelling and a dash spelling. The language switches carry their
       /// value inside the string, so only de and en are defined.
       /// </summary>
       internal static class CommandlineParams
       {
           public const string paramBackup1 = "/backup";
           public const string paramBackup2 = "-backup";
           public const string paramRestore1 = "/restore";
           public const string paramRestore2 = "-restore";
           public const string paramRestoreLatest1 = "/restoreLatest";
           public const string paramRestoreLatest2 = "-restoreLatest";
           public const string paramLanguageDE = "-language=de";
           public const string paramLanguageDE2 = "/language=de";
           public const string paramLanguageEN = "-language=en";
           public const string paramLanguageEN2 = "/language=en";
       }


       /// <summary>
       /// Key names for the configuration settings. LogfileName holds the value LogFileName with a
       /// capital F; the value, not the identifier, is the text in use.
       /// </summary>
       internal static class ConfigElementNames
       {
           public const string LogfileName = "LogFileName";
           public const string InstallDir = "InstallDir";
           public const string BackupDir = "BackupDir";
           public const string NumberOfBackups = "NumberOfBackups";
           public const string DeleteLogsAfterXDays = "DeleteLogsAfterXDays";
           public const string MailServer = "MailServer";
           public const string SMTPUser = "SMTPUser";
           public const string SMTPPassword = "SMTPPassword";
           public const string SenderMailAddress = "SenderMailAddress";
           public const string SendMailBackupReport = "SendMailBackupReport";
           public const string RecipientMailAddress = "RecipientMailAddress";
           public const string SQLServerXPhone = "SQLServerXPhone";
           public const string SQLServerAnalytics = "SQLServerAnalytics";
           public const string SQLTimeout = "SQLTimeout";
           public const string IgnoreDatabases = "IgnoreDatabases";
           public const string SaveDatabaseXPhone = "SaveDatabaseXPhone";
           public const string DatabaseXPhone = "DatabaseXPhone";
           public const string InstanceXPhone = "InstanceXPhone";
           public const string SaveDatabaseAnalytics = "SaveDatabaseAnalytics";
           public const string DatabaseAnalytics = "DatabaseAnalytics";
           public const string DatabaseAnalyticsRaw = "DatabaseAnalyticsRaw";
           public const string InstanceAnalytics = "InstanceAnalytics";
           public const string IsRemoteDatabase = "IsRemoteDatabase";
           public const string SQLShareRemote = "SQLShareRemote";
           public const string SQLShareLocal = "SQLShareLocal";
           public const string WorkDir = "WorkDir";
           public const string TempBackupDir = "TempBackupDir";
       }

       /// <summary>
       /// Fallback folders under C:\ProgramData. WorkDir sits inside BackupDir, and the two WorkDir
       /// suffixes carry no dot or separator.
       /// </summary>
       internal static class DefaultConfigSettings
       {
           public const string BackupDir = @"C:\ProgramData\CALBEREL\Backup\Backups";
           public const string ConfigDir = @"C:\ProgramData\CALBEREL\Backup\cfg";
           public const string LogDir = @"C:\ProgramData\CALBEREL\Backup\Log";
           public const string WorkDir = @"C:\ProgramData\CALBEREL\Backup\Backups\tmp";
           public const string WorkDir_TempBackupSuffix = "zip";
           public const string WorkDir_DataSuffix = "data";

           public const Int32 DeleteLogsAfterXDays = 7;
           public const bool IgnoreDatabases = false;
       }

       /// <summary>
       /// Built with nameof, so each value equals its identifier; for example, TestMode is
       /// "TestMode". Renaming a constant also changes its string.
       /// </summary>
       internal static class EmailNotificationMode
       {
           public const string TestMode = nameof(TestMode);
           public const string LiveMode = nameof(LiveMode);
       }

       /// <summary>
       /// Log files and zip files use the same prefix text, so the prefix alone does not tell them
       /// apart.
       /// </summary>
       internal static class FilePrefix
       {
           public const string LogFilePrefix = "XPhoneServerBackup_";
           public const string ZipFilePrefix = "XPhoneServerBackup_";
       }

       internal static class LoadMode
       {
           public const string ModeRestore = nameof(ModeRestore);
           public const string ModeDefault = nameof(ModeDefault);
       }

       /// <summary>
       /// Registry locations and XML element names for saving and reloading registry data.
       /// RootInstalledFeatures names the same key as RegistryInstallPath.x64XPhoneServerRoot,
       /// because registry key names ignore case. RootKeyToBackupRegistry lies under the
       /// Wow6432Node branch.
       /// </summary>
       internal static class RegistryBackupSettings
       {
           public const string RootKeyOperatingMode = @"SOFTWARE\CALBEREL\Autorun\XPhoneServer";
           public const string RootInstalledFeatures = @"SOFTWARE\CALBEREL\XPhoneServer";
           public const string RootKeyToBackupRegistry = @"SOFTWARE\Wow6432Node\CALBEREL\XPhoneUMS\Local\1.0\NumberProfiles";
           public const string XmlElementNumberProfiles = "NumberProfiles";
           public const string XmlElementKeyName = "KeyName";
           public const string XmlElementKeyValue = "KeyValue";
           public const string XmlElementName = "Name";
           public const string XmlElementKind = "Kind";
           public const string XmlElementValue = "Value";
           public const string RegistryBackupFilenameXML = "Registrykeys.xml";
       }

       /// <summary>
       /// Steps run from 30 to 35, followed by 40 for finished, 88 for canceled and 89 for failed,
       /// the same layout as the backup codes shifted upward.
       /// </summary>
       internal static class RestoreProgressSteps
       {
           public const Int32 StopServices = 30;
           public const Int32 CheckArchive = 31;
           public const Int32 UnzipArchive = 32;
           public const Int32 RestoreDatabase = 33;
           /// <summary>
           /// RestoreZipFile reports this code for each file it extracts in a portion.
           /// </summary>
           public const Int32 RestoreFiles = 34;
           public const Int32 CleanFilessystem = 35;
           public const Int32 RestoreFinished = 40;
           public const Int32 RestoreCanceled = 88;
           public const Int32 RestoreFailed = 89;
       }

       /// <summary>
       /// Windows service names. The XPhoneServer entry matches the last segment of the
       /// AtlasService registry paths above.
       /// </summary>
       internal static class ServiceNames
       {
           public const string XPhoneServer = "AtlasService";
           public const string MailServer = "AtlasMailServer";
           public const string Fax2Mail = "AtlasFax2Mail";
           public const string Fax2Print = "AtlasFax2Print";
           public const string Mail2Fax = "AtlasMail2Fax";
           public const string Mail2Sms = "AtlasMail2Sms";
           public const string SMTPReceiver = "AtlasSMTPReceiver";
           public const string SMTPSender = "AtlasSMTPSender";
           public const string PhoneAccess = "AtlasPhoneAccess";
           public const string VoicemailPlayer = "AtlasVoicemailPlayer";
       }

       /// <summary>
       /// XPSTATS holds ANALYTICS, a text that does not match its identifier.
       /// </summary>
       internal static class SQLInstanceNames
       {
           public const string XPCONNECT = "XPCONNECT";
           public const string XPSTATS = "ANALYTICS";
       }

       /// <summary>
       /// taskschd.msc is the Windows Task Scheduler console; the task and its folder share one
       /// name.
       /// </summary>
       internal static class TaskPlaner
       {
           public const string TaskPlanerFilename = "taskschd.msc";
           public const string XPhoneServerBackupTaskName = "XPhone Connect Server Backup";
           public const string XPhoneServerBackupTaskFolderName = "XPhone Connect Server Backup";
       }
   }
}
