/*
 * Runs one server backup job: the configured files are copied into a working data directory and
 * zipped together with a registry export, the job log and an XML summary. The archive is then
 * copied to the backup directory and, for automatic runs with no missing file, older archives and
 * logs are pruned. The owner calls SetConfiguration, which opens the job log and clears
 * cancellation, and then StartBackup, while Cancel is checked between steps. Helper messages are
 * forwarded into the three public delegates. Every step that adds an entry shares the open archive
 * in _zip, so each must run before that archive is disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Management;
using System.IO.Compression;
using XPhoneServerBackup.Model;
using XPhoneServerBackup.contracts;
using XPhoneServerBackup.Exceptions;

namespace XPhoneServerBackup
{
    class ATBackup
    {
        #region private data members
        //**************************************
        const string LogPrefix = "ATBackup";

        //**************************************
        private XPhoneServerBackup.contracts.BackupConfig _configuration;
        /// <summary>
        /// Receives the e-mail notification request at the end of every automatic run, whatever its
        /// outcome.
        /// </summary>
        private IBackupModel _backupModel;

        /// <summary>
        /// Full path of the archive in the ZIP working directory, built by StartBackup and read by
        /// CreateArchiveInfo and CopyArchiveToDestination.
        /// </summary>
        private string myZipFileName;

        /// <summary>
        /// Captured once per SetConfiguration and used for the job log name, the archive name and
        /// the CreationDateTime element, so all three carry the same timestamp.
        /// </summary>
        private DateTime _creationDateTime;

        //**************************************
        //**************************************
        //**************************************
        private ZipArchive _zip;
        /// <summary>
        /// Message sink: the constructor subscribes the job log to it, and the owner may add
        /// further handlers.
        /// </summary>
        public Action<string, enLogMode> OutLog;
        public Action<string> OutErrorLog;
        /// <summary>
        /// Receives status text and a step number, and is called only in manual mode through
        /// UpdateProgressGui.
        /// </summary>
        public Action<string, int> OutUpdateProgress;

        //**************************************
        //**************************************
        bool _isCanceled;
        //**************************************
        //**************************************
        //**************************************
        private enBackupMode _currentBackupMode;
        //**************************************
        //**************************************
        private Log _mybackupLog;
        //**************************************
        private SaveAndRestoreRegistry _saveAndRestoreRegistry;
        private SQLHelper _sqlHelper;
        /// <summary>
        /// Written into ArchiveInfo.xml; see the count trace at the first CalculateFilesAmount call
        /// in StartBackup.
        /// </summary>
        private int _filesAmount;
        #endregion
        #region constructor
        //**************************************
        //**************************************
        internal ATBackup(IBackupModel a_backupModel)
        {
            _backupModel = a_backupModel;
            //**************************************
            _sqlHelper = new SQLHelper();
            // These lambdas look up OutLog and OutErrorLog when a message arrives, not at
            // construction, so handlers the owner adds later also receive helper messages.
            _sqlHelper.OutLog += (x, y) => OutLog(x, y);
            _sqlHelper.OutErrorLog += (x) => OutErrorLog(x);
            _sqlHelper.OutUpdateProgress += (x, y) => UpdateProgressGui(x, y);
            //**************************************
            _saveAndRestoreRegistry = new SaveAndRestoreRegistry();
            _saveAndRestoreRegistry.OutLog += (x, y) => OutLog(x, y);
            _saveAndRestoreRegistry.OutError += (x) => OutErrorLog(x);
            //**************************************
            //**************************************
            this.OutLog += (x, y) => _mybackupLog.WriteLog(x, y);
            // OutLog and OutErrorLog write into whatever _mybackupLog holds at call time. It
            // exists only from SetConfiguration until StartBackup's finally block sets it to null,
            // so a log call outside that span throws.
            this.OutErrorLog += (x) => _mybackupLog.WriteError(x);
        }
        //**************************************
        //**************************************
        internal void SetConfiguration(XPhoneServerBackup.contracts.BackupConfig a_configuration)
        {
            // Must run before each StartBackup, because StartBackup releases the log and nulls it;
            // the new timestamp also gives the next job its own log and archive names.
            _configuration = a_configuration;
            //**************************************
            _creationDateTime = DateTime.Now;
            //**************************************
            _mybackupLog = new Log();
            _mybackupLog.Init(string.Format("BackupJob_{0:yyyyMMdd_HHmmss}", _creationDateTime));
            _isCanceled = false;
            // Cancellation is cleared on both this class and the SQL helper, so a Cancel from the
            // previous job does not stop the next one.
            _sqlHelper.UnCancel(); // OK
        }
        //**************************************
        #endregion

        #region internal part
        //**************************************
        //**************************************
        internal void Cancel()
        {
            // Only sets flags. The running job stops when it next tests _isCanceled, which happens
            // between steps or between files, and then throws BackupCanceledException; a file copy
            // already under way runs to its end.
            _isCanceled = true;
            _sqlHelper.Cancel(); // OK
        }
        //**************************************
        //**************************************
        internal void StartBackup(string a_comment, enBackupMode a_backupMode)
        {
            // Kept in a field because UpdateProgressGui, both pruning methods and the finally
            // block read it: manual runs show progress, while automatic runs prune and send
            // e-mail.
            _currentBackupMode = a_backupMode;

            // Passed to the e-mail notification in the finally block; each catch handler sets it
            // to false.
            bool status = true;
            try
            {
                // The archive is built in WorkingDirectory_ZipDir and stays there until
                // CopyArchiveToDestination copies it out.
                this.myZipFileName = Path.Combine(_configuration.WorkingDirectory_ZipDir, String.Format("{0}{1:yyyyMMdd_HHmmss}.zip", "XPhoneServerBackup_", _creationDateTime));

                UpdateProgressGui(string.Format(ResX.Cap_ProgressPrepareFiles), Consts.BackupProgressSteps.PrepareFiles);
                // Removes the whole working directory left by an earlier job before the folders
                // below are created again; false keeps this first cleanup off the progress
                // display.
                this.CleanTempDir(false);
                if (!Directory.Exists(_configuration.WorkingDirectory))
                {
                    Directory.CreateDirectory(_configuration.WorkingDirectory);
                }
                if (!Directory.Exists(_configuration.WorkingDirectory_ZipDir))
                {
                    Directory.CreateDirectory(_configuration.WorkingDirectory_ZipDir);
                }
                if (!Directory.Exists(_configuration.WorkingDirectory_DataDir))
                {
                    Directory.CreateDirectory(_configuration.WorkingDirectory_DataDir);
                }
                #region
                // fail safe: some last checks before proceed to backup !!!
                if (!_configuration.IsXPhoneServerInstalled)
                {
                    OutLog(string.Format("{0} {1}", ResX.Err_NoXPhoneServerInstalled, ResX.Err_BackupCanceled), enLogMode.Error);
                    throw new Exception(ResX.Err_NoXPhoneServerInstalled);
                }
                // The drive root of WorkingDirectory, such as "C:\", names the drive checked; a
                // UNC path has no such drive and counts as too small.
                if (Tools.GetAvailableDiskSpaceInGB(Path.GetPathRoot(Path.GetFullPath(_configuration.WorkingDirectory))) < 10.0)
                {
                    // Substring(0, 2) takes the drive part for the message, such as "C:" from
                    // "C:\Temp".
                    OutLog(string.Format("{0} {1} {2}", ResX.Err_InsufficientDiskSpace, _configuration.WorkingDirectory.Substring(0, 2), ResX.Err_BackupCanceled), enLogMode.Error);
                    throw new Exception(string.Format(ResX.Err_InsufficientDiskSpace, _configuration.WorkingDirectory.Substring(0, 2)));
                }
                #endregion
                OutLog(string.Format(ResX.Cap_BackupOnServerStarted, Environment.MachineName), enLogMode.LogAndEvent);

                OutLog(this._configuration.ToString(), enLogMode.Log);

                // _zip stays open from here until Dispose completes the file, so every entry,
                // including the registry export, the log and the summary, must be added before
                // that point.
                _zip = ZipFile.Open(myZipFileName, System.IO.Compression.ZipArchiveMode.Create);

                if (this._isCanceled) throw new BackupCanceledException(ResX.Err_BackupCanceledByUser);

                if (!_configuration.IgnoreDatabases)
                {
                    // A false result aborts the job; testing _isCanceled tells a user cancel apart
                    // from a real failure, so the matching catch handler runs.
                    if (!_sqlHelper.PrepareSaveDatabase(_configuration, false)) // OK SQLHelper
                    {
                        status = false;
                        if (this._isCanceled) throw new BackupCanceledException(ResX.Err_BackupCanceledByUser);
                        throw new Exception("Saving Database failed.");                
                    }
                }
                // CalculateFilesAmount adds 3 to _filesAmount. The out argument below then
                // overwrites it with the number of files queued for zipping, and the second call
                // adds 3 again, so with 40 files queued ArchiveInfo.xml reports 43.
                CalculateFilesAmount();
                if (this._isCanceled) throw new BackupCanceledException(ResX.Err_BackupCanceledByUser);

                // A true result here means a listed file was not found or could not be copied. The job then continues,
                // but it is marked failed and old backups are kept.
                bool anyFileMissing = CopyAndZipFiles(a_comment, out _filesAmount);
                CalculateFilesAmount();
                if (this._isCanceled) throw new BackupCanceledException(ResX.Err_BackupCanceledByUser);

                OutLog("Files copied.", enLogMode.Log);
                if (anyFileMissing)
                {
                    status = false;
                    OutErrorLog("Some files were missing. Keeping old Backups.");
                }

                // Runs after the data files are zipped; a registry failure is logged inside
                // SaveRegistryKeys and does not fail the job.
                SaveRegistryKeys();

                // ZipFiles already deletes each database export after zipping it; these checks
                // remove any that stayed, for example when its zip entry could not be created.
                if (!_configuration.IgnoreDatabases)
                {
                    if (_configuration.SaveDatabaseXPhone && File.Exists(Path.Combine(_configuration.WorkingDirectory_DataDir, _configuration.DatabaseXPhone)))
                    {
                        File.Delete(Path.Combine(_configuration.WorkingDirectory_DataDir, _configuration.DatabaseXPhone));
                    }
                    if (_configuration.SaveDatabaseAnalytics)
                    {
                        if (File.Exists(Path.Combine(_configuration.WorkingDirectory_DataDir, _configuration.DatabaseAnalytics)))
                        {
                            File.Delete(Path.Combine(_configuration.WorkingDirectory_DataDir, _configuration.DatabaseAnalytics));
                        }
                        if (File.Exists(Path.Combine(_configuration.WorkingDirectory_DataDir, _configuration.DatabaseAnalyticsRaw)))
                        {
                            File.Delete(Path.Combine(_configuration.WorkingDirectory_DataDir, _configuration.DatabaseAnalyticsRaw));
                        }
                    }
                }

                // The log is added after the file and registry steps, so the copy inside the
                // archive contains their messages.
                AddLogfileToZip();

                OutLog(string.Format("Files added to ZIP-archive"), enLogMode.Log);
                //***********************
                CreateArchiveInfo(status, _currentBackupMode, a_comment);
                _zip.Dispose();
                //***********************
                CopyArchiveToDestination();

                // Pruning runs only when every listed file was found and copied, so an incomplete backup
                // never causes older complete archives to be removed.
                if (!anyFileMissing)
                {
                    DeleteSurplusArchiveBackups();
                    DeleteSurplusBackupLogs();
                }
                // Reached only on success; the cancel and failure paths leave the working
                // directory for the next job's first CleanTempDir.
                CleanTempDir(true);

                OutLog(string.Format(ResX.Err_BackupSuccessfull), enLogMode.LogAndEvent);
                UpdateProgressGui(string.Format(ResX.Err_BackupSuccessfull), Consts.BackupProgressSteps.BackupFinished);
            }
            catch (BackupCanceledException)
            {
                // On cancel the archive gets a failed summary and is closed, but it is not copied
                // to the backup directory, nothing is pruned and the log is not added to it.
                status = false;
                OutLog(string.Format("{0}", ResX.Err_BackupCanceledByUser), enLogMode.Warning);
                OutLog(string.Format("{0}", ResX.Err_BackupCanceledByUser), enLogMode.EventWarning);
                CreateArchiveInfo(false, _currentBackupMode, a_comment);
                _zip.Dispose();
                UpdateProgressGui(string.Format(ResX.Err_BackupCanceledByUser), Consts.BackupProgressSteps.BackupCanceled);
            }
            catch (Exception e)
            {
                // Any other exception ends here, including a failed copy to the backup directory.
                // The log and a failed summary are still added if the archive can take them, since
                // both methods catch their own errors.
                status = false;
                OutLog(string.Format(ResX.Err_BackupFailed, e.Message), enLogMode.EventError);
                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e.Message));
                AddLogfileToZip();
                CreateArchiveInfo(false, _currentBackupMode, a_comment);
                // Covers an archive that was never opened on this instance, such as after a failed
                // disk-space check in the first job.
                if (_zip != null)
                {
                    _zip.Dispose();
                }
                UpdateProgressGui(string.Format(ResX.Err_BackupFailedCheckLogfile), Consts.BackupProgressSteps.BackupFailed);
            }
            finally
            {
                // Runs on success, cancel and failure alike, so every automatic run sends a
                // notification carrying the status and the log file name.
                if (_currentBackupMode == enBackupMode.Automatic)
                {
                    _backupModel.SendEmailNotification("LiveMode", _configuration.EmailNotification, status, _mybackupLog.LogFileName);
                }
                _mybackupLog.DeInit();
                _mybackupLog = null;
            }
        }
        private void CalculateFilesAmount()
        {
            _filesAmount += 3;
        }
        private void AddLogfileToZip()
        {
            try
            {
                // Zips a copy whose name gets a leading underscore instead of the live log, which
                // keeps receiving messages after this point; the copy is made in the log
                // directory, zipped and then deleted.
                string logfileName1 = string.Format("_{0}", Path.GetFileName(_mybackupLog.LogFileName));
                // File.Copy does not overwrite, so a leftover underscore copy makes this throw;
                // errors here are only logged and do not stop the job.
                File.Copy(_mybackupLog.LogFileName, string.Format(@"{0}\{1}", _mybackupLog.LogDir, logfileName1));
                _zip.CreateEntryFromFile(string.Format(@"{0}\{1}", _mybackupLog.LogDir, logfileName1), logfileName1);
                File.Delete(string.Format(@"{0}\{1}", _mybackupLog.LogDir, logfileName1));
            }
            catch (Exception e)
            {
                OutLog("AddLogfileToZip => " + e.ToString(), enLogMode.EventError);
                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
            }
        }
        //**************************************
        //**************************************
        private void CleanTempDir(bool a_updategui)
        {
            // Deletes the working directory with its contents; failures are logged, not thrown, so
            // a leftover file cannot abort a backup at its start or end.
            try
            {
                if (a_updategui)
                {
                    UpdateProgressGui(string.Format(ResX.Cap_ProgressCleanTempFolder), Consts.BackupProgressSteps.CleanFilessystem);
                }
                OutLog(ResX.Cap_ProgressCleanTempFolder, enLogMode.Log);
                if (Directory.Exists(_configuration.WorkingDirectory))
                {
                    // ClearFolder runs first because it clears read-only flags and retries locked
                    // files, which the recursive Directory.Delete that follows does not do.
                    ClearFolder(_configuration.WorkingDirectory);
                    Directory.Delete(Path.Combine(new[] { _configuration.WorkingDirectory }), true);
                }
                if (a_updategui)
                {
                    UpdateProgressGui(string.Format(ResX.Cap_TempDataDeleted), Consts.BackupProgressSteps.CleanFilessystem);
                }
            }
            catch (Exception e)
            {
                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
            }
            OutLog(ResX.Cap_TempDataDeleted, enLogMode.Log);
        }
        //**************************************
        //**************************************
        public static void ClearFolder(string FolderName)
        {
            // Files are deleted before subfolders. Each subfolder is emptied recursively and then
            // removed with a non-recursive Delete, which throws to the caller if a file in it
            // could not be removed.
            DirectoryInfo dir = new DirectoryInfo(FolderName);

            foreach (FileInfo fi in dir.GetFiles())
            {
                bool success = false;
                // Each file gets up to 3 attempts with a 500 ms pause after each failure; a file
                // still locked after the third attempt is left in place without an error.
                for (int retry = 0; retry < 3; retry++)
                {
                    try
                    {
                        fi.IsReadOnly = false; // Fix for:  Unauthorized access because of ReadOnly attribute
                        fi.Delete();
                        success = true;
                    }
                    catch (Exception)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    if (success) { break; }
                }
            }
            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                ClearFolder(di.FullName);
                di.Delete();
            }
        }
        //**************************************
        //**************************************
        private void CreateArchiveInfo(bool a_status, enBackupMode a_backupMode, string a_comment)
        {
            // Without the archive file on disk there is nothing to attach a summary to, so the
            // method returns silently.
            if (!File.Exists(myZipFileName))
            {
                // file do not exist anymore
                return;
            }
            // step 3
            // create file with info about backup
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.NewLineOnAttributes = true;
            settings.Indent = true;
            settings.IndentChars = "    ";
            settings.NewLineOnAttributes = true;
            settings.NewLineChars = "\r\n";
            settings.NewLineHandling = NewLineHandling.Replace;
            // The summary is first written to the log directory and then copied into the archive
            // root as ArchiveInfo.xml.
            string archiveInfoFileName = string.Format(@"{0}\{1}", _mybackupLog.LogDir, "ArchiveInfo.xml");

            //***********************
            double fileSize = new FileInfo(myZipFileName).Length / 1024 / 1024;
            //***********************
            try
            {
                using (XmlWriter writer = XmlWriter.Create(archiveInfoFileName, settings))
                {
                    writer.WriteStartElement("XPhoneBackupInfo");
                    //--------
                    writer.WriteElementString("CreationDateTime", string.Format("{0:yyyy-MM-dd HH:mm:ss}", _creationDateTime));
                    writer.WriteElementString("OperatingMode", Tools.GetOperatingMode());
                    writer.WriteElementString("Status", a_status ? ResX.Cap_Successfull : ResX.Cap_Failed);
                    // fileSize comes from integer division and is truncated to whole megabytes, so
                    // 7,500,000 bytes gives 7,324 KB and then "7 MB"; the length is read while the
                    // archive is still open.
                    writer.WriteElementString("Size", string.Format("{0} MB", fileSize));
                    //--------
                    writer.WriteElementString("Type", a_backupMode.Equals(enBackupMode.Automatic) ? ResX.Cap_automatic : ResX.Cap_manual);
                    writer.WriteElementString("HardwareID", Tools.GetHardwareID());
                    writer.WriteElementString("Servername", Environment.MachineName);
                    writer.WriteElementString("Version", Tools.GetProductVersion(_configuration.InstallDir));

                    //--------
                    writer.WriteElementString("Files", _filesAmount.ToString());
                    
                    //--------
                    // MyComment
                    writer.WriteElementString("Comment", a_comment);

                    //--------
                    writer.WriteEndElement();
                }
            }
            catch (Exception e)
            {
                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
            }
            // step4:
            try
            {
                // Both this step and the XML writing above only log their failures, so a missing
                // summary never changes the job result.
                _zip.CreateEntryFromFile(string.Format(@"{0}\{1}", _mybackupLog.LogDir, "ArchiveInfo.xml"), "ArchiveInfo.xml");
                File.Delete(string.Format(@"{0}\{1}", _mybackupLog.LogDir, "ArchiveInfo.xml"));
            }
            catch (Exception e)
            {
                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
            }
        }
        private void DeleteSurplusArchiveBackups()
        {
            try
            {
                // Pruning applies only to automatic runs. Archives matching
                // XPhoneServerBackup_*.zip in the backup directory are keyed by creation time, so
                // the list runs oldest first, and the archive just copied there is among them.
                if (_currentBackupMode == enBackupMode.Automatic)
                {
                    UpdateProgressGui(string.Format(ResX.Cap_ProgressPrepareFiles), Consts.BackupProgressSteps.CleanFilessystem);
                    SortedList<DateTime, string> sortedFileList = new SortedList<DateTime, string>();
                    if (Directory.Exists(_configuration.BackupDir))
                    {
                        foreach (string f in Directory.GetFiles(_configuration.BackupDir, "XPhoneServerBackup_" + "*.zip"))
                        {
                            FileInfo fileInfo = new FileInfo(f);
                            // SortedList.Add throws on a duplicate key, so two archives with the
                            // same creation time end the method through the outer catch with
                            // nothing deleted.
                            sortedFileList.Add(fileInfo.CreationTime, f);
                        }
                    }
                    if (sortedFileList.Count > Convert.ToInt32(_configuration.NumberOfBackups))
                    {
                        // Deletes the oldest Count minus NumberOfBackups entries: with 7 archives
                        // and NumberOfBackups 5, indices 0 and 1 are removed. A failed delete is
                        // logged and the next one is tried.
                        for (int i = 0; i < sortedFileList.Count - Convert.ToInt32(_configuration.NumberOfBackups); i++)
                        {
                            try
                            {
                                File.Delete(sortedFileList.ElementAt(i).Value);
                                OutLog(string.Format("Archive {0} from {1:dd.MMM yyyy HH:mm} was deleted.",
                                    Path.GetFileNameWithoutExtension(sortedFileList.ElementAt(i).Value),
                                    sortedFileList.ElementAt(i).Key),
                                enLogMode.Log);
                            }
                            catch (Exception e2)
                            {
                                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e2));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
            }
        }
        private void DeleteSurplusBackupLogs()
        {
            // Pruning is automatic-only. Logs matching XPhoneServerBackup_*.log whose last write
            // is at or before now minus DeleteLogsAfterXDays are removed, so with 30 a log last
            // written 31 days ago goes and one from 29 days ago stays.
            if (_currentBackupMode != enBackupMode.Automatic) return;

            try
            {
                UpdateProgressGui(string.Format(ResX.Cap_ProgressPrepareFiles), Consts.BackupProgressSteps.CleanFilessystem);
                Int32 deleteLogDiff = _configuration.DeleteLogsAfterXDays;
                DateTime timestampToBeDeleted = DateTime.Now - TimeSpan.FromDays(deleteLogDiff);
                if (Directory.Exists(_configuration.LogDir))
                {
                    OutLog(string.Format(ResX.Inf_SurplusLogsDeleted, deleteLogDiff), enLogMode.Log);
                    foreach (string f in Directory.GetFiles(_configuration.LogDir, "XPhoneServerBackup_" + "*.log"))
                    {
                        FileInfo fileInfo = new FileInfo(f);
                        if (fileInfo.LastWriteTime <= timestampToBeDeleted)
                        {
                            try
                            {
                                File.Delete(f);
                                OutLog(string.Format(ResX.Inf_SurplusLogFileDeleted, Path.GetFileNameWithoutExtension(f), fileInfo.CreationTime), enLogMode.Log);
                            }
                            catch (Exception e2)
                            {
                                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e2));
                            }
                        };
                    }
                }
            }
            catch (Exception e)
            {
                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
            }
        }

        //**************************************
        //**************************************
        private bool CopyAndZipFiles(string a_comment, out int o_fileAmount) 
        {
            // Returns true when any listed file was reported missing or could not be copied.
            // o_fileAmount counts the files queued for zipping, database exports included, whether
            // or not their zip entry succeeds.
            StringCollection fileNames = ATBackupFiles.Files2beSaved(_configuration, OutLog);
            // The flag is read right after the file list is built, so it reflects files the list
            // reported as not found. Copy failures inside the loop also set it.
            bool isSwitchDeactivated = ATBackupFiles.AnyFileNotFound;
            
            string destFileName = string.Empty;
            string destDirectoryName = string.Empty;
            try
            {
                if (this._isCanceled) throw new BackupCanceledException(ResX.Err_BackupCanceledByUser);
                
                StringCollection copiedFiles = new StringCollection();
                long totalCopiedFilesSize = 0;

                // The trailing separator makes Path.GetDirectoryName below return the data
                // directory itself instead of its parent.
                destDirectoryName = _configuration.WorkingDirectory_DataDir + Path.DirectorySeparatorChar;
                foreach (string fileName in fileNames) 
                {
                    string driveLetter = string.Format("{0}/{1}", Path.GetPathRoot(fileName), fileName);
                    driveLetter = Path.GetPathRoot(fileName);
                    destFileName = fileName;

                    if (this._isCanceled) throw new BackupCanceledException(ResX.Err_BackupCanceledByUser);
                    try
                    {
                        // Maps a source under InstallDir to the same relative path under the data
                        // directory: with InstallDir C:\App, file C:\App\Conf\a.xml leaves
                        // "\Conf\a.xml", which loses its leading backslash and becomes
                        // DataDir\Conf\a.xml. A path shorter than InstallDir makes Substring
                        // throw, the exception is swallowed, and destFileName stays the source
                        // path.
                        if (fileName.Substring(_configuration.InstallDir.Length).StartsWith("\\"))
                        { 
                            destFileName = Path.Combine(Path.GetDirectoryName(destDirectoryName), fileName.Substring(_configuration.InstallDir.Length + 1));
                        }
                        else
                        {
                            destFileName = Path.Combine(Path.GetDirectoryName(destDirectoryName), fileName.Substring(_configuration.InstallDir.Length));
                        }
                    }
                    catch (Exception)
                    { 
                    }
                    #region
                    // build the target directory
                    if (!Directory.Exists(Path.GetDirectoryName(destFileName)))
                    {
                        // This runs before the existence check, so target folders are created even
                        // for listed files that are absent.
                        Directory.CreateDirectory(Path.GetDirectoryName(destFileName));
                    }
                    #endregion
                    // A listed file that does not exist is skipped here without any message.
                    if (File.Exists(fileName))
                    {
                        FileInfo sourceFileInfo = new FileInfo(fileName);
                        Int32 trys = 5;
                        UpdateProgressGui(string.Format(ResX.Cap_FileCopying, sourceFileInfo.Name), Consts.BackupProgressSteps.CopyFiles);
                        // trys-- > 0 allows 5 attempts with a 5-second pause after each failure. A
                        // success breaks with trys at 0 or more (4 after a first-try success),
                        // while five failures leave it at -1, which the test below detects.
                        while (trys-- > 0)
                        {
                            try
                            {
                                sourceFileInfo.CopyTo(destFileName, true);
                                break;
                            }
                            catch (Exception e)
                            {
                                // so let's try it some more
                                 OutErrorLog(string.Format("File '{0}' could not be copied. Reason: {1}. Retrys: {2}", sourceFileInfo.Name, e.Message, trys));
                                 Thread.Sleep(5000);
                            }
                        }
                        // A file that cannot be copied is logged but is not counted or zipped, and
                        // the job is then marked failed and old backups are kept.
                        if (trys < 0)
                        {
                            OutErrorLog(String.Format(ResX.Cap_FileCouldNotBeCopied, sourceFileInfo.Name));
                            isSwitchDeactivated = true;
                        }
                        else
                        {
                            OutLog(string.Format(ResX.Cap_FileCopied, sourceFileInfo.FullName), enLogMode.Log);
                            //*****************
                            totalCopiedFilesSize += sourceFileInfo.Length;
                            copiedFiles.Add(destFileName);
                        }
                    }
                }
                if (this._isCanceled) throw new BackupCanceledException(ResX.Err_BackupCanceledByUser);
                // Database exports are expected in the data directory. Each one present is queued
                // for the archive, and a missing one is logged but does not set the return flag.
                if (_configuration.SaveDatabaseXPhone)
                {
                    if (File.Exists(Path.Combine(_configuration.WorkingDirectory_DataDir, _configuration.DatabaseXPhone)))
                    {
                        copiedFiles.Add(Path.Combine(_configuration.WorkingDirectory_DataDir, _configuration.DatabaseXPhone));
                    }
                    else
                    {
                        OutErrorLog(string.Format("File '{0}' does not exist.", Path.Combine(_configuration.WorkingDirectory_DataDir, _configuration.DatabaseXPhone)));
                    }
                }
                if (_configuration.SaveDatabaseAnalytics)
                {
                    if (File.Exists(Path.Combine(_configuration.WorkingDirectory_DataDir, _configuration.DatabaseAnalytics))) 
                    {
                        copiedFiles.Add(Path.Combine(_configuration.WorkingDirectory_DataDir, _configuration.DatabaseAnalytics));
                    }
                    else
                    {
                       OutErrorLog(string.Format("File '{0}' does not exist.", Path.Combine(_configuration.WorkingDirectory_DataDir, _configuration.DatabaseAnalytics)));
                    }
                    if (File.Exists(Path.Combine(_configuration.WorkingDirectory_DataDir, _configuration.DatabaseAnalyticsRaw))) 
                    {
                        copiedFiles.Add(Path.Combine(_configuration.WorkingDirectory_DataDir, _configuration.DatabaseAnalyticsRaw));
                    }
                    else 
                    {
                        OutErrorLog(string.Format("File '{0}' does not exist.", Path.Combine(_configuration.WorkingDirectory_DataDir, _configuration.DatabaseAnalyticsRaw)));
                    }
                }
                o_fileAmount = copiedFiles.Count;
                ZipFiles(copiedFiles, _configuration.WorkingDirectory_DataDir, a_comment, true);
            }
            catch (BackupCanceledException) 
            {
                // Cancellation is passed on unchanged so StartBackup's cancel handler runs; any
                // other error is logged with the last target path and rethrown as a general
                // failure.
                throw;
            }
            catch (Exception e) 
            {
                OutErrorLog(string.Format("{0}.{1} {2} at file {3}", LogPrefix, MethodBase.GetCurrentMethod().Name, e, destFileName));
                throw new Exception(string.Format("CopyAndZipFiles failed for {0}.", destFileName));
            }
            return isSwitchDeactivated;
        }
        //**************************************
        private void ZipFiles(StringCollection a_fileColl, string a_startDirectory, string a_comment, bool a_deleteAfterZip)
        {
            // Adds each file as an entry whose path is its folder relative to a_startDirectory
            // plus its name, then deletes the source when a_deleteAfterZip is set; a per-file
            // error is logged and the loop moves on.
            try
            {
                if (this._isCanceled) throw new BackupCanceledException(ResX.Err_BackupCanceledByUser);

                OutLog(string.Format("Adding files to ZIP-archive"), enLogMode.Log);
                foreach (string fileName in a_fileColl)
                {
                    if (this._isCanceled) throw new BackupCanceledException(ResX.Err_BackupCanceledByUser);

                    // With an empty a_startDirectory every file is skipped and nothing is added.
                    if (a_startDirectory.Length != 0)
                    {
                        string fileNameOnly = Path.GetFileName(fileName);
                        string driveLetter = Path.GetPathRoot(fileName);
                        string targetDir = "";
                        UpdateProgressGui(string.Format(ResX.Cap_AddingFileToZipArchive, fileNameOnly), Consts.BackupProgressSteps.CreateZipArchive);
                        try
                        {
                            string actualDirName = Path.GetDirectoryName(fileName);
                            // Start D:\Work\Data and file D:\Work\Data\Conf\a.xml give the folder
                            // "\Conf", trimmed to "Conf", so the entry is Conf\a.xml; a file
                            // directly in the start folder gets the entry a.xml.
                            if (actualDirName.Length > a_startDirectory.Length)
                            {
                                targetDir = actualDirName.Substring(a_startDirectory.Length);
                            }
                            else
                            {
                                targetDir = "";
                            }
                            if (targetDir.StartsWith(Path.DirectorySeparatorChar.ToString()))
                            {
                                targetDir = targetDir.Substring(1);
                            }
                        }
                        catch (Exception) { }
                        try
                        {
                            _zip.CreateEntryFromFile(fileName, Path.Combine(targetDir, fileNameOnly));
                            OutLog(string.Format(ResX.Cap_AddedFileToZipArchive, fileName), enLogMode.Log);
                            if (a_deleteAfterZip)
                            {
                                try
                                {
                                    FileInfo fileInfo = new FileInfo(fileName);
                                    fileInfo.Delete();
                                }
                                catch (Exception e2)
                                {
                                    OutErrorLog(string.Format("{0}.{1} {2} at file {3}", LogPrefix, MethodBase.GetCurrentMethod().Name, e2, fileName));
                                }
                                OutLog(string.Format(ResX.Cap_TempFileDeleted, fileNameOnly), enLogMode.Log);
                            }
                        }
                        catch (Exception e) {
                            OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
            }
        }
        //**************************************
        //**************************************
        private void SaveRegistryKeys()
        {
            /* nothing found to backup? */
            if (RegistryHelpers.GetRegistryKey("SOFTWARE\\Wow6432Node\\CALBEREL\\XPhoneUMS\\Local\\1.0\\NumberProfiles") == null)
            {
                OutLog(string.Format("No Registry keys found to backup"), enLogMode.Log);
            }
            else 
            {
                if (!RegistryHelpers.GetRegistryKey("SOFTWARE\\Wow6432Node\\CALBEREL\\XPhoneUMS\\Local\\1.0\\NumberProfiles").GetSubKeyNames().Any())
                {
                    OutLog(string.Format("No Registry keys found to backup"), enLogMode.Log);
                    // skip registry backup
                }
                else
                {
                    // The NumberProfiles key is exported only when it exists and has at least one
                    // subkey. The writer is opened, fed the key and closed before the XML is read
                    // from the data directory into the archive root; on error the writer is closed
                    // and the job carries on.
                    try
                    {
                        OutLog(string.Format("Saving Registry keys..."), enLogMode.Log);

                        _saveAndRestoreRegistry.InitializeXMLWriter(_configuration);
                        _saveAndRestoreRegistry.SaveRegistryKey("SOFTWARE\\Wow6432Node\\CALBEREL\\XPhoneUMS\\Local\\1.0\\NumberProfiles");
                        _saveAndRestoreRegistry.CloseXmlWriter();

                        string regKeyXMLFile = string.Format(@"{0}\{1}", _configuration.WorkingDirectory_DataDir, "Registrykeys.xml");

                        _zip.CreateEntryFromFile(regKeyXMLFile, "Registrykeys.xml");

                        OutLog(string.Format("Registry keys saved."), enLogMode.Log);
                    }
                    catch (Exception e)
                    {
                        OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
                        _saveAndRestoreRegistry.CloseXmlWriter();
                    }
                }
            }
        }
        //**************************************
        //**************************************
        private void CopyArchiveToDestination()
        {
            // Copies rather than moves, deleting the local archive only after the copy succeeds.
            // File.Copy does not overwrite, so an archive of the same name already in the backup
            // directory makes it fail.
            try
            {
                // first check: if destination directory exists?
                if (!Directory.Exists(_configuration.BackupDir))
                {
                    Directory.CreateDirectory(_configuration.BackupDir);
                }
                // move archive to destination dir
                File.Copy(myZipFileName, Path.Combine(_configuration.BackupDir, Path.GetFileName(myZipFileName)));
                //***************
                File.Delete(myZipFileName);
                //***************
            }
            catch (Exception e)
            {
                // The error is logged in both EventWarning and Warning modes before being
                // rethrown, so StartBackup treats the job as failed.
                OutLog(string.Format(e.Message), enLogMode.EventWarning);
                OutLog(string.Format(ResX.Err_BackupDirNotAvailable, _configuration.BackupDir, myZipFileName), enLogMode.EventWarning);
                OutLog(string.Format(e.Message), enLogMode.Warning);
                OutLog(string.Format(ResX.Err_BackupDirNotAvailable, _configuration.BackupDir, myZipFileName), enLogMode.Warning);
                throw;
            }
        }
        //**************************************
        private void UpdateProgressGui(string a_status, Int32 a_step)
        {
            // Progress reaches OutUpdateProgress only in manual mode, and automatic runs report
            // nothing. Any exception, including one from an unsubscribed delegate, is logged
            // instead of stopping the backup.
            try
            {
                if (_currentBackupMode == enBackupMode.Manual)
                {
                    OutUpdateProgress(a_status, a_step);
                }
            }
            catch (Exception e)
            {
                OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
            }
        }
        #endregion
    }
}
