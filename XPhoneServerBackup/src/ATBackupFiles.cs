/*
 * Builds the list of absolute file paths that a backup collects from the XPhone installation
 * directory, and records whether a required item was missing. Files2beSaved is the only public
 * entry point. It merges three sources in turn: directory trees walked recursively, directories
 * read one level deep, and single files. Each source comes from a private method that derives
 * fixed paths from the configuration's InstallDir. Paths that exist when checked are added once
 * each; a missing mandatory directory or file sets the static AnyFileNotFound flag and logs an
 * error.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using XPhoneServerBackup.contracts;

namespace XPhoneServerBackup
{
	internal class ATBackupFiles
	{
		/// <summary>
		/// Static, so all calls share it. Files2beSaved resets it to false at the start and sets it
		/// to true when a mandatory directory or file is missing, so it only describes the last run
		/// when read after that call returns.
		/// </summary>
		public static bool AnyFileNotFound { get; set; } = false;

		#region Public Methods
		/// <summary>
		/// Returns a string collection of all files to be backed up.
		/// </summary>
		/// <param name="a_configuration"></param>
		/// <param name="OutLog"></param>
		/// <returns></returns>
		public static StringCollection Files2beSaved(XPhoneServerBackup.contracts.BackupConfig a_configuration, Action<string, enLogMode> OutLog)
		{
			AnyFileNotFound = false;

			// Paths are added in the order of the three passes below; Contains compares whole
			// strings, so a path spelled identically is collected at most once.
			StringCollection sc = new StringCollection();

			ATBackupFileCollection directorys2BackupRecursive = GetDirectorys2BackupRecursive(a_configuration, OutLog);
			foreach(ATBackupFile file in directorys2BackupRecursive)
			{
				// Only the directory's existence is checked here; the error is logged, but the
				// loop still goes on to the recursive listing of that path, so a missing mandatory
				// directory does not stop the collection.
				if(file.Mandatory && !Directory.Exists(file.FileName))
				{
					AnyFileNotFound = true;
					OutLog(String.Format("Error. Directory '{0}' could not be found. The backup may not be complete.", file.FileName), enLogMode.Log);
				}

				// Each listed path is checked again with File.Exists before it is added; a file
				// that has vanished in between is only logged and does not set AnyFileNotFound.
				foreach (string sfile in Tools.GetFilesRecursive(file.FileName))
				{
					if (!sc.Contains(sfile))
					{
						if (!File.Exists(sfile))
						{
							OutLog.Invoke(String.Format("File '{0}' could not be found.", sfile), enLogMode.Log);
						}
						else
						{
							sc.Add(sfile);
						}
							
					}
				}
			}

			var directorys2Backup = GetDirectorys2Backup(a_configuration, OutLog);
			foreach (ATBackupFile file in directorys2Backup)
			{
				if (file.Mandatory && !Directory.Exists(file.FileName))
				{
					AnyFileNotFound = true;
					OutLog(String.Format("Error. Directory '{0}' could not be found. The backup may not be complete.", file.FileName), enLogMode.Log);
				}

				// Unlike the first pass, GetFiles returns only the files directly inside the
				// directory and not those in its subdirectories; a directory that does not exist
				// is passed over after the mandatory check above.
				var di = new System.IO.DirectoryInfo(file.FileName);
				if (di.Exists)
				{
					foreach (var file2add in di.GetFiles())
					{
						if (!sc.Contains(file2add.Name))
						{
							sc.Add($"{file2add.DirectoryName}\\{file2add.Name}");
						}
					}
				}
			}

			// Single files come last, so a path already collected by a directory pass is not added
			// a second time.
			var singeFiles2Backup = GetSingleFiles2Backup(a_configuration, OutLog);
			foreach(ATBackupFile file in singeFiles2Backup)
			{
				if (!sc.Contains(file.FileName))
				{
					// A missing single file is skipped either way; only a mandatory one, which in
					// GetSingleFiles2Backup is Atlas.xml alone, sets the flag and logs an error.
					if (!File.Exists(file.FileName))
					{
						if (file.Mandatory)
						{
						    AnyFileNotFound = true;
							OutLog(String.Format("Error. File '{0}' could not be found. The backup may not be complete.", file.FileName), enLogMode.Log);
						}
						continue;
					}
					sc.Add(file.FileName);
				}
			}

			return sc;
		}
		#endregion


		#region private Methods

		/// <summary>
		/// Return a list of single files from installation directory for backup.
		/// </summary>
		/// <returns></returns>
		private static ATBackupFileCollection GetSingleFiles2Backup(XPhoneServerBackup.contracts.BackupConfig a_configuration, Action<string, enLogMode> OutLog)
		{
			//Result collection
			ATBackupFileCollection files = new ATBackupFileCollection()
			{
				new ATBackupFile(a_configuration.InstallDir + @"Atlas.xml", a_mandatory: true, a_backup:true, overwrite:true, a_recursive:false),
				new ATBackupFile(a_configuration.InstallDir + @"AtlasExe.exe.config", a_mandatory: false, a_backup:true, overwrite:true, a_recursive:false),
				new ATBackupFile(a_configuration.InstallDir + @"AtlasService.exe.config", a_mandatory: false, a_backup:true, overwrite:true, a_recursive:false),
				new ATBackupFile(a_configuration.InstallDir + @"unitCore.config", a_mandatory: false, a_backup:true, overwrite:true, a_recursive:false),
				new ATBackupFile(a_configuration.InstallDir + @"atlasmng.exe.config", a_mandatory:false, a_backup:true, overwrite:true, a_recursive:false),
				new ATBackupFile(a_configuration.InstallDir + @"DialParamMng.exe.config", a_mandatory: false, a_backup:true, overwrite:true, a_recursive:false),
				new ATBackupFile(a_configuration.InstallDir + @"Webconfiguration\web.config", a_mandatory: false, a_backup:true, overwrite:true, a_recursive:false),
				new ATBackupFile(a_configuration.InstallDir + @"VDirWebClient\VDirWebClientwcf.config", a_mandatory: false, a_backup:true, overwrite:true, a_recursive:false),
				new ATBackupFile(a_configuration.InstallDir + @"ServerMng.exe.config", a_mandatory: false, a_backup:true, overwrite:true, a_recursive: false),
				new ATBackupFile(a_configuration.InstallDir + @"StartWebAdmin.exe.config", a_mandatory: false, a_backup:true, overwrite:true, a_recursive: false),
				new ATBackupFile(string.Format("{0}UserPresence.xml", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:true, a_recursive: false),
				new ATBackupFile(string.Format(@"{0}AppLink\WebClient\endpoint.config", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:true, a_recursive: false),
				new ATBackupFile(string.Format(@"{0}AppLink\WebClient\web.config", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:true, a_recursive: false),
				new ATBackupFile(string.Format(@"{0}WebStats\web.config", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:true, a_recursive: false),
				new ATBackupFile(string.Format(@"{0}WebMeeting\web.config", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:true, a_recursive: false),
				new ATBackupFile(string.Format(@"{0}WebMeeting\clientConfig.json", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:true, a_recursive: false),
				new ATBackupFile(string.Format(@"{0}WebMeeting.API\web.config", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:true, a_recursive: false),
				new ATBackupFile(string.Format(@"{0}WebMeeting.Api\DataPrivacy\DataPrivacyStatement_DE.html", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:true, a_recursive: false),
				new ATBackupFile(string.Format(@"{0}WebMeeting.Api\DataPrivacy\DataPrivacyStatement_EN.html", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:true, a_recursive: false),
			};

			// InstallDir is joined by plain concatenation or a {0} prefix with no separator
			// inserted, so it must end with a backslash: with "C:\XPhone\" the first entry is
			// "C:\XPhone\Atlas.xml", while "C:\XPhone" would give "C:\XPhoneAtlas.xml". Atlas.xml
			// is the only entry created with a_mandatory true.
			return files;
		}

		/// <summary>
		/// Return a list of subdirectories and its files recursively from installation directory for backup.
		/// </summary>
		/// <returns></returns>
		private static ATBackupFileCollection GetDirectorys2BackupRecursive(XPhoneServerBackup.contracts.BackupConfig a_configuration, Action<string, enLogMode> OutLog)
		{
			//Result collection
			ATBackupFileCollection files = new ATBackupFileCollection()
			{
				new ATBackupFile(string.Format(@"{0}AppLink\DashboardConfig", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:true, a_recursive: true),
				new ATBackupFile(string.Format(@"{0}FaxCoverPages", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:false, a_recursive: true),
				new ATBackupFile(string.Format(@"{0}MailServer\MailStore\Mailboxes", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:false, a_recursive: true),
				new ATBackupFile(string.Format(@"{0}MailServer\Settings", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:false, a_recursive: true),
				new ATBackupFile(string.Format(@"{0}MailTemplates", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:true, a_recursive: true),
				new ATBackupFile(string.Format(@"{0}UMS\Fax2Mail", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:false, a_recursive: true),
				new ATBackupFile(string.Format(@"{0}UMS\Mail2Fax", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:false, a_recursive: true),
				new ATBackupFile(string.Format(@"{0}UMS\Cdr", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:false, a_recursive: true),
				new ATBackupFile(string.Format(@"{0}UMS\PhoneAccess", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:false, a_recursive: true),
				new ATBackupFile(string.Format(@"{0}VoiceMailAnnouncements", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:false, a_recursive: true),
				new ATBackupFile(string.Format(@"{0}VoiceMailPersonalGreetings", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:false, a_recursive: true),
				new ATBackupFile(string.Format(@"{0}VoiceMailWorkflows", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:false, a_recursive: true),
				new ATBackupFile(string.Format(@"{0}Licenses", a_configuration.InstallDir), a_mandatory: false, a_backup:true, overwrite:true, a_recursive: true),
			};

			// All thirteen entries are created with a_mandatory false, so for these trees the
			// missing-directory error in Files2beSaved is not reached. The same trailing-backslash
			// rule for InstallDir applies to the {0} prefix.
			return files;
		}


		/// <summary>
		/// Return a list of subdirectories and its files from installation directory for backup.
		/// </summary>
		/// <returns></returns>
		private static ATBackupFileCollection GetDirectorys2Backup(XPhoneServerBackup.contracts.BackupConfig a_configuration, Action<string, enLogMode> OutLog)
		{
			//Result collection
			ATBackupFileCollection files = new ATBackupFileCollection();

			// Entries placed in this collection are read by Files2beSaved one level deep through
			// DirectoryInfo.GetFiles, not recursively.
			return files;
		}
		#endregion
	}
}
