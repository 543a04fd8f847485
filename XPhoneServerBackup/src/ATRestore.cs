/*
 * Runs a full server restore from a backup zip and reports through three delegate fields shared
 * with its helper objects. The caller constructs it, calls SetConfiguration to set paths and open
 * a fresh log, then calls RestoreServer; Cancel sets a flag that each step checks. RestoreServer
 * stops the services and prepares a temp folder. It restores the databases named in the archived
 * Atlas.xml, then copies the other archived files into InstallDir in portions. It restores
 * registry keys and migrates config files. Last, it cleans up and restarts AtlasService if it had
 * been running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using XPhoneServerBackup.contracts;
using XPhoneServerBackup.Exceptions;
using XPhoneServerBackup.Model;

namespace XPhoneServerBackup
{
	class ATRestore
	{
		private const string LogPrefix = "ATRestore";
		#region Events
		/// <summary>
		/// These delegates are invoked without null checks. The constructor attaches handlers to
		/// OutLog and OutErrorLog, but OutUpdateProgress needs a handler from the caller before
		/// RestoreServer runs, or its first call throws NullReferenceException.
		/// </summary>
		public Action<string, enLogMode> OutLog;
		public Action<string> OutErrorLog;
		public Action<string, int> OutUpdateProgress;
		#endregion

		#region Fields
		private BackupConfig _configuration;

		private IBackupModel _backupModel;

		private ServiceController _serviceCtrl;
		private UmsServiceControllerList _umsServiceCtrlList = new UmsServiceControllerList();
		/// <summary>
		/// Set by StopXPhoneServices only when AtlasService was running before it stopped it;
		/// RestoreServer resets it at the start of a run and reads it at the end to decide whether
		/// to start the service again.
		/// </summary>
		private bool _xphoneServiceWasRunning = false;
		/// <summary>
		/// Checked between steps and inside the delete and wait loops; once true, the current step
		/// throws RestoreCanceledException, which RestoreServer reports as a canceled run.
		/// </summary>
		private bool _isCanceled = false;

		/// <summary>
		/// Created by SetConfiguration and set back to null in RestoreServer's finally block, so
		/// each run needs its own SetConfiguration call first.
		/// </summary>
		private Log _myRestoreLog = null;

		private SaveAndRestoreRegistry _saveAndRestoreRegistry;

		private SQLHelper _sqlHelper;

		private RestoreZipFile _restoreZipFile;

		private InstallerDll _installerDll;
		#endregion

		#region Constructor
		internal ATRestore(IBackupModel a_backupModel)
		{
			_backupModel = a_backupModel;

			//init SQL-Helper
			_sqlHelper = new SQLHelper();
			// Each forwarding lambda reads this object's delegate field when it runs, not when it
			// is attached, so handlers the caller adds later still receive the helpers' messages.
			_sqlHelper.OutLog += (x,y) => { OutLog(x, y); };
			_sqlHelper.OutErrorLog += (x) => { OutErrorLog(x); };
			_sqlHelper.OutUpdateProgress += (x,y) => { OutUpdateProgress(x, y); };

			//init SaveAndRestoreRegistry
			_saveAndRestoreRegistry = new SaveAndRestoreRegistry();
			_saveAndRestoreRegistry.OutLog += (x, y) => { OutLog(x, y); };
			_saveAndRestoreRegistry.OutError += (x) => { OutErrorLog(x); };

			_installerDll = new InstallerDll();
			_installerDll.OutLog += (x, y) => { OutLog(x, y); };
			_installerDll.OutErrorLog += (x) => { OutErrorLog(x); };

			// Every OutLog and OutErrorLog message is also written to _myRestoreLog. Because that
			// field is null before SetConfiguration and after a run ends, a message sent outside a
			// run throws NullReferenceException.
			OutLog += (x, y) => { _myRestoreLog.WriteLog(x, y); };
			OutErrorLog += (x) => { _myRestoreLog.WriteError(x); };
		}
		#endregion

		#region Public Methods

		internal void SetConfiguration(BackupConfig a_configuration)
		{
			_configuration = a_configuration;
			_myRestoreLog = new Log();
			// The log name carries the current local time to the second, so each run writes to its
			// own log.
			_myRestoreLog.Init(string.Format("RestoreJob_{0:yyyyMMdd_HHmmss}", DateTime.Now));

			// Clearing the flag here lets a new run follow one that was canceled.
			_isCanceled = false;
		}

		internal void Cancel()
		{
			_isCanceled = true;
			// The zip helper exists only once RestoreServer has reached the unzip step; before
			// that, the flag alone stops the run at its next check.
			if (_restoreZipFile != null)
				_restoreZipFile.Cancel();
		}

		internal void RestoreServer(string a_zipFileName)
		{
			try
			{
				//reset flag that will be set in StopXPhoneServices()
				_xphoneServiceWasRunning = false;

				// GetFullPath makes this absolute; RestoreFiles later cuts exactly this many
				// characters off each extracted path to get the path relative to the restore
				// folder.
				var restorePath = Path.GetFullPath(Path.Combine(_configuration.WorkingDirectory_DataDir, "restore"));

				#region 0 Options
				//Check if XPhone Server Directory exist
				if (!Directory.Exists(_configuration.InstallDir))
				{
					throw new Exception(ResX.Err_NoXPhoneServerInstalled);
				}	
				if (_isCanceled)
				{
					throw new RestoreCanceledException(ResX.Err_RestoreCanceledByUser);
				}
				OutLog(String.Format(ResX.Cap_RestoreStarted), enLogMode.LogAndEvent);
				#endregion

				#region 1 Stop Services
				if (!StopXPhoneServices())
				{
					throw new Exception("Stopping XPhone Server Services failed.");
				}
				if (_isCanceled)
				{
					throw new RestoreCanceledException(ResX.Err_RestoreCanceledByUser);
				}
				#endregion

				#region 3 clean temp
				OutUpdateProgress(String.Format(ResX.Cap_ProgressCheckArchive), Consts.RestoreProgressSteps.CheckArchive);
				// The temp folder and its contents are deleted before the folder is created again
				// below, so files left by an earlier run are not copied into InstallDir.
				ClearTempRestoreFolder(Path.Combine(_configuration.WorkingDirectory_DataDir, "restore"), false);
				// The drive root of WorkingDirectory, such as "C:\", names the drive checked. The
				// restore aborts below 10 GB free.
				if (Tools.GetAvailableDiskSpaceInGB(Path.GetPathRoot(Path.GetFullPath(_configuration.WorkingDirectory))) < 10)
				{
					// Substring(0, 2) takes the drive letter and colon, such as "C:", for the
					// message; the exception is handled by the general catch at the end of this
					// method.
					OutLog(string.Format("{0} {1} {2}", ResX.Err_InsufficientDiskSpace, _configuration.WorkingDirectory.Substring(0, 2), ResX.Err_RestoreFailed), enLogMode.Error);
					throw new Exception(String.Format(ResX.Err_InsufficientDiskSpace, _configuration.WorkingDirectory.Substring(0, 2)));
				}
				if (!Directory.Exists(_configuration.WorkingDirectory_DataDir))
				{
					Directory.CreateDirectory(_configuration.WorkingDirectory_DataDir);
				}
				if (!Directory.Exists(restorePath))
				{
					Directory.CreateDirectory(restorePath);
				}
				if (_isCanceled)
				{
					throw new RestoreCanceledException(ResX.Err_RestoreCanceledByUser);
				}
				#endregion

				#region 4	Unzip
				OutUpdateProgress(string.Format(ResX.Cap_ProgressUnzipArchive), Consts.RestoreProgressSteps.UnzipArchive);
				OutLog(string.Format("Extracting files from archive '{0}'", a_zipFileName), enLogMode.Log);

				// Path.Combine returns a_zipFileName unchanged when it is already an absolute
				// path, so either a bare file name inside BackupDir or a full path works.
				_restoreZipFile = new RestoreZipFile(Path.Combine(_configuration.BackupDir, a_zipFileName), restorePath);
				_restoreZipFile.OutErrorLog += (x) => { OutErrorLog(x); };
				_restoreZipFile.OutLog += (x, y) => { OutLog(x, y); };
				_restoreZipFile.OutUpdateProgress += (x, y) => { OutUpdateProgress(x, y); };
				
				//Create Directories
				_restoreZipFile.CreateDirectories();

				if (_isCanceled)
				{
					throw new RestoreCanceledException(ResX.Err_RestoreCanceledByUser);
				}


				#endregion

				#region 5	SQL
				OutUpdateProgress(String.Format(ResX.Cap_ProgressRestoreDatabase), Consts.RestoreProgressSteps.RestoreDatabase);

				//Extract AtlasXML from archive 
				_restoreZipFile.ExtractFile("Atlas.xml",null, false);

				//Read database restore names from Atlas.xml
				var AtlasXmlResult = new AtlasXMLHelper(Path.Combine(restorePath, "Atlas.xml")).LoadDbConfig();

				#region Database XPhone
				if(!_configuration.IgnoreDatabases)
				{
					//Extract database file from archive 
					_restoreZipFile.ExtractFile(AtlasXmlResult.DBNameXPhone, null, true);

					// Only the XPhone database is required: its failure aborts the run, while the
					// two analytics restores below catch every exception and log a warning
					// instead.
					if (!RestoreSQLServer(restorePath, AtlasXmlResult.DBNameXPhone, _configuration.DatabaseXPhone, _configuration.InstanceXPhone))
					{
						throw new Exception("Restoring Database 'XPhone' failed.");
					}

					//delete temp sql file
					ClearTempRestoreFolder(restorePath, true);
				}
				#endregion

				if (_isCanceled)
				{
					throw new RestoreCanceledException(ResX.Err_RestoreCanceledByUser);
				}

				#region Database Analytics
				try
				{
					if (!_configuration.IgnoreDatabases)
					{
						//Extract database file from archive
						_restoreZipFile.ExtractFile(AtlasXmlResult.DBNameAnalytics, null, true);

						//If analytic was not installed, nothing to restore, return
						if (!RestoreSQLServer(restorePath, AtlasXmlResult.DBNameAnalytics, _configuration.DatabaseAnalytics, _configuration.InstanceAnalytics))
						{
							throw new Exception("Restoring Database 'Analytics' failed.");
						}

						//delete temp sql file
						ClearTempRestoreFolder(restorePath, true);
					}
				}
				catch 
				{
					OutLog("Analytics Database not restored (not contained in archive).", enLogMode.Warning);
				}
				#endregion

				if (_isCanceled)
				{
					throw new RestoreCanceledException(ResX.Err_RestoreCanceledByUser);
				}

				#region Database Analytics Raw
				try
				{
					// The raw analytics database is restored onto InstanceAnalytics, the same
					// instance as the analytics database.
					if(!_configuration.IgnoreDatabases)
					{
						//Extract database file from archive
						_restoreZipFile.ExtractFile(AtlasXmlResult.DBNameAnalyticsRaw, null, true);

						//If analytic RAW was not installed, nothing to restore, return
						if (!RestoreSQLServer(restorePath, AtlasXmlResult.DBNameAnalyticsRaw, _configuration.DatabaseAnalyticsRaw, _configuration.InstanceAnalytics))
						{
							throw new Exception("Restoring Database 'Analytics Raw' failed.");
						}

						//delete temp sql file
						ClearTempRestoreFolder(restorePath, true);
					}
				}
				catch 
				{
					OutLog("Analytics Raw Database not restored (not contained in archive).", enLogMode.Warning);
				}
				#endregion
				#endregion


				#region 6	Files
				if (_isCanceled)
				{
					throw new RestoreCanceledException(ResX.Err_RestoreCanceledByUser);
				}

				//solution for change of paths
				bool WarnAtlasXML = AtlasXmlResult.IsDifferentToConfig(_configuration);
				bool WarnConfigFile = Tools.IsMajorVersionUpgrade(Path.Combine(_configuration.BackupDir, a_zipFileName), _configuration.InstallDir);
				// Either condition makes RestoreFiles write the archived Atlas.xml as
				// Atlas.xml.backup instead of replacing the installed one; a major version upgrade
				// alone also diverts config files and an existing license.xml.
				var keepAtlasXMlFile = (WarnAtlasXML || WarnConfigFile);


				// Each pass extracts the next portion into the temp folder, copies it into
				// InstallDir and deletes the copied files, so the temp folder holds one portion at
				// a time; the loop ends when ExtractPortion returns false.
				while (_restoreZipFile.ExtractPortion(20000000L))
				{
					//Restore Files from temp folder
					if (!RestoreFiles(restorePath, keepAtlasXMlFile, WarnConfigFile))
					{
						throw new Exception("Restoring Files failed.");
					}

					//delete temp restorePath
					ClearTempRestoreFolder(restorePath, true);
				}
				#endregion

				#region 7	Registry

				//Extract Registry File
				var registryKeysSaved = RestoreRegistryKeys(Path.Combine(_configuration.BackupDir, a_zipFileName));

				if (!registryKeysSaved)
				{
					throw new Exception("Restoring Registry keys failed.");
				}
				#endregion
				
				#region Migrate exe and web config files
				// The result is only acted on at the end, after cleanup and restart, where false
				// shows a warning dialog.
				var migrated = _installerDll.MigrateExeConfigs(_configuration);

				#endregion

				#region 8	End
				OutUpdateProgress(String.Format(ResX.Cap_ProgressCleanFileSystem), Consts.RestoreProgressSteps.CleanFilessystem);
				//delete temp restorePath
				ClearTempRestoreFolder(_configuration.WorkingDirectory);
				// The service is started again only if this run stopped it; otherwise the run ends
				// with the no-start message.
				if (_xphoneServiceWasRunning)
				{
					StartXPhoneService();
				}
				else
				{
					OutUpdateProgress(String.Format(ResX.Cap_RestoreSuccessfullNoServerStart), Consts.RestoreProgressSteps.RestoreFinished);
					OutLog(String.Format(ResX.Cap_RestoreSuccessfullNoServerStart), enLogMode.LogAndEvent);
				}

				// At most one Atlas.xml dialog is shown, with the path-change case taking
				// precedence over the major-version case; MessageBox.Show blocks until the user
				// closes it.
				if (WarnAtlasXML)
				{
					MessageBox.Show(ResX.Inf_AtlasXmlNotRestored,ResX.Cap_AtlasXmlNotRestored, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
				else
				{
					if (WarnConfigFile)
					{
						MessageBox.Show(ResX.Inf_AtlasXmlNotRestored_MajorVersion, ResX.Cap_AtlasXmlNotRestored, MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
				}

				if (!migrated)
				{
					MessageBox.Show(ResX.Inf_InstallerDllsNotWorking, ResX.Cap_InstallerDllsNotWorking, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				#endregion
				
				#region Exceptions
			}
			catch (RestoreCanceledException)
			{
				// A cancel from any step, including the service wait and temp cleanup, ends here
				// and is logged as a warning rather than an error.
				OutUpdateProgress(String.Format(ResX.Err_BackupCanceledByUser), Consts.RestoreProgressSteps.RestoreCanceled);
				OutLog(String.Format(ResX.Err_RestoreCanceledByUser), enLogMode.Warning);
				OutLog(String.Format(ResX.Err_RestoreCanceledByUser), enLogMode.EventWarning);
			}
			catch (Exception e)
			{
				// Any other exception, including those thrown above for failed steps, goes to the
				// event log with the machine name and to the error log with its full text.
				OutLog(String.Format(ResX.Err_RestoreFailed, Environment.MachineName, e.Message), enLogMode.EventError);
				OutUpdateProgress(String.Format(ResX.Err_RestoreFailedCheckLogfile), Consts.RestoreProgressSteps.RestoreFailed);
				OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
			}
			finally
			{
				// Runs on success, cancel and failure alike; with the log set to null, OutLog must
				// not be called again until the next SetConfiguration.
				_myRestoreLog.DeInit();
				_myRestoreLog = null;
			}
			#endregion
		}
		#endregion

		#region private Methods

		public delegate void CopyProgressDelegate(Int32 percent);
		/// <summary>
		/// Matches CopyProgressDelegate. It ignores the percentage and throws
		/// RestoreCanceledException from inside the copy loop once Cancel has been called.
		/// </summary>
		private void ShowProgress(Int32 percent)
		{
			if (_isCanceled)
			{
				throw new RestoreCanceledException(ResX.Err_RestoreCanceledByUser);
			}
		}

		/// <summary>
		/// Copy file with progres bar
		/// </summary>
		/// <param name="fromFile"></param>
		/// <param name="toFile"></param>
		/// <param name="showProcess"></param>
		private void StreamCopy(string fromFile, string toFile, CopyProgressDelegate showProcess)
		{
			var bufferSize = 1024 * 1024; // 1MB size buffer
			var n = -1;
			float m = 0f;
			var buffer = new byte[bufferSize];
			using (var source = new FileStream(fromFile, FileMode.Open, FileAccess.Read))
			{
				using (var target = new FileStream(toFile, FileMode.Create, FileAccess.Write))
				{
					// The target is sized to the source's full length before any data is written.
					target.SetLength(source.Length);

					while ((n = source.Read(buffer, 0, bufferSize)) > 0)
					{
						m += n;
						target.Write(buffer, 0, n);
						// m is a running byte total, and the percentage is truncated: a 3 MB file
						// gives 33, 66 and 100. A zero-length source returns 0 from the first
						// Read, so the loop and its division do not run.
						showProcess?.Invoke((Int32)((m / source.Length) * 100.0f));
					}
				}
			}
		}

		/// <summary>
		/// Clear all file and folder in temp restore path
		/// </summary>
		/// <param name="a_tempfolder"></param>
		/// <param name="a_keepFolders"></param>
		private void ClearTempRestoreFolder(string a_tempfolder,bool a_keepFolders = false)
		{
			OutLog(string.Format(ResX.Cap_ProgressCleanTempFolder), enLogMode.Log);

			// Cancellation is checked after each deleted file, so a cancel during a large cleanup
			// stops it part way, with some files already gone.
			foreach (var fileName in Tools.GetFilesRecursive(a_tempfolder))
			{
				File.Delete(fileName);

				if (_isCanceled)
				{
					throw new RestoreCanceledException(ResX.Err_RestoreCanceledByUser);
				}
			}

			if (!a_keepFolders && Directory.Exists(a_tempfolder))
			{
				// Only an UnauthorizedAccessException from Directory.Delete is logged and
				// swallowed; any other exception reaches the caller.
				Thread.Sleep(2000); //wait 2 Sec to clear all allocations and close files
				try
				{
					Directory.Delete(a_tempfolder, true);
				}
				catch (UnauthorizedAccessException e)
				{
					OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
				}
			}

			OutLog(string.Format(ResX.Cap_TempDataDeleted), enLogMode.Log);
		}

		/// <summary>
		/// Returns true when no extracted file named a_oldDatabase exists in restorePath, so a
		/// database absent from the archive counts as success. It returns false when SQLHelper
		/// reports failure or throws; a thrown exception is logged.
		/// </summary>
		private bool RestoreSQLServer(string restorePath, string a_oldDatabase, string a_newDatabase, string instanceName)
		{
			var ret = true;
			var sqlFileName = Path.Combine(restorePath, a_oldDatabase);

			//nothing to restore if old Database is not contained (Analytics optional, AnalyticsRaw optional)
			if (!File.Exists(sqlFileName))
			{
				return true;
			}

			OutLog(string.Format("Restore Database '{0}'", a_newDatabase), enLogMode.Log);
			try
			{
				if (!_sqlHelper.RestoreDatabase(sqlFileName, a_oldDatabase, a_newDatabase, instanceName, _configuration.SQLTimeout, _configuration))
					ret = false;
			}
			catch (Exception e)
			{
				ret = false;
				OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
			}

			return ret;
		}

		/// <summary>
		/// Copy files to server
		/// </summary>
		/// <param name="restorePath"></param>
		/// <returns></returns>
		private bool RestoreFiles(string restorePath, bool a_keepAtlasXml = false, bool a_MajorVersionUpgrade = false)
		{
			try
			{
				OutLog(String.Format(ResX.Cap_ProgressRestoreFiles), enLogMode.Log);
				OutUpdateProgress(String.Format(ResX.Cap_ProgressRestoreFiles), Consts.RestoreProgressSteps.RestoreFiles);
				var extractedFilesSource = Tools.GetFilesRecursive(restorePath);
				var extractedFileDestination = string.Empty;
				var extractedFileName = string.Empty;
				// Skips files whose path ends with a configured database name, log files,
				// Registrykeys.xml, Atlas.dll and ArchiveInfo.xml; databases and registry keys are
				// restored by their own steps.
				foreach (var extractedFile in extractedFilesSource)
				{
					//not restore database, archiveinfo
					if(extractedFile.EndsWith(_configuration.DatabaseXPhone) || 
						extractedFile.EndsWith(_configuration.DatabaseAnalytics) ||
						extractedFile.EndsWith(_configuration.DatabaseAnalyticsRaw) ||
						extractedFile.StartsWith("XPhoneServerBackup_") ||
						extractedFile.EndsWith(".log") ||
						extractedFile.EndsWith("Registrykeys.xml") ||
						extractedFile.EndsWith("Atlas.dll")||
						extractedFile.EndsWith("ArchiveInfo.xml"))
					{
						continue;
					}

					var extractedFileInfo = new FileInfo(extractedFile);

					// The destination is the path relative to restorePath, joined to InstallDir:
					// for restorePath D:\Work\restore and file
					// D:\Work\restore\Licenses\license.xml, the relative name is
					// Licenses\license.xml and the destination is InstallDir\Licenses\license.xml.
					extractedFileName = extractedFile.Substring(restorePath.Length).TrimStart(Path.DirectorySeparatorChar);
					extractedFileDestination = Path.Combine(_configuration.InstallDir, extractedFileName);
					if (a_keepAtlasXml && extractedFile.EndsWith("Atlas.xml", StringComparison.OrdinalIgnoreCase))
					{
						//keep Atlas.xml
						extractedFileDestination += ".backup";
					}

					// On a major version upgrade, web.config and .exe.config files, compared
					// without case, get the .backup suffix so the installed ones stay in place;
					// license.xml gets it only when a file already exists at the destination.
					if (a_MajorVersionUpgrade && extractedFile.EndsWith("Web.Config", StringComparison.OrdinalIgnoreCase))
					{
						extractedFileDestination += ".backup";
					}
					if (a_MajorVersionUpgrade && extractedFile.EndsWith(".Exe.Config", StringComparison.OrdinalIgnoreCase))
					{
						extractedFileDestination += ".backup";
					}
					//keep backup of new license file
					if (a_MajorVersionUpgrade && extractedFile.EndsWith("license.xml", StringComparison.OrdinalIgnoreCase) && File.Exists(extractedFileDestination))
					{
						extractedFileDestination += ".backup";
					}

					// CopyTo overwrites an existing destination; the first file that fails ends
					// the method with false, and RestoreServer then aborts the run.
					try
					{
						//Create directory if it does not exist
						Directory.CreateDirectory(Path.GetDirectoryName(extractedFileDestination));

						//copy file to server directory
						extractedFileInfo.CopyTo(extractedFileDestination, true);
						OutUpdateProgress(string.Format(ResX.Cap_RestoringFile, Path.GetFileName(extractedFileDestination)), Consts.RestoreProgressSteps.RestoreFiles);
						OutLog(string.Format(ResX.Cap_RestoringFile, extractedFileDestination), enLogMode.Log);
					}
					catch (Exception e)
					{
						OutErrorLog(string.Format("{0}.{1}  Restoring file '{2}' failed. Reason: {3}.", LogPrefix, MethodBase.GetCurrentMethod().Name, extractedFileInfo.Name, e.Message));
						return false;
					}
				}
			}
			catch (Exception e)
			{
				OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
				return false;
			}

			OutLog(string.Format("Files restored."), enLogMode.Log);
			return true;
		}

		private bool RestoreRegistryKeys(string a_zipFileName)
		{
			try
			{
				using (var archive = ZipFile.Open(a_zipFileName, ZipArchiveMode.Read))
				{
					// Without a Registrykeys.xml entry, nothing is restored and the method still
					// returns true.
					var entry = archive.GetEntry("Registrykeys.xml");
					if (entry != null)
					{
						//Restore registry keys
						OutLog(string.Format("Restoring registry keys..."),enLogMode.Log);
						_saveAndRestoreRegistry.RestoreRegistryKeys(entry.Open());
						OutLog(string.Format("Restoring registry keys was successfull."),enLogMode.Log);
					}
				}

				return true;
			}
			catch (Exception e)
			{
				OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
				return false;
			}
		}

		private bool StartXPhoneService()
		{
			try
			{
				OutUpdateProgress(String.Format(ResX.Cap_ProgressRestoreStartXPhoneServer), Consts.RestoreProgressSteps.CleanFilessystem);
				OutLog(String.Format(ResX.Cap_ProgressRestoreStartXPhoneServer), enLogMode.Log);
				if (_serviceCtrl != null)
				{
					_serviceCtrl.Refresh();
					// Only Stopped and Paused are acted on; in any other state, such as a pending
					// transition, the service is left as it is and the method still reports
					// success.
					if (_serviceCtrl.Status == ServiceControllerStatus.Stopped)
					{
						_serviceCtrl.Start();
					}
					else if (_serviceCtrl.Status == ServiceControllerStatus.Paused)
					{
						_serviceCtrl.Continue();
					}
				}
			}
			catch (Exception e)
			{
				OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
				return false;
			}

			if (_serviceCtrl == null)
			{
				//old behaviour, for safety
				if (_umsServiceCtrlList.IsAnyUmsServiceStopped())
					_umsServiceCtrlList.Start();
			}

			OutUpdateProgress(String.Format(ResX.Cap_RestoreSuccessfullWithServerStart), Consts.RestoreProgressSteps.RestoreFinished);
			OutLog(string.Format(ResX.Cap_RestoreSuccessfullWithServerStart), enLogMode.LogAndEvent);
			return true;
		}

		/// <summary>
		/// Stop all XPhoneServices that are required to do a consistent restore
		///    - if service does not stop, the procedure will be aborted.
		///    - A stopped running service will be registered in '_xphoneServiceWasRunning'
		/// </summary>
		/// <returns></returns>
		private bool StopXPhoneServices()
		{
			try
			{
				OutUpdateProgress(String.Format(ResX.Cap_ProgressStopServices), Consts.RestoreProgressSteps.StopServices);
				OutLog(String.Format(ResX.Cap_ProgressStopServices), enLogMode.Log);

				// If AtlasService is not installed, reading Status throws
				// InvalidOperationException; the general catch below turns it into false, and
				// RestoreServer aborts the run.
				_serviceCtrl = new ServiceController("AtlasService");
				if (_serviceCtrl != null)
				{
					_serviceCtrl.Refresh();
					if (_serviceCtrl.Status == ServiceControllerStatus.Running)
					{
						try
						{
							_xphoneServiceWasRunning = true;
							_serviceCtrl.Stop();
							var stop = true;
							// WaitForStatus throws a TimeoutException after each 10-second slice,
							// and the empty catch swallows it. The cancel flag is therefore
							// checked about every 10 seconds, and the loop has no overall limit:
							// it runs until the service stops or the user cancels.
							while (stop)
							{
								if (_isCanceled)
								{
									throw new RestoreCanceledException(ResX.Err_RestoreCanceledByUser);
								};
								try
								{
									_serviceCtrl.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 10));
									stop = false;
								}
								catch
								{
									//do nothing if waiting was terminated due to timer
								}
							}
						}
						catch (RestoreCanceledException)
						{
							// Cancellation is rethrown past the general catch so that
							// RestoreServer reports a canceled run rather than a failed stop.
							throw;
						}
						finally
						{
							// Sets the default mouse cursor whether the wait ended normally or by
							// cancel.
							Cursor.Current = Cursors.Default;
						}
					}
				}
			}
			catch (RestoreCanceledException)
			{
				throw;
			}
			catch (Exception e)
			{
				OutErrorLog(string.Format("{0}.{1} {2}", LogPrefix, MethodBase.GetCurrentMethod().Name, e));
				return false;
			}

			// UMS services are stopped after AtlasService; if they fail to stop, the method
			// returns false, and RestoreServer aborts.
			if (_umsServiceCtrlList.IsAnyUmsServiceRunning())
			{
				if (!_umsServiceCtrlList.Stop())
				{
					return false;
				}
			}

			OutLog(String.Format("XPhone-Server Services stopped"), enLogMode.Log);
			return true;
		}
		#endregion
	}
}
