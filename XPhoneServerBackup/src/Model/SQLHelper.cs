/*
 * Backs up and restores SQL Server databases through System.Data.SqlClient and reports through the
 * OutLog and OutErrorLog events and the OutUpdateProgress callback. PrepareSaveDatabase checks
 * which databases the BackupConfig selects, clears earlier backup files and calls SaveDatabase for
 * each one. SaveDatabase runs BACKUP DATABASE on a connection from GetConnectionString. When a
 * progress callback is set, it also starts a background watcher that polls the server for the
 * percentage done. For instances marked remote, the server writes to or reads from a share, and
 * this process copies the file across and deletes it afterwards. Cancel sets a flag read by
 * SaveDatabase and the watcher.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using XPhoneServerBackup.contracts;
using XPhoneServerBackup.Exceptions;

namespace XPhoneServerBackup.Model
{
    /// <summary>
    /// To use the class, create an object of the class SQLHelper and use the available functions.
    /// Inside there will be a connection established through System.Data.SqlClient.
    /// </summary>
    internal class SQLHelper
    {
        /// <summary>
        /// Starts every error message built with the method name, giving text such as
        /// "SQLHelper.SaveDatabase &lt;exception&gt;".
        /// </summary>
        private const string LogPrefix = "SQLHelper";
        /// <summary>
        /// OutLog and OutErrorLog are raised without null checks, so a caller must subscribe to
        /// both before calling any method here, or the first log line throws
        /// NullReferenceException.
        /// </summary>
        public event Action<string, enLogMode> OutLog;
        public event Action<string> OutErrorLog;
        /// <summary>
        /// A plain delegate field, not an event, so it can be set or cleared directly. Every use
        /// checks it for null, and SaveDatabase starts the progress watcher only when it is set.
        /// </summary>
        public Action<string, int> OutUpdateProgress;
        /// <summary>
        /// Set by Cancel and cleared by UnCancel. SaveDatabase reads it at its start, and the
        /// watcher thread reads it on every poll.
        /// </summary>
        private bool _isCancelled = false;

        /// <summary>
        /// Saves the SQL Server database files to disk if necessary.
        /// </summary>
        internal bool PrepareSaveDatabase(BackupConfig a_backupConfig, bool a_testmode)
        {
            // Any exception from the steps below, including the BackupCanceledException thrown by
            // SaveDatabase, is logged with its stack trace and turned into a false return.
            try
            {
                if (this.OutUpdateProgress != null)
                    this.OutUpdateProgress(String.Format(ResX.Cap_ProgressPrepareDatabase), Consts.BackupProgressSteps.PrepareDatabase);

                // With neither database selected there is nothing to back up, so the method
                // reports false before touching any files.
                if ((!a_backupConfig.SaveDatabaseXPhone) && (!a_backupConfig.SaveDatabaseAnalytics))
                {
                    this.OutLog(String.Format("No Database was selected for backup"), enLogMode.Log);
                    return false;
                }

                // Runs before any backup, so files left by a previous run are removed first.
                DeleteOldDBBackups(a_backupConfig);

                // Save contact database
                if (a_backupConfig.SaveDatabaseXPhone)
                {
                    // Test if Remote Backup path is set
                    if (a_backupConfig.IsXPCONNECTRemoteDatabase)
                        if (String.IsNullOrEmpty(a_backupConfig.SQLBackupShareLocal) || String.IsNullOrEmpty(a_backupConfig.SQLBackupShareRemote))
                        {
                            this.OutLog(String.Format("No SQL-Server share folder specified"), enLogMode.Error);
                            return false;
                        }

                    // The first failing database stops the whole run, so later databases are not
                    // attempted.
                    if (!SaveDatabase(a_backupConfig.DatabaseXPhone, a_backupConfig.InstanceXPhone, a_backupConfig.SQLTimeout, a_backupConfig.BackupDir, a_testmode, a_backupConfig))
                        return false;
                }

                // Save analytics database
                if (a_backupConfig.SaveDatabaseAnalytics)
                {
                    // Test if Remote Backup path is set
                    if (a_backupConfig.IsXPSTATSRemoteDatabase)
                        if (String.IsNullOrEmpty(a_backupConfig.SQLBackupShareLocal) || String.IsNullOrEmpty(a_backupConfig.SQLBackupShareRemote))
                        {
                            this.OutLog(String.Format("No SQL-Server share folder specified"), enLogMode.Error);
                            return false;
                        }

                    // The analytics selection covers two databases on the same instance,
                    // DatabaseAnalytics and DatabaseAnalyticsRaw, backed up in that order.
                    if (!SaveDatabase(a_backupConfig.DatabaseAnalytics, a_backupConfig.InstanceAnalytics, a_backupConfig.SQLTimeout, a_backupConfig.BackupDir, a_testmode, a_backupConfig))
                        return false;

                    if (!SaveDatabase(a_backupConfig.DatabaseAnalyticsRaw, a_backupConfig.InstanceAnalytics, a_backupConfig.SQLTimeout, a_backupConfig.BackupDir, a_testmode, a_backupConfig))
                        return false;
                }

                // Test mode only checks that a backup can be made: it calls DeleteOldDBBackups
                // again after the backups succeed and then confirms success in a message box.
                if (a_testmode)
                {
                    DeleteOldDBBackups(a_backupConfig);
                    MessageBox.Show(String.Format("Testsicherung erfolgreich."));
                }
                return true;
            }
            catch (Exception e)
            {
                this.OutErrorLog(String.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
            }
            finally
            {
                // Resets the wait cursor that SaveDatabase sets in test mode, whether the run
                // succeeded, failed or threw.
                if (a_testmode)
                    Cursor.Current = Cursors.Default;
            }

            return false;
        }

        /// <summary>
        /// Makes the next SaveDatabase call throw BackupCanceledException and makes a running
        /// watcher kill the backup's server session on its next poll.
        /// </summary>
        public void Cancel()
        {
            this._isCancelled = true;
        }

        /// <summary>
        /// The flag is never cleared automatically, so this must be called before a new run after a
        /// cancel, or every later backup stops at once.
        /// </summary>
        public void UnCancel()
        {
            this._isCancelled = false;
        }

        /// <summary>
        /// Backs up one database and returns true on success. On failure it logs, shows a message
        /// box in test mode and returns false. The cancel check sits outside the try, so a cancel
        /// propagates to the caller as an exception instead of a false return.
        /// </summary>
        private bool SaveDatabase(string a_database, string a_instanceName, int a_timeout, string a_backupDir, bool a_testmode, BackupConfig a_backupConfig)
        {
            if (this._isCancelled)
                throw new BackupCanceledException(ResX.Err_BackupCanceledByUser);

            SqlConnection conn = null;
            string targetPath = string.Empty;
            string backupPath = string.Empty;
            FileInfo remoteBackupFile = null;

            try
            {
                if (a_testmode)
                    Cursor.Current = Cursors.WaitCursor;

                if (this.OutUpdateProgress != null)
                    this.OutUpdateProgress(String.Format(ResX.Cap_SavingDatabase, a_database), Consts.BackupProgressSteps.CopyDatabase);

                // GetConnectionString returns null when none of its three logins can open a
                // connection, and that case is turned into an exception so it is reported like any
                // other failure.
                string ConnectionString = GetConnectionString(a_database, a_instanceName, a_timeout);
                if (string.IsNullOrEmpty(ConnectionString))
                    throw new Exception("No valid sql useraccount found.");

                this.OutLog(String.Format("Connecting to SQL-Server: {0}", a_instanceName), enLogMode.Log);

                conn = new SqlConnection(ConnectionString);
                conn.Open();

                this.OutLog(String.Format(ResX.Cap_SavingDatabase, a_database), enLogMode.Log);

                // The server is given a full path, as it does not share this process's current directory.
                string localBackupFile = Path.GetFullPath(Path.Combine(a_backupConfig.WorkingDirectory_DataDir, a_database));
                // backupPath is where this process will read the finished file; targetPath is the
                // path the server writes to. For a local instance both are the same full path
                // under WorkingDirectory_DataDir.
                backupPath = IsRemote(a_instanceName, a_backupConfig) ? Path.Combine(a_backupConfig.SQLBackupShareRemote, a_database) : localBackupFile;
                targetPath = IsRemote(a_instanceName, a_backupConfig) ? Path.Combine(a_backupConfig.SQLBackupShareLocal, a_database) : localBackupFile;

                // The single quotes in the path are doubled so it stays inside the string literal,
                // e.g. D:\O'Brien\XP becomes D:\O''Brien\XP. WITH INIT overwrites earlier backup
                // sets in the file, and STATS=1 makes the server report progress at each percent.
                SqlCommand cmd = new SqlCommand(string.Format("backup database {0} to disk ='{1}' with init, stats=1", a_database, targetPath.Replace("'", "''")), conn);

                if (this.OutUpdateProgress != null)
                    cmd.CommandTimeout = 0;

                cmd.CommandTimeout = a_timeout;

                // The token tells the watcher thread that the backup command has returned, so it
                // does not poll forever if it never sees the backup's row.
                var backupEnded = new CancellationTokenSource();
                // The watcher runs on its own thread and its own connection while ExecuteNonQuery
                // below blocks this thread.
                if (this.OutUpdateProgress != null)
                    this.ShowBackupProgress(ConnectionString, a_database, backupEnded.Token);

                try
                {
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    // The watcher stops once the backup command has returned, whether or not it
                    // saw the backup's row.
                    backupEnded.Cancel();
                }

                conn.Close();

                // For a remote instance the server wrote the file to the share, and it is copied
                // from there to the local data directory. CopyTo without overwrite throws if the
                // local file already exists, and that makes this method return false.
                if (IsRemote(a_instanceName, a_backupConfig))
                {
                    this.OutLog(String.Format("Copying temporary files for database {0} ", a_database), enLogMode.Log);

                    // remoteBackupFile is assigned before the copy, so the finally block deletes
                    // the share file even when the copy fails.
                    remoteBackupFile = new FileInfo(backupPath);
                    remoteBackupFile.CopyTo(localBackupFile);

                    this.OutLog(String.Format("Temporary files for database {0} copied", a_database), enLogMode.Log);
                }

                this.OutLog(String.Format(ResX.Cap_DatabaseSuccessfullySaved, a_database), enLogMode.Log);

                if (this.OutUpdateProgress != null)
                    this.OutUpdateProgress(String.Format(ResX.Cap_DatabaseSuccessfullySaved, a_database), Consts.BackupProgressSteps.CopyDatabase);

                return true;
            }
            catch (Exception e)
            {
                this.OutErrorLog(String.Format("{0}.{1} Error while saving Database {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, a_database));
                this.OutErrorLog(String.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e.Message));

                if (a_testmode)
                {
                    Cursor.Current = Cursors.Default;
                    MessageBox.Show(String.Format("Testsicherung der Datenbank '{0}' fehlgeschlagen: {1}", a_database, e.Message));
                }

                return false;
            }
            finally
            {
                // Cleanup errors are swallowed, so a failed close or delete never changes the
                // result already chosen above.
                try
                {
                    conn?.Close();

                    if (remoteBackupFile != null)
                    {
                        this.OutLog(String.Format("Deleting temporary files for database {0} ", a_database), enLogMode.Log);
                      
                        remoteBackupFile.Delete();
                        this.OutLog(String.Format("Temporary files for database {0} deleted", a_database), enLogMode.Log);
                    }
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Starts WatchBackupProgress as a long-running task so its sleep-and-poll loop gets its
        /// own thread instead of tying up a thread-pool thread. The task is never awaited, so its
        /// end is not observed by the caller.
        /// </summary>
        private void ShowBackupProgress(string a_connectionString, string a_databaseName, CancellationToken a_backupEnded)
        {
            new Task(() =>
            {
                this.WatchBackupProgress(a_connectionString, a_databaseName, a_backupEnded);
            }, TaskCreationOptions.LongRunning).Start();
        }

        /// <summary>
        /// Polls sys.dm_exec_requests every 200 ms for the running BACKUP DATABASE request of this
        /// database. It sends the percentage and remaining time to OutUpdateProgress and kills the
        /// request's session when a cancel is seen. It stops on success, cancel, end of the backup
        /// command or any error.
        /// </summary>
        private void WatchBackupProgress(string a_connectionString, string a_databaseName, CancellationToken a_backupEnded)
        {
            // Durations are formatted in SQL. For example, a 3725-second runtime gives "1 hour(s),
            // 2min, 5 sec", and an estimated_completion_time of 3725000 ms gives the same text for
            // est_time_to_go. The NOT LIKE '%percent%' filter keeps this monitoring query, whose
            // own text contains both "backup database" and "percent_complete", from matching
            // itself.
            SqlCommand cmd = new SqlCommand(@"SELECT command,session_id,
                                            s.text,
                                            start_time,
                                            percent_complete, 
                                            CAST(((DATEDIFF(s,start_time,GetDate()))/3600) as varchar) + ' hour(s), '
                                                  + CAST((DATEDIFF(s,start_time,GetDate())%3600)/60 as varchar) + 'min, '
                                                  + CAST((DATEDIFF(s,start_time,GetDate())%60) as varchar) + ' sec' as running_time,
                                            CAST((estimated_completion_time/3600000) as varchar) + ' hour(s), '
                                                  + CAST((estimated_completion_time %3600000)/60000 as varchar) + 'min, '
                                                  + CAST((estimated_completion_time %60000)/1000 as varchar) + ' sec' as est_time_to_go,
                                            dateadd(second,estimated_completion_time/1000, getdate()) as est_completion_time 
                                FROM sys.dm_exec_requests r
                                CROSS APPLY sys.dm_exec_sql_text(r.sql_handle) s
                                WHERE s.text LIKE '%backup database " + a_databaseName.Replace("'", "''") + "%' AND s.text NOT LIKE '%percent%'");
            SqlConnection conn = new SqlConnection(a_connectionString);
            bool isCancelledChecked = false;
            bool isSucceeded = false;

            // Holds the last percentage seen, so a drop back to 0 after a non-zero value can be
            // read as the end of the backup.
            Decimal percent_complete = 0;
            try
            {
                conn.Open();
                cmd.Connection = conn;
                while (true)
                {
                    Thread.Sleep(200);

                    try
                    {
                        // The flag is sampled once before the query, so the kill decision and the
                        // loop exit below use the same value.
                        isCancelledChecked = this._isCancelled;

                        // Executes the query               
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // gets the sessionid and the progress in percent
                                int sessionId = reader.GetInt16(1);
                                // Rounds to two decimals, e.g. 37.456 becomes 37.46.
                                Decimal percent = Math.Round((Decimal)reader.GetFloat(4), 2, MidpointRounding.AwayFromZero);
                                string info = reader.GetString(6);

                                // end the progress, if there is a 100% value followed by the value 0
                                if (percent == 0 && percent_complete != 0)
                                {
                                    isSucceeded = true;
                                    break;
                                }
                                percent_complete = percent;
                                // A 0% row is not reported, so the progress display does not fall
                                // back to zero when the request first appears.
                                if ((percent != 0) && (this.OutUpdateProgress != null))
                                    this.OutUpdateProgress(String.Format(ResX.Cap_SavingDatabase + " ({1}%) \r\n {2}", a_databaseName, percent, info), Consts.BackupProgressSteps.CopyDatabase);

                                if (isCancelledChecked)
                                {
                                    // Kills every matching session while cancelled. If the kill
                                    // throws, the inner catch ends the watcher.
                                    SQLHelper.KillSQLProcess(a_connectionString, sessionId);
                                }
                            }
                        }

                        // Stops after the first poll that saw the cancel, whether or not a backup
                        // row was found to kill, and once the backup command has returned.
                        if (isCancelledChecked | isSucceeded | a_backupEnded.IsCancellationRequested)
                            break;
                    }
                    catch
                    {
                        break;
                    }
                }
                return;
            }
            catch
            {
                return;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Opens a separate connection because the watcher's connection is busy with the open data
        /// reader. The session ID comes from the server as an integer, so concatenating it into the
        /// KILL text can only produce a number.
        /// </summary>
        private static void KillSQLProcess(string a_connectionString, int sessionID)
        {
            using (SqlConnection conn = new SqlConnection(a_connectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand("Kill " + sessionID.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// An instance counts as remote when its name matches the configured instance whose remote
        /// flag is set. For example, if InstanceXPhone and InstanceAnalytics are both "SRV\X" and
        /// only IsXPSTATSRemoteDatabase is true, the first check already returns true for both
        /// databases. A null name is always local.
        /// </summary>
        private bool IsRemote(string a_instanceName, BackupConfig a_config)
        {
            if (a_instanceName == null)
                return false;

            if (a_instanceName == a_config.InstanceAnalytics && a_config.IsXPSTATSRemoteDatabase)
                return true;

            if (a_instanceName == a_config.InstanceXPhone && a_config.IsXPCONNECTRemoteDatabase)
                return true;

            return false;
        }

        /// <summary>
        /// Deletes the backup files of the databases created by the last backup run
        /// </summary>
        /// <param name="a_backupConfig"></param>
        private void DeleteOldDBBackups(BackupConfig a_backupConfig)
        {
            // Removes the backup files named after the three configured databases from
            // WorkingDirectory, creating the directory when it does not exist. Errors are logged
            // but not rethrown, so a failed delete does not stop the backup run.
            try
            {
                if (Directory.Exists(a_backupConfig.WorkingDirectory))
                {
                    if (File.Exists(Path.Combine(a_backupConfig.WorkingDirectory, a_backupConfig.DatabaseXPhone)))
                    {
                        if (this.OutUpdateProgress != null)
                            this.OutUpdateProgress(String.Format(ResX.Cap_FoundPreviousDatabase, a_backupConfig.DatabaseXPhone), Consts.BackupProgressSteps.CopyDatabase);
                        this.OutLog(String.Format(ResX.Cap_FoundPreviousDatabase, a_backupConfig.DatabaseXPhone), enLogMode.Log);
                        File.Delete(Path.Combine(a_backupConfig.WorkingDirectory, a_backupConfig.DatabaseXPhone));
                    }

                    if (File.Exists(Path.Combine(a_backupConfig.WorkingDirectory, a_backupConfig.DatabaseAnalytics)))
                    {
                        if (this.OutUpdateProgress != null)
                            this.OutUpdateProgress(String.Format(ResX.Cap_FoundPreviousDatabase, a_backupConfig.DatabaseAnalytics), Consts.BackupProgressSteps.CopyDatabase);
                        this.OutLog(String.Format(ResX.Cap_FoundPreviousDatabase, a_backupConfig.DatabaseAnalytics), enLogMode.Log);
                        File.Delete(Path.Combine(a_backupConfig.WorkingDirectory, a_backupConfig.DatabaseAnalytics));
                    }

                    // The raw analytics file is deleted without a progress or log message.
                    if (File.Exists(Path.Combine(a_backupConfig.WorkingDirectory, a_backupConfig.DatabaseAnalyticsRaw)))
                    {
                        File.Delete(Path.Combine(a_backupConfig.WorkingDirectory, a_backupConfig.DatabaseAnalyticsRaw));
                    }
                }
                else
                    Directory.CreateDirectory(a_backupConfig.WorkingDirectory);
            }
            catch (Exception e)
            {
                this.OutErrorLog(String.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
            }
        }

        /// <summary>
        /// Restores a backup file into a database, renaming the logical files to the new database's
        /// file names. The target database must already exist and accept one of
        /// GetConnectionString's logins, because the first connection is opened with it as the
        /// initial catalog. Returns true only when the RESTORE statement itself succeeded.
        /// </summary>
        public bool RestoreDatabase(string a_backupFileName, string a_oldDBName, string a_newDBName, string a_instanceName, int a_timeout, BackupConfig a_backupConfig)
        {
            bool flag;

            string query = "";
            string connectionString = string.Empty;
            SqlConnection sqlConn = new SqlConnection();

            OutLog.Invoke(String.Format("Connecting to SQL-Server"), enLogMode.Log);

            FileInfo remoteBackupFile = null;
            string localBackupFile = string.Empty;
            string targetPath = string.Empty;

            try
            {
                // For a remote instance the backup is copied to the share through
                // SQLBackupShareRemote (overwriting any earlier copy), and the server reads it
                // through SQLBackupShareLocal. Otherwise the server reads the given file directly.
                string backupPath = a_backupFileName;
                targetPath = Path.Combine(a_backupConfig.SQLBackupShareRemote, a_newDBName);
                localBackupFile = Path.Combine(a_backupConfig.SQLBackupShareLocal, a_newDBName);

                if (IsRemote(a_instanceName, a_backupConfig))
                {
                    this.OutLog(String.Format("Copying temporary files for database {0} ", a_newDBName), enLogMode.Log);

                    FileInfo remoteFile = new FileInfo(backupPath);
                    remoteBackupFile = remoteFile.CopyTo(targetPath, true);

                    this.OutLog(String.Format("Temporary files for database {0} copied", a_newDBName), enLogMode.Log);
                }
                else
                    localBackupFile = backupPath;

                connectionString = GetConnectionString(a_newDBName, a_instanceName, a_timeout);
                if (string.IsNullOrEmpty(connectionString))
                    throw new Exception("No valid sql useraccount found.");

                // Switching to SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back and disconnects
                // other sessions, so RESTORE can get the exclusive access it needs. The finally
                // block switches back to MULTI_USER.
                query = " ALTER DATABASE [" + a_newDBName.Replace("]", "]]") + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE";

                sqlConn.ConnectionString = connectionString;

                SqlCommand command4 = new SqlCommand(query, sqlConn);
                command4.CommandTimeout = a_timeout;

                sqlConn.Open();
                command4.ExecuteScalar();
                sqlConn.Close();

                OutLog.Invoke(String.Format("Preparing Database {0} ", a_newDBName), enLogMode.Log);

                // Clears pooled connections, which could still hold the database open after Close,
                // before the restore tries to replace it.
                SqlConnection.ClearAllPools();

                // The restore must run from master, not from the database being replaced. For
                // example, "Initial Catalog=XP2" becomes "Initial Catalog=Master". Replace changes
                // every occurrence of the name, including any inside the instance name.
                connectionString = connectionString.Replace(a_newDBName, "Master");

                // Fallback logical names are used when FILELISTONLY returns no row of that type,
                // e.g. XP and XP_log for an old name of XP.
                string mdfLogicalNames = a_oldDBName;
                string logLogicalNames = a_oldDBName + "_log";
                string mdfInMemLogicalNames = "";

                query = String.Format("RESTORE FILELISTONLY FROM DISK = N'{0}' ", localBackupFile.Replace("'", "''"));

                OutLog.Invoke(String.Format("Executing SQLQUERY = '{0}'", query), enLogMode.Log);

                sqlConn = new SqlConnection(connectionString);
                sqlConn.Open();

                using (SqlCommand command3 = new SqlCommand(query, sqlConn))
                {
                    SqlDataReader smallDataReader = command3.ExecuteReader();
                    // FILELISTONLY returns one row per file in the backup. Type D is a data file,
                    // L a log file and S a filestream or memory-optimized filegroup. With several
                    // files of one type, only the last row's logical name is kept.
                    while (smallDataReader.Read())
                    {
                        switch (smallDataReader["Type"].ToString())
                        {
                            case "D":
                                mdfLogicalNames = smallDataReader["LogicalName"].ToString();
                                break;

                            case "L":
                                logLogicalNames = smallDataReader["LogicalName"].ToString();
                                break;

                            case "S":
                                mdfInMemLogicalNames = smallDataReader["LogicalName"].ToString();
                                break;
                        }
                        OutLog.Invoke(String.Format("Type: {0}", smallDataReader["Type"]), enLogMode.Log);
                        OutLog.Invoke(String.Format("   Logical Name: {0}", smallDataReader["LogicalName"]), enLogMode.Log);
                        OutLog.Invoke(String.Format("   Physical Name: {0}", smallDataReader["PhysicalName"]), enLogMode.Log);
                    }
                }
                sqlConn.Close();

                SqlConnection.ClearAllPools();

                sqlConn = new SqlConnection();
                sqlConn.ConnectionString = connectionString;
                sqlConn.Open();

                // New files go to the instance's default data directory.
                SqlCommand command = new SqlCommand("SELECT SERVERPROPERTY('InstanceDefaultDataPath')", sqlConn);
                string SQLDataDir = command.ExecuteScalar().ToString();

                // With a new name of XP2 and a data path of D:\Data, ldfFullFileName becomes
                // D:\Data\XP2_log.ldf and mdfFullFileName becomes D:\Data\XP2.mdf. In-memory data
                // goes to the IMDATA folder there.
                string mdfFile = string.Format("{0}_{1}.ldf", a_newDBName, "log");
                string ldfFile = string.Format("{0}.mdf", a_newDBName);

                string ldfFullFileName = Path.Combine(SQLDataDir, mdfFile);
                string mdfFullFileName = Path.Combine(SQLDataDir, ldfFile);
                string mdfInMemFullFileName = Path.Combine(SQLDataDir, "IMDATA");

                try
                {
                    // Builds RESTORE ... WITH REPLACE, moving the data logical file {2} to {3} and
                    // the log {4} to {5}. The MOVE for {7} to {6} is added only when FILELISTONLY
                    // reported an S file. The database name has ] doubled for the brackets, and
                    // every quoted value has ' doubled.
                    query = string.Format("RESTORE DATABASE[{0}] FROM DISK = N'{1}' WITH REPLACE, MOVE '{2}' TO '{3}', " + (!string.IsNullOrEmpty(mdfInMemLogicalNames) ? "MOVE '{7}' TO '{6}', " : "") + "MOVE '{4}' TO '{5}', stats = 1",
                                    a_newDBName.Replace("]", "]]"),
                                    localBackupFile.Replace("'", "''"),
                                    mdfLogicalNames.Replace("'", "''"),
                                    mdfFullFileName.Replace("'", "''"),
                                    logLogicalNames.Replace("'", "''"),
                                    ldfFullFileName.Replace("'", "''"),
                                    mdfInMemFullFileName.Replace("'", "''"),
                                    mdfInMemLogicalNames.Replace("'", "''"));

                    SqlCommand cmd = new SqlCommand(query, sqlConn);
                    cmd.CommandTimeout = a_timeout;

                    OutLog.Invoke(String.Format("Executing SQLQUERY = '{0}'", query), enLogMode.Log);

                    cmd.ExecuteScalar();

                    OutLog.Invoke(String.Format("Executing SQLQUERY succeeded!"), enLogMode.Log);

                    // The result reflects only this statement. The cleanup in the finally blocks
                    // never changes it.
                    flag = true;
                }
                catch (Exception e)
                {
                    this.OutErrorLog(String.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
                    OutLog.Invoke(String.Format("Retry: Executing SQLQUERY failed: {0}", e.Message), enLogMode.Error);
                    flag = false;
                }
                finally
                {
                    sqlConn.Close();
                    OutLog.Invoke(String.Format("Database '{0}' restored", a_newDBName), enLogMode.Log);
                }
            }
            catch (Exception e)
            {
                flag = false;
                this.OutErrorLog(String.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
            }
            finally
            {
                try
                {
                    // This runs even after a failure, so the database is not left in SINGLE_USER
                    // mode. The connection string is rebuilt because sqlConn was last pointed at
                    // master.
                    sqlConn = new SqlConnection();
                    sqlConn.ConnectionString = GetConnectionString(a_newDBName, a_instanceName, a_timeout);

                    query = " ALTER DATABASE [" + a_newDBName.Replace("]", "]]") + "] SET MULTI_USER";

                    SqlCommand command4 = new SqlCommand(query, sqlConn);
                    command4.CommandTimeout = a_timeout;

                    sqlConn.Open();
                    OutLog.Invoke(String.Format("Unlock Database"), enLogMode.Log);
                    command4.ExecuteScalar();
                    sqlConn.Close();

                    if (remoteBackupFile != null)
                    {
                        this.OutLog(String.Format("Deleting temporary files for database {0} ", a_newDBName), enLogMode.Log);

                        remoteBackupFile.Delete();
                        this.OutLog(String.Format("Temporary files for database {0} deleted", a_newDBName), enLogMode.Log);
                    }
                }
                catch (Exception)
                { }
            }

            return flag;
        }

        /// <summary>
        /// Treats a connection string as local only when it contains "(local)", case-sensitive. A
        /// null string throws inside the try and yields false.
        /// </summary>
        public static bool IsLocalDatabase(string a_connectionString)
        {
            try
            {
                return a_connectionString.Contains("(local)");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries three logins in a fixed order: the atlas SQL login, then sa with the password from
        /// GetFirstInstallPW, then Windows integrated security for the current user. Each attempt
        /// opens and closes a test connection and logs its failure. The first that opens is
        /// returned, and null means all three failed.
        /// </summary>
        private string GetConnectionString(string a_dbName, string a_instanceName, int a_timeout)
        {
            try
            {
                string connectionString = String.Empty;
                SqlConnection sqlConnAtlas = new SqlConnection();
                connectionString = String.Format("Data Source={0};Initial Catalog={1};User id=atlas;Password=ATLAS_DB_PASSWORD_PLACEHOLDER;Timeout={2}", a_instanceName, a_dbName, a_timeout);
                sqlConnAtlas.ConnectionString = connectionString;
                sqlConnAtlas.Open();
                sqlConnAtlas.Close();

                return connectionString;
            }
            catch (Exception)
            {
                this.OutErrorLog(String.Format("Benutzer 'Atlas' nicht verfügbar. Restore {0}", a_dbName));
            }

            try
            {
                // The sa attempt is skipped when no password is found, and its connection string
                // carries no Timeout.
                if (!string.IsNullOrEmpty(GetFirstInstallPW()))
                {
                    string dbPassword = GetFirstInstallPW();

                    string connectionString = String.Empty;
                    SqlConnection sqlConnSA = new SqlConnection();
                    connectionString = String.Format("Data Source={0};Initial Catalog={1};User id=sa;Password={2};", a_instanceName, a_dbName, dbPassword);
                    sqlConnSA.ConnectionString = connectionString;
                    sqlConnSA.Open();
                    sqlConnSA.Close();

                    return connectionString;
                }
            }
            catch (Exception)
            {
                this.OutErrorLog(String.Format("Benutzer 'sa' mit Erstinstallationspasswort nicht verfügbar. Restore {0}", a_dbName));
            }

            try
            {
                string connectionString = String.Empty;
                SqlConnection wisconn = new SqlConnection();
                connectionString = String.Format("Data Source={0};Initial Catalog={1};Integrated Security=SSPI;Timeout={2}", a_instanceName, a_dbName, a_timeout);
                wisconn.ConnectionString = connectionString;
                wisconn.Open();
                wisconn.Close();

                return connectionString;
            }
            catch (Exception)
            {
                this.OutErrorLog(String.Format("Benutzer {1} nicht verfügbar. Restore {0}", a_dbName, System.Security.Principal.WindowsIdentity.GetCurrent().Name));
            }

            return null;
        }

        /// <summary>
        /// Reads SAPWD from the [Setup] section of an ini file in the Windows directory. Returns
        /// null when the file is absent or reading throws.
        /// </summary>
        private string GetFirstInstallPW()
        {
            try
            {
                if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"CALBEREL_SqlServer_Config.ini")))
                {
                    IniHelper File_ini = new IniHelper(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"CALBEREL_SqlServer_Config.ini"));
                    return File_ini.IniReadValue("Setup", "SAPWD");
                }
            }
            catch (Exception e)
            {
                this.OutErrorLog(String.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
            }

            return null;
        }
    }
}
