namespace XPhoneServerBackup {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ResX {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ResX() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("XPhoneServerBackup.ResX", typeof(ResX).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string Cap_AddedFileToZipArchive {
            get {
                return ResourceManager.GetString("Cap_AddedFileToZipArchive", resourceCulture);
            }
        }
        
        internal static string Cap_AddingFileToZipArchive {
            get {
                return ResourceManager.GetString("Cap_AddingFileToZipArchive", resourceCulture);
            }
        }
        
        internal static string Cap_ApplicationWillBeClosed {
            get {
                return ResourceManager.GetString("Cap_ApplicationWillBeClosed", resourceCulture);
            }
        }
        
        internal static string Cap_AssemblyVersionCheckInstalledIsNewer {
            get {
                return ResourceManager.GetString("Cap_AssemblyVersionCheckInstalledIsNewer", resourceCulture);
            }
        }
        
        internal static string Cap_AssemblyVersionCheckInstalledIsOlder {
            get {
                return ResourceManager.GetString("Cap_AssemblyVersionCheckInstalledIsOlder", resourceCulture);
            }
        }
        
        internal static string Cap_AtlasXmlNotRestored {
            get {
                return ResourceManager.GetString("Cap_AtlasXmlNotRestored", resourceCulture);
            }
        }
        
        internal static string Cap_Ausführungsintervall {
            get {
                return ResourceManager.GetString("Cap_Ausführungsintervall", resourceCulture);
            }
        }
        
        internal static string Cap_automatic {
            get {
                return ResourceManager.GetString("Cap_automatic", resourceCulture);
            }
        }
        
        internal static string Cap_AutomaticBackupIsDisabled {
            get {
                return ResourceManager.GetString("Cap_AutomaticBackupIsDisabled", resourceCulture);
            }
        }
        
        internal static string Cap_AutomaticBackupIsEnabled {
            get {
                return ResourceManager.GetString("Cap_AutomaticBackupIsEnabled", resourceCulture);
            }
        }
        
        internal static string Cap_AutoTaskFrmTitle {
            get {
                return ResourceManager.GetString("Cap_AutoTaskFrmTitle", resourceCulture);
            }
        }
        
        internal static string Cap_BackupAndRestore {
            get {
                return ResourceManager.GetString("Cap_BackupAndRestore", resourceCulture);
            }
        }
        
        internal static string Cap_BackupOnServerStarted {
            get {
                return ResourceManager.GetString("Cap_BackupOnServerStarted", resourceCulture);
            }
        }
        
        internal static string Cap_btn_CreateBackupTask {
            get {
                return ResourceManager.GetString("Cap_btn_CreateBackupTask", resourceCulture);
            }
        }
        
        internal static string Cap_btn_OpenTaskplaner {
            get {
                return ResourceManager.GetString("Cap_btn_OpenTaskplaner", resourceCulture);
            }
        }
        
        internal static string Cap_btn_RemoteSQLServerConf {
            get {
                return ResourceManager.GetString("Cap_btn_RemoteSQLServerConf", resourceCulture);
            }
        }
        
        internal static string Cap_btn_SaveAndClose {
            get {
                return ResourceManager.GetString("Cap_btn_SaveAndClose", resourceCulture);
            }
        }
        
        internal static string Cap_btn_SendTestMail {
            get {
                return ResourceManager.GetString("Cap_btn_SendTestMail", resourceCulture);
            }
        }
        
        internal static string Cap_btn_Test {
            get {
                return ResourceManager.GetString("Cap_btn_Test", resourceCulture);
            }
        }
        
        internal static string Cap_btnCancel {
            get {
                return ResourceManager.GetString("Cap_btnCancel", resourceCulture);
            }
        }
        
        internal static string Cap_btnCancelClose {
            get {
                return ResourceManager.GetString("Cap_btnCancelClose", resourceCulture);
            }
        }
        
        internal static string Cap_BtnOK {
            get {
                return ResourceManager.GetString("Cap_BtnOK", resourceCulture);
            }
        }
        
        internal static string Cap_Canceling {
            get {
                return ResourceManager.GetString("Cap_Canceling", resourceCulture);
            }
        }
        
        internal static string Cap_cb_EmailNotification {
            get {
                return ResourceManager.GetString("Cap_cb_EmailNotification", resourceCulture);
            }
        }
        
        internal static string Cap_cbIsRemoteSQLServer {
            get {
                return ResourceManager.GetString("Cap_cbIsRemoteSQLServer", resourceCulture);
            }
        }
        
        internal static string Cap_ConfigSaved {
            get {
                return ResourceManager.GetString("Cap_ConfigSaved", resourceCulture);
            }
        }
        
        internal static string Cap_ContentOfBackup {
            get {
                return ResourceManager.GetString("Cap_ContentOfBackup", resourceCulture);
            }
        }
        
        internal static string Cap_damagedBackup {
            get {
                return ResourceManager.GetString("Cap_damagedBackup", resourceCulture);
            }
        }
        
        internal static string Cap_DatabaseSuccessfullySaved {
            get {
                return ResourceManager.GetString("Cap_DatabaseSuccessfullySaved", resourceCulture);
            }
        }
        
        internal static string Cap_Delete {
            get {
                return ResourceManager.GetString("Cap_Delete", resourceCulture);
            }
        }
        
        internal static string Cap_DeleteBackupQuestion {
            get {
                return ResourceManager.GetString("Cap_DeleteBackupQuestion", resourceCulture);
            }
        }
        
        internal static string Cap_Details {
            get {
                return ResourceManager.GetString("Cap_Details", resourceCulture);
            }
        }
        
        internal static string Cap_DirContainsAmoutOfBackups {
            get {
                return ResourceManager.GetString("Cap_DirContainsAmoutOfBackups", resourceCulture);
            }
        }
        
        internal static string Cap_DirWithBackups {
            get {
                return ResourceManager.GetString("Cap_DirWithBackups", resourceCulture);
            }
        }
        
        internal static string Cap_DirWithTmpFiles {
            get {
                return ResourceManager.GetString("Cap_DirWithTmpFiles", resourceCulture);
            }
        }
        
        internal static string Cap_DoYouReallyWantToCancel {
            get {
                return ResourceManager.GetString("Cap_DoYouReallyWantToCancel", resourceCulture);
            }
        }
        
        internal static string Cap_ExecuteRestoreQuestion {
            get {
                return ResourceManager.GetString("Cap_ExecuteRestoreQuestion", resourceCulture);
            }
        }
        
        internal static string Cap_ExtractingFile {
            get {
                return ResourceManager.GetString("Cap_ExtractingFile", resourceCulture);
            }
        }
        
        internal static string Cap_Failed {
            get {
                return ResourceManager.GetString("Cap_Failed", resourceCulture);
            }
        }
        
        internal static string Cap_FileCopied {
            get {
                return ResourceManager.GetString("Cap_FileCopied", resourceCulture);
            }
        }
        
        internal static string Cap_FileCopying {
            get {
                return ResourceManager.GetString("Cap_FileCopying", resourceCulture);
            }
        }
        
        internal static string Cap_FileCouldNotBeCopied {
            get {
                return ResourceManager.GetString("Cap_FileCouldNotBeCopied", resourceCulture);
            }
        }
        
        internal static string Cap_FormRemoteSQLServerCaption {
            get {
                return ResourceManager.GetString("Cap_FormRemoteSQLServerCaption", resourceCulture);
            }
        }
        
        internal static string Cap_FoundPreviousDatabase {
            get {
                return ResourceManager.GetString("Cap_FoundPreviousDatabase", resourceCulture);
            }
        }
        
        internal static string Cap_gpRemoteSQLServer {
            get {
                return ResourceManager.GetString("Cap_gpRemoteSQLServer", resourceCulture);
            }
        }
        
        internal static string Cap_InstallerDllsNotWorking {
            get {
                return ResourceManager.GetString("Cap_InstallerDllsNotWorking", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_AnzahlSicherungsgenerationen {
            get {
                return ResourceManager.GetString("Cap_lbl_AnzahlSicherungsgenerationen", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_AufgabeErzeugtInfo {
            get {
                return ResourceManager.GetString("Cap_lbl_AufgabeErzeugtInfo", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_EmailBenachrichtigung {
            get {
                return ResourceManager.GetString("Cap_lbl_EmailBenachrichtigung", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_erstmaligerStart {
            get {
                return ResourceManager.GetString("Cap_lbl_erstmaligerStart", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_InfoUserAccountUsage {
            get {
                return ResourceManager.GetString("Cap_lbl_InfoUserAccountUsage", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_loginname {
            get {
                return ResourceManager.GetString("Cap_lbl_loginname", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_password {
            get {
                return ResourceManager.GetString("Cap_lbl_password", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_reciverEmailadress {
            get {
                return ResourceManager.GetString("Cap_lbl_reciverEmailadress", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_senderEmailadress {
            get {
                return ResourceManager.GetString("Cap_lbl_senderEmailadress", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_serveripName {
            get {
                return ResourceManager.GetString("Cap_lbl_serveripName", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_SicherungsGenerationen {
            get {
                return ResourceManager.GetString("Cap_lbl_SicherungsGenerationen", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_smtpserver {
            get {
                return ResourceManager.GetString("Cap_lbl_smtpserver", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_SQLHeadline {
            get {
                return ResourceManager.GetString("Cap_lbl_SQLHeadline", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_SQLLocalPath {
            get {
                return ResourceManager.GetString("Cap_lbl_SQLLocalPath", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_SQLRemotePath {
            get {
                return ResourceManager.GetString("Cap_lbl_SQLRemotePath", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_UserAccount {
            get {
                return ResourceManager.GetString("Cap_lbl_UserAccount", resourceCulture);
            }
        }
        
        internal static string Cap_lbl_UserAccountPassword {
            get {
                return ResourceManager.GetString("Cap_lbl_UserAccountPassword", resourceCulture);
            }
        }
        
        internal static string Cap_lblAmountOfFiles {
            get {
                return ResourceManager.GetString("Cap_lblAmountOfFiles", resourceCulture);
            }
        }
        
        internal static string Cap_lblAutomaticBackup {
            get {
                return ResourceManager.GetString("Cap_lblAutomaticBackup", resourceCulture);
            }
        }
        
        internal static string Cap_lblComment {
            get {
                return ResourceManager.GetString("Cap_lblComment", resourceCulture);
            }
        }
        
        internal static string Cap_lblConfigureAutomaticBackup {
            get {
                return ResourceManager.GetString("Cap_lblConfigureAutomaticBackup", resourceCulture);
            }
        }
        
        internal static string Cap_lblCreatedOn {
            get {
                return ResourceManager.GetString("Cap_lblCreatedOn", resourceCulture);
            }
        }
        
        internal static string Cap_lblHardwareid {
            get {
                return ResourceManager.GetString("Cap_lblHardwareid", resourceCulture);
            }
        }
        
        internal static string Cap_lblOperatingmode {
            get {
                return ResourceManager.GetString("Cap_lblOperatingmode", resourceCulture);
            }
        }
        
        internal static string Cap_lblServername {
            get {
                return ResourceManager.GetString("Cap_lblServername", resourceCulture);
            }
        }
        
        internal static string Cap_lblSize {
            get {
                return ResourceManager.GetString("Cap_lblSize", resourceCulture);
            }
        }
        
        internal static string Cap_lblSQLServerShare {
            get {
                return ResourceManager.GetString("Cap_lblSQLServerShare", resourceCulture);
            }
        }
        
        internal static string Cap_lblStatus {
            get {
                return ResourceManager.GetString("Cap_lblStatus", resourceCulture);
            }
        }
        
        internal static string Cap_lblType {
            get {
                return ResourceManager.GetString("Cap_lblType", resourceCulture);
            }
        }
        
        internal static string Cap_lblVersion {
            get {
                return ResourceManager.GetString("Cap_lblVersion", resourceCulture);
            }
        }
        
        internal static string Cap_localHardwareIDDoesNotMatchToBackup {
            get {
                return ResourceManager.GetString("Cap_localHardwareIDDoesNotMatchToBackup", resourceCulture);
            }
        }
        
        internal static string Cap_localOperatingModeDoesNotMatchToBackup {
            get {
                return ResourceManager.GetString("Cap_localOperatingModeDoesNotMatchToBackup", resourceCulture);
            }
        }
        
        internal static string Cap_MailNotificationBodySuccessfull {
            get {
                return ResourceManager.GetString("Cap_MailNotificationBodySuccessfull", resourceCulture);
            }
        }
        
        internal static string Cap_MailNotificationBodyWithErrors {
            get {
                return ResourceManager.GetString("Cap_MailNotificationBodyWithErrors", resourceCulture);
            }
        }
        
        internal static string Cap_MailNotificationSubject {
            get {
                return ResourceManager.GetString("Cap_MailNotificationSubject", resourceCulture);
            }
        }
        
        internal static string Cap_manual {
            get {
                return ResourceManager.GetString("Cap_manual", resourceCulture);
            }
        }
        
        internal static string Cap_NewBackup {
            get {
                return ResourceManager.GetString("Cap_NewBackup", resourceCulture);
            }
        }
        
        internal static string Cap_NewBackupComment {
            get {
                return ResourceManager.GetString("Cap_NewBackupComment", resourceCulture);
            }
        }
        
        internal static string Cap_NoBackupSelected {
            get {
                return ResourceManager.GetString("Cap_NoBackupSelected", resourceCulture);
            }
        }
        
        internal static string Cap_NoWriteAccessForDirectory {
            get {
                return ResourceManager.GetString("Cap_NoWriteAccessForDirectory", resourceCulture);
            }
        }
        
        internal static string Cap_OpenConfigDirectory {
            get {
                return ResourceManager.GetString("Cap_OpenConfigDirectory", resourceCulture);
            }
        }
        
        internal static string Cap_OpenLogDirectory {
            get {
                return ResourceManager.GetString("Cap_OpenLogDirectory", resourceCulture);
            }
        }
        
        internal static string Cap_PleaseEnterUserAccount {
            get {
                return ResourceManager.GetString("Cap_PleaseEnterUserAccount", resourceCulture);
            }
        }
        
        internal static string Cap_PleaseSelectIntervall {
            get {
                return ResourceManager.GetString("Cap_PleaseSelectIntervall", resourceCulture);
            }
        }
        
        internal static string Cap_ProgressBackupIsRunning {
            get {
                return ResourceManager.GetString("Cap_ProgressBackupIsRunning", resourceCulture);
            }
        }
        
        internal static string Cap_ProgressCheckArchive {
            get {
                return ResourceManager.GetString("Cap_ProgressCheckArchive", resourceCulture);
            }
        }
        
        internal static string Cap_ProgressCleanFileSystem {
            get {
                return ResourceManager.GetString("Cap_ProgressCleanFileSystem", resourceCulture);
            }
        }
        
        internal static string Cap_ProgressCleanTempFolder {
            get {
                return ResourceManager.GetString("Cap_ProgressCleanTempFolder", resourceCulture);
            }
        }
        
        internal static string Cap_ProgressCopyDatabase {
            get {
                return ResourceManager.GetString("Cap_ProgressCopyDatabase", resourceCulture);
            }
        }
        
        internal static string Cap_ProgressCopyFiles {
            get {
                return ResourceManager.GetString("Cap_ProgressCopyFiles", resourceCulture);
            }
        }
        
        internal static string Cap_ProgressCreateZipArchive {
            get {
                return ResourceManager.GetString("Cap_ProgressCreateZipArchive", resourceCulture);
            }
        }
        
        internal static string Cap_ProgressPrepareDatabase {
            get {
                return ResourceManager.GetString("Cap_ProgressPrepareDatabase", resourceCulture);
            }
        }
        
        internal static string Cap_ProgressPrepareFiles {
            get {
                return ResourceManager.GetString("Cap_ProgressPrepareFiles", resourceCulture);
            }
        }
        
        internal static string Cap_ProgressRestoreDatabase {
            get {
                return ResourceManager.GetString("Cap_ProgressRestoreDatabase", resourceCulture);
            }
        }
        
        internal static string Cap_ProgressRestoreFiles {
            get {
                return ResourceManager.GetString("Cap_ProgressRestoreFiles", resourceCulture);
            }
        }
        
        internal static string Cap_ProgressRestoreIsRunning {
            get {
                return ResourceManager.GetString("Cap_ProgressRestoreIsRunning", resourceCulture);
            }
        }
        
        internal static string Cap_ProgressRestoreStartXPhoneServer {
            get {
                return ResourceManager.GetString("Cap_ProgressRestoreStartXPhoneServer", resourceCulture);
            }
        }
        
        internal static string Cap_ProgressStopServices {
            get {
                return ResourceManager.GetString("Cap_ProgressStopServices", resourceCulture);
            }
        }
        
        internal static string Cap_ProgressUnzipArchive {
            get {
                return ResourceManager.GetString("Cap_ProgressUnzipArchive", resourceCulture);
            }
        }
        
        internal static string Cap_rbDaily {
            get {
                return ResourceManager.GetString("Cap_rbDaily", resourceCulture);
            }
        }
        
        internal static string Cap_rbMonthly {
            get {
                return ResourceManager.GetString("Cap_rbMonthly", resourceCulture);
            }
        }
        
        internal static string Cap_rbWeekly {
            get {
                return ResourceManager.GetString("Cap_rbWeekly", resourceCulture);
            }
        }
        
        internal static string Cap_ReadBackupDir {
            get {
                return ResourceManager.GetString("Cap_ReadBackupDir", resourceCulture);
            }
        }
        
        internal static string Cap_Restore {
            get {
                return ResourceManager.GetString("Cap_Restore", resourceCulture);
            }
        }
        
        internal static string Cap_RestoreDetailsDialogTitle {
            get {
                return ResourceManager.GetString("Cap_RestoreDetailsDialogTitle", resourceCulture);
            }
        }
        
        internal static string Cap_RestoreStarted {
            get {
                return ResourceManager.GetString("Cap_RestoreStarted", resourceCulture);
            }
        }
        
        internal static string Cap_RestoreSuccessfullNoServerStart {
            get {
                return ResourceManager.GetString("Cap_RestoreSuccessfullNoServerStart", resourceCulture);
            }
        }
        
        internal static string Cap_RestoreSuccessfullWithServerStart {
            get {
                return ResourceManager.GetString("Cap_RestoreSuccessfullWithServerStart", resourceCulture);
            }
        }
        
        internal static string Cap_RestoringFile {
            get {
                return ResourceManager.GetString("Cap_RestoringFile", resourceCulture);
            }
        }
        
        internal static string Cap_SavingDatabase {
            get {
                return ResourceManager.GetString("Cap_SavingDatabase", resourceCulture);
            }
        }
        
        internal static string Cap_SelectBackup {
            get {
                return ResourceManager.GetString("Cap_SelectBackup", resourceCulture);
            }
        }
        
        internal static string Cap_SelectBackupDir {
            get {
                return ResourceManager.GetString("Cap_SelectBackupDir", resourceCulture);
            }
        }
        
        internal static string Cap_SelectedArchiveDoesNotExist {
            get {
                return ResourceManager.GetString("Cap_SelectedArchiveDoesNotExist", resourceCulture);
            }
        }
        
        internal static string Cap_SelectSQLServerShare {
            get {
                return ResourceManager.GetString("Cap_SelectSQLServerShare", resourceCulture);
            }
        }
        
        internal static string Cap_SelectTmpDir {
            get {
                return ResourceManager.GetString("Cap_SelectTmpDir", resourceCulture);
            }
        }
        
        internal static string Cap_SendTestmail {
            get {
                return ResourceManager.GetString("Cap_SendTestmail", resourceCulture);
            }
        }
        
        internal static string Cap_SicherungsaufgabePlanen {
            get {
                return ResourceManager.GetString("Cap_SicherungsaufgabePlanen", resourceCulture);
            }
        }
        
        internal static string Cap_StartNewBackupQuestion {
            get {
                return ResourceManager.GetString("Cap_StartNewBackupQuestion", resourceCulture);
            }
        }
        
        internal static string Cap_StartNewBackupQuestionTitle {
            get {
                return ResourceManager.GetString("Cap_StartNewBackupQuestionTitle", resourceCulture);
            }
        }
        
        internal static string Cap_Successfull {
            get {
                return ResourceManager.GetString("Cap_Successfull", resourceCulture);
            }
        }
        
        internal static string Cap_TempDataDeleted {
            get {
                return ResourceManager.GetString("Cap_TempDataDeleted", resourceCulture);
            }
        }
        
        internal static string Cap_TempFileDeleted {
            get {
                return ResourceManager.GetString("Cap_TempFileDeleted", resourceCulture);
            }
        }
        
        internal static string Cap_Testmail_Body_BackupServer {
            get {
                return ResourceManager.GetString("Cap_Testmail_Body_BackupServer", resourceCulture);
            }
        }
        
        internal static string Cap_Testmail_Subject_BackupServer {
            get {
                return ResourceManager.GetString("Cap_Testmail_Subject_BackupServer", resourceCulture);
            }
        }
        
        internal static string Cap_Warning {
            get {
                return ResourceManager.GetString("Cap_Warning", resourceCulture);
            }
        }
        
        internal static string Cap_ZipIsDamaged {
            get {
                return ResourceManager.GetString("Cap_ZipIsDamaged", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap check {
            get {
                object obj = ResourceManager.GetObject("check", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string Err_BackupCanceled {
            get {
                return ResourceManager.GetString("Err_BackupCanceled", resourceCulture);
            }
        }
        
        internal static string Err_BackupCanceledByUser {
            get {
                return ResourceManager.GetString("Err_BackupCanceledByUser", resourceCulture);
            }
        }
        
        internal static string Err_BackupDirNotAvailable {
            get {
                return ResourceManager.GetString("Err_BackupDirNotAvailable", resourceCulture);
            }
        }
        
        internal static string Err_BackupDirNotFound {
            get {
                return ResourceManager.GetString("Err_BackupDirNotFound", resourceCulture);
            }
        }
        
        internal static string Err_BackupFailed {
            get {
                return ResourceManager.GetString("Err_BackupFailed", resourceCulture);
            }
        }
        
        internal static string Err_BackupFailedCheckLogfile {
            get {
                return ResourceManager.GetString("Err_BackupFailedCheckLogfile", resourceCulture);
            }
        }
        
        internal static string Err_BackupSuccessfull {
            get {
                return ResourceManager.GetString("Err_BackupSuccessfull", resourceCulture);
            }
        }
        
        internal static string Err_ConfigNotRead {
            get {
                return ResourceManager.GetString("Err_ConfigNotRead", resourceCulture);
            }
        }
        
        internal static string Err_ErrorOccurred {
            get {
                return ResourceManager.GetString("Err_ErrorOccurred", resourceCulture);
            }
        }
        
        internal static string Err_InsufficientDiskSpace {
            get {
                return ResourceManager.GetString("Err_InsufficientDiskSpace", resourceCulture);
            }
        }
        
        internal static string Err_NoMailServer {
            get {
                return ResourceManager.GetString("Err_NoMailServer", resourceCulture);
            }
        }
        
        internal static string Err_NoRecipient {
            get {
                return ResourceManager.GetString("Err_NoRecipient", resourceCulture);
            }
        }
        
        internal static string Err_NoSender {
            get {
                return ResourceManager.GetString("Err_NoSender", resourceCulture);
            }
        }
        
        internal static string Err_NoXPhoneServerInstalled {
            get {
                return ResourceManager.GetString("Err_NoXPhoneServerInstalled", resourceCulture);
            }
        }
        
        internal static string Err_OnlyOneInstanceAllowed {
            get {
                return ResourceManager.GetString("Err_OnlyOneInstanceAllowed", resourceCulture);
            }
        }
        
        internal static string Err_OnlyOneInstanceAllowedTitle {
            get {
                return ResourceManager.GetString("Err_OnlyOneInstanceAllowedTitle", resourceCulture);
            }
        }
        
        internal static string Err_RestoreCanceledByUser {
            get {
                return ResourceManager.GetString("Err_RestoreCanceledByUser", resourceCulture);
            }
        }
        
        internal static string Err_RestoreFailed {
            get {
                return ResourceManager.GetString("Err_RestoreFailed", resourceCulture);
            }
        }
        
        internal static string Err_RestoreFailedCheckLogfile {
            get {
                return ResourceManager.GetString("Err_RestoreFailedCheckLogfile", resourceCulture);
            }
        }
        
        internal static string Err_TestmailNotSent {
            get {
                return ResourceManager.GetString("Err_TestmailNotSent", resourceCulture);
            }
        }
        
        internal static string Err_UnknownUserAccountOrWrongPassword {
            get {
                return ResourceManager.GetString("Err_UnknownUserAccountOrWrongPassword", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap failed {
            get {
                object obj = ResourceManager.GetObject("failed", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string Inf_AtlasXmlNotRestored {
            get {
                return ResourceManager.GetString("Inf_AtlasXmlNotRestored", resourceCulture);
            }
        }
        
        internal static string Inf_AtlasXmlNotRestored_MajorVersion {
            get {
                return ResourceManager.GetString("Inf_AtlasXmlNotRestored_MajorVersion", resourceCulture);
            }
        }
        
        internal static string Inf_InstallerDllsNotWorking {
            get {
                return ResourceManager.GetString("Inf_InstallerDllsNotWorking", resourceCulture);
            }
        }
        
        internal static string Inf_RestoreWrongHardwareID {
            get {
                return ResourceManager.GetString("Inf_RestoreWrongHardwareID", resourceCulture);
            }
        }
        
        internal static string Inf_RestoreWrongOperatingMode {
            get {
                return ResourceManager.GetString("Inf_RestoreWrongOperatingMode", resourceCulture);
            }
        }
        
        internal static string Inf_SurplusLogFileDeleted {
            get {
                return ResourceManager.GetString("Inf_SurplusLogFileDeleted", resourceCulture);
            }
        }
        
        internal static string Inf_SurplusLogsDeleted {
            get {
                return ResourceManager.GetString("Inf_SurplusLogsDeleted", resourceCulture);
            }
        }
        
        internal static string Inf_TestmailSent {
            get {
                return ResourceManager.GetString("Inf_TestmailSent", resourceCulture);
            }
        }
    }
}
