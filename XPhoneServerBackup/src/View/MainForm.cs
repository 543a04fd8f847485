/*
 * Main window of a backup tool that lists the .zip archives in the configured backup folder, shows
 * the metadata stored in each archive's ArchiveInfo.xml, and raises events so a listener can do
 * the backup, restore, logging and settings work. The shared state is _config, which Initialize or
 * UpdateGUIWithConfig replaces and which the folder pickers change in place before sending it out
 * through OutSettingsConfirmed. Backup and restore each open a progress dialog, raise their event
 * and disable the form; when the form is enabled again, the archive list is reloaded on a
 * thread-pool task. FillBackupList and SetArchiveInfoToBlank can run on that task, so their
 * control writes go through InvokeRequired and Invoke. Restore and details decide whether an
 * archive is usable by reading the value labels that ReadArchiveInfo filled.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32.TaskScheduler;
using Action = System.Action;
using XPhoneServerBackup.contracts;

namespace XPhoneServerBackup.View
{
    /// <summary>
    /// Implements IBackupView. The Out* events are invoked directly without a null check, so the
    /// listener must subscribe before Initialize or any button can raise them.
    /// </summary>
    public class MainForm : Form, IBackupView
    {
        #region Variables
        /// <summary>
        /// Prefix of the error strings built in this class, which take the form
        /// "MainForm.&lt;method&gt; &lt;exception text&gt;".
        /// </summary>
        private const string LogPrefix = "MainForm";
        /// <summary>
        /// Set by Initialize and UpdateGUIWithConfig. The folder handlers change BackupDir and
        /// WorkingDirectory on this same instance and then pass it out, so the listener sees the
        /// changes in its own reference.
        /// </summary>
        private BackupConfig _config;
        /// <summary>
        /// Holds the comment box text at the moment a backup is confirmed. It is sent as the first
        /// argument of OutStartBackup.
        /// </summary>
        private string _sicherungskommentar = String.Empty;
        /// <summary>
        /// A new dialog is created for each backup or restore. UpdateProgressDlg writes to
        /// whichever dialog was created last, so the field is null until the first ShowProgressDlg.
        /// </summary>
        private progressDlg _prodlg;

        #endregion Variables


        #region controls

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox txt_BackupDir;
        private System.Windows.Forms.GroupBox gb_BackupRestore;
        private System.Windows.Forms.Button btn_DeleteBackup;
        private System.Windows.Forms.Button btn_BackupDetails;
        private System.Windows.Forms.Button btn_Restore;
        private System.Windows.Forms.Button btn_StartBackup;
        private System.Windows.Forms.ListBox lb_Backuplist;
        private System.Windows.Forms.GroupBox gb_backupDetails;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Files;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Version;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Servername;
        private System.Windows.Forms.Label lbl_ArchiveInfo_HardwareID;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Type;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Size;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Status;
        private System.Windows.Forms.Label lbl_ArchiveInfo_creationDateTime;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Files_value;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Version_value;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Servername_value;
        private System.Windows.Forms.Label lbl_ArchiveInfo_HardwareID_value;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Type_value;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Size_value;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Status_value;
        private System.Windows.Forms.Label lbl_ArchiveInfo_creationDateTime_value;
        private System.Windows.Forms.GroupBox gp_automaticBackup;
        private System.Windows.Forms.Label lbl_IsBackupTaskTextEnabled_value;
        private System.Windows.Forms.TextBox tb_SicherungsKommentar;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Comment_value;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Comment;
        private System.Windows.Forms.Label lbl_backuplistContent;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.Button btn_SelectBackupDir;
        private System.Windows.Forms.Label lbl_SelectBackupDir;
        private System.Windows.Forms.Button btn_ConfigureAutoTask;
        private System.Windows.Forms.Label lbl_BackuplistbusyText;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Operatingmode_value;
        private System.Windows.Forms.Label lbl_ArchiveInfo_Operatingmode;
        private System.Windows.Forms.GroupBox gb_remoteSQLServer;
        private System.Windows.Forms.Label lbl_SQLServerRemote;
        private System.Windows.Forms.Button btn_RemoteSQLServerConf;
        private System.Windows.Forms.Label lbl_SelectTmpDir;
        private System.Windows.Forms.TextBox txt_TmpDir;
        private System.Windows.Forms.Button btn_SelectTmpDir;
        private System.Windows.Forms.LinkLabel llbl_OpenLogDir;
        private System.Windows.Forms.LinkLabel llbl_OpenConfigDir;

        #endregion controls

        #region Events

        public event Action<string, enLogMode> OutLog;
        public event Action<string> OutError;
        public event Action OutFormShown;
        public event Action OutCancelRequested;
        /// <summary>
        /// Raised only from the backup button, with the comment text and enBackupMode.Manual.
        /// </summary>
        public event Action<string, enBackupMode> OutStartBackup;
        /// <summary>
        /// Carries the bare file name as it appears in the list, not a full path.
        /// </summary>
        public event Action<string> OutStartRestore;
        public event Action<string, BackupEmailNotification> OutSendEmailNotification;
        /// <summary>
        /// Raised with the _config instance after a folder change, after the temp folder picker,
        /// and after AutoTaskFrm or FormRemoteSQLServer saves settings.
        /// </summary>
        public event Action<BackupConfig> OutSettingsConfirmed;

        #endregion Events

        /// <summary>
        /// The constructor builds the controls and replaces their designer texts with resource
        /// strings. For a user without administrator rights, it also marks the restore button with
        /// the elevation shield, because that path relaunches the program.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            SetCaptions();

            if (!Tools.IsAnAdministrator())
            {
                IntPtr zero = new IntPtr(0);
                IntPtr one = new IntPtr(1);

                // The shield message only has an effect on a button drawn by the system, so
                // FlatStyle.System must be set before sending it.
                btn_Restore.FlatStyle = FlatStyle.System;
                // wParam is unused (zero). lParam 1 turns the shield on.
                SendMessage(btn_Restore.Handle, BCM_SETSHIELD, zero, one);
            }
        }

        /// <summary>
        /// Captions run after InitializeComponent and overwrite any text it took from resources.
        /// The comment box is prefilled with a default text, so that text becomes the backup
        /// comment if the user leaves it unchanged.
        /// </summary>
        private void SetCaptions()
        {
            lbl_SelectBackupDir.Text = ResX.Cap_DirWithBackups;
            lbl_SelectTmpDir.Text = ResX.Cap_DirWithTmpFiles;
            gb_BackupRestore.Text = ResX.Cap_BackupAndRestore;
            btn_StartBackup.Text = ResX.Cap_NewBackup;
            tb_SicherungsKommentar.Text = ResX.Cap_NewBackupComment;
            btn_Restore.Text = ResX.Cap_Restore;
            btn_BackupDetails.Text = ResX.Cap_Details;
            btn_DeleteBackup.Text = ResX.Cap_Delete;
            lbl_BackuplistbusyText.Text = ResX.Cap_ReadBackupDir;
            lbl_ArchiveInfo_creationDateTime.Text = ResX.Cap_lblCreatedOn;
            lbl_ArchiveInfo_Status.Text = ResX.Cap_lblStatus;
            lbl_ArchiveInfo_Size.Text = ResX.Cap_lblSize;
            lbl_ArchiveInfo_Type.Text = ResX.Cap_lblType;
            lbl_ArchiveInfo_Operatingmode.Text = ResX.Cap_lblOperatingmode;
            lbl_ArchiveInfo_Comment.Text = ResX.Cap_lblComment;
            lbl_ArchiveInfo_HardwareID.Text = ResX.Cap_lblHardwareid;
            lbl_ArchiveInfo_Servername.Text = ResX.Cap_lblServername;
            lbl_ArchiveInfo_Version.Text = ResX.Cap_lblVersion;
            lbl_ArchiveInfo_Files.Text = ResX.Cap_lblAmountOfFiles;
            gp_automaticBackup.Text = ResX.Cap_lblAutomaticBackup;
            btn_ConfigureAutoTask.Text = ResX.Cap_lblConfigureAutomaticBackup;
            
            gb_remoteSQLServer.Text = ResX.Cap_gpRemoteSQLServer;
            lbl_SQLServerRemote.Text = ResX.Cap_cbIsRemoteSQLServer;
            btn_RemoteSQLServerConf.Text = ResX.Cap_btn_RemoteSQLServerConf;
            llbl_OpenConfigDir.Text = ResX.Cap_OpenConfigDirectory;
            llbl_OpenLogDir.Text = ResX.Cap_OpenLogDirectory;
        }

        #region initialize

        /// <summary>
        /// Used only to send the shield message to the restore button's window handle.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        static extern IntPtr SendMessage(IntPtr hWnd,
            uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Win32 button message that toggles the UAC shield icon. The value must stay 0x160C for
        /// SendMessage to be understood by the button control.
        /// </summary>
        private uint BCM_SETSHIELD = 0x0000160C;

        /// <summary>
        /// Takes over the loaded configuration, fills the archive list and, in "ModeRestore",
        /// preselects the archive named on the command line and starts the restore for it.
        /// </summary>
        public void Initialize(BackupConfigResult a_configresult, string a_mode, string[] a_args)
        {
            // Any exception here goes to OutError and the form stays open. For example, a null
            // a_mode makes a_mode.Equals throw and lands in the catch.
            try
            {
                // Must come first, because SetRemoteSQLServer, FillBackupList and the restore
                // handler all read _config.
                _config = a_configresult.Config;

                // Sets which group boxes are enabled before the list is filled.
                SetRemoteSQLServer();

                // The list is filled before this method continues, so the archive search below
                // sees every entry.
                FillBackupList();

                // Queries the Windows Task Scheduler once at start. The caption is refreshed later
                // only through SettingsConfirmed.
                SetIsBackupTaskTextEnabledCaption();

                // When the config reports no server installation, the user gets an error box, the
                // message is logged, and the application is asked to exit.
                if (!_config.IsXPhoneServerInstalled)
                {
                    MessageBox.Show(string.Format("{0} {1}", ResX.Err_NoXPhoneServerInstalled, ResX.Cap_ApplicationWillBeClosed),
                        ResX.Err_NoXPhoneServerInstalled, MessageBoxButtons.OK, MessageBoxIcon.Error);

                    OutLog(string.Format("{0} {1}", ResX.Err_NoXPhoneServerInstalled, ResX.Cap_ApplicationWillBeClosed), enLogMode.Log);

                    Application.Exit();
                }


                OutLog(a_configresult.Config.ToString(), enLogMode.Log);

                // Exact, case-sensitive match on the mode string. Any other value skips the
                // command-line restore entirely.
                if (a_mode.Equals("ModeRestore"))
                {
                    var archive = string.Empty;
                    var archivefound = false;

                    // Every argument is scanned and the last one starting with "ziparchive:" wins.
                    // Each occurrence of the prefix and every double quote is removed, so
                    // ziparchive:"Backup_1.zip" becomes Backup_1.zip.
                    foreach (var item in a_args)
                    {
                        if (item.StartsWith("ziparchive:"))
                        {
                            archive = item.Replace("ziparchive:", "").Replace("\"", "");
                        }
                    }

                    // find archive in backuplist
                    for (int i = 0; i < lb_Backuplist.Items.Count; i++)
                    {
                        // String comparison is case-sensitive, so the name must match the listed
                        // file name exactly. With no ziparchive argument, archive stays empty and
                        // nothing matches.
                        if (lb_Backuplist.Items[i].Equals(archive))
                        {
                            // Setting the index raises SelectedIndexChanged synchronously when it
                            // changes, which fills the archive labels that the restore handler
                            // checks next. If the index is already i, the labels were filled when
                            // FillBackupList selected it.
                            lb_Backuplist.SelectedIndex = i;
                            archivefound = true;
                            break;
                        }
                    }

                    if (archivefound)
                    {
                        // Runs the same guards and confirmation as a real click. The handler never
                        // reads its EventArgs, so null is enough.
                        btn_Restore_Click(this, null);
                    }
                }
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
            }
        }

        #endregion

        #region pushbutton_click

        private void btn_StartBackup_Click(object sender, EventArgs e)
        {
            try
            {
                // Button2 makes No the default, so pressing Enter in the question does not start a
                // backup.
                if (MessageBox.Show(ResX.Cap_StartNewBackupQuestion, ResX.Cap_StartNewBackupQuestionTitle,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    _sicherungskommentar = tb_SicherungsKommentar.Text;
                    // The progress dialog exists before the event is raised, so progress updates
                    // the listener sends through UpdateProgressDlg have a target.
                    ShowProgressDlg(enMode.Backup);
                    OutStartBackup(_sicherungskommentar, enBackupMode.Manual);

                    // The form stays disabled until something sets Enabled back to true.
                    // MainForm_EnabledChanged then reloads the archive list.
                    Enabled = false;
                }
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
            }
        }

        /// <summary>
        /// The guards run in order: a selection exists, the archive info is readable and not
        /// failed, the user has admin rights, the file exists, the user confirms, and finally the
        /// version, hardware and operating mode checks pass. Each failed guard ends the method
        /// without raising OutStartRestore.
        /// </summary>
        private void btn_Restore_Click(object sender, EventArgs e)
        {
            if (lb_Backuplist.SelectedItem == null)
            {
                MessageBox.Show(ResX.Cap_NoBackupSelected, ResX.Cap_SelectBackup, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // "n/a" is the text SetArchiveInfoToBlank writes when ArchiveInfo.xml was missing or
            // unreadable. So an archive without readable info is refused here, just like one whose
            // stored status equals the failed caption.
            if (lbl_ArchiveInfo_Status_value.Text.Equals("n/a") || lbl_ArchiveInfo_Status_value.Text.Equals(ResX.Cap_Failed))
            {
                MessageBox.Show(ResX.Cap_damagedBackup, ResX.Cap_SelectBackup, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The archive name is copied into a local first, so the worker thread never touches
            // the list box. A new Thread is a foreground thread by default, so the process stays
            // alive until Tools.StartMeAsAdminAndRestore returns, even after Application.Exit ends
            // the message loop.
            if (!Tools.IsAnAdministrator())
            {
                var selectedArchive = lb_Backuplist.SelectedItem.ToString();
                Thread thr = new Thread(() =>
                {
                    Tools.StartMeAsAdminAndRestore(selectedArchive);
                });
                thr.Start();
                Application.Exit();
                return;
            }

            // This checks the path under _config.BackupDir, while the list was read from
            // txt_BackupDir.Text. FillBackupList and the folder handlers keep the two equal.
            if (!File.Exists(Path.Combine(_config.BackupDir, lb_Backuplist.SelectedItem.ToString())))
            {
                MessageBox.Show(string.Format(ResX.Cap_SelectedArchiveDoesNotExist, lb_Backuplist.SelectedItem.ToString()), ResX.Err_ErrorOccurred, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // No is the default button, as for the backup question.
            if (MessageBox.Show(ResX.Cap_ExecuteRestoreQuestion, ResX.Cap_Warning, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                var result = true;

                // Each check runs only if the previous one passed. The inputs are label texts from
                // the selected archive's ArchiveInfo.xml. When a check returns false, the method
                // ends silently; any message to the user comes from Tools.
                result = Tools.AssemblyVersionCheck(lbl_ArchiveInfo_Version_value.Text, _config.InstallDir);

                if (result)
                    result = Tools.HardwareIdCheck(lbl_ArchiveInfo_HardwareID_value.Text);

                if (result)
                    result = Tools.OperatingModeCheck(lbl_ArchiveInfo_Operatingmode_value.Text);

                if (result)
                {
                    // Same order as for a backup: dialog first, then the event, then the form is
                    // disabled.
                    ShowProgressDlg(enMode.Restore);

                    OutStartRestore(lb_Backuplist.SelectedItem.ToString());

                    Enabled = false;
                }
            }
        }

        /// <summary>
        /// Does nothing without a selection or when the file has disappeared from the folder.
        /// </summary>
        private void btn_BackupDetails_Click(object sender, EventArgs e)
        {
            if((lb_Backuplist.SelectedItem != null) && (File.Exists(Path.Combine(_config.BackupDir, lb_Backuplist.SelectedItem.ToString()))) )
            {
                // Uses the same "n/a" or failed-status test as the restore handler, but with a
                // different message.
                if(lbl_ArchiveInfo_Status_value.Text.Equals("n/a") || lbl_ArchiveInfo_Status_value.Text.Equals(ResX.Cap_Failed))
                {
                    MessageBox.Show(ResX.Cap_ZipIsDamaged, ResX.Err_ErrorOccurred, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                ShowRestoreDetailsDialog(lb_Backuplist.SelectedItem.ToString());
            }
        }

        /// <summary>
        /// Opens the modal RestoreDetailsDialog for the list's current selection with _config, and
        /// blocks until the dialog is closed. Exceptions, for example with no selection, go to
        /// OutError.
        /// </summary>
        public void ShowRestoreDetailsDialog(string archive)
        {
            try
            {
                RestoreDetailsDialog dl = new RestoreDetailsDialog(lb_Backuplist.SelectedItem.ToString(), _config);
                dl.ShowDialog();
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
            }
        }

        /// <summary>
        /// Does nothing without a selection. After the user confirms, the file is deleted if it
        /// still exists, and the list is rebuilt and its first entry selected.
        /// </summary>
        private void btn_DeleteBackup_Click(object sender, EventArgs e)
        {
            try
            {
                if (lb_Backuplist.SelectedItem == null)
                {
                    return;
                }

                if (MessageBox.Show(ResX.Cap_DeleteBackupQuestion, ResX.Cap_Warning, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    // The path is built from the text box. If the file is already gone, no delete
                    // happens but the list is still reloaded.
                    if (File.Exists(Path.Combine(txt_BackupDir.Text, lb_Backuplist.SelectedItem.ToString())))
                    {
                        File.Delete(Path.Combine(txt_BackupDir.Text, lb_Backuplist.SelectedItem.ToString()));
                    }

                    // The list is reloaded before the code below reads it.
                    FillBackupList();

                    if (lb_Backuplist.Items.Count > 0)
                    {
                        lb_Backuplist.SelectedIndex = 0;
                    }
                }


            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
            }
        }

        #endregion

        #region change_BackupDir

        private void btn_SelectBackupDir_Click(object sender, EventArgs e)
        {
            // Set the help text description for the FolderBrowserDialog.
            folderBrowserDialog1.Description = ResX.Cap_SelectBackupDir;
            // Opens the picker at the current folder and allows browsing from the desktop down.
            folderBrowserDialog1.SelectedPath = txt_BackupDir.Text;
            folderBrowserDialog1.RootFolder = Environment.SpecialFolder.Desktop;

            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // The text box and _config are updated together before BackupDirChanged, so
                    // both the saved settings and the reload use the new folder.
                    txt_BackupDir.Text = folderBrowserDialog1.SelectedPath;
                    _config.BackupDir = txt_BackupDir.Text;

                    BackupDirChanged();
                }
                catch (Exception ex)
                {
                    OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
                }
            }
        }

        /// <summary>
        /// The listener gets the changed config first. The list is then rebuilt on a thread-pool
        /// task that is not awaited, so this method returns before the list is filled; errors
        /// inside FillBackupList are caught there and reported through OutError.
        /// </summary>
        private void BackupDirChanged()
        {
            OutSettingsConfirmed(_config);

            var task = System.Threading.Tasks.Task.Factory.StartNew(FillBackupList);
        }

        #endregion

        #region AutoTask

        private void btn_ConfigureAutoTask_Click(object sender, EventArgs e)
        {
            try
            {
                // The dialog receives the same _config instance that this form holds.
                var autoTaskFrm = new AutoTaskFrm(_config);

                autoTaskFrm.OutErrorLog += (x) =>
                {
                    OutError(x);
                };

                // Saving in the dialog refreshes the enabled-task caption from Task Scheduler and
                // then forwards the config through OutSettingsConfirmed.
                autoTaskFrm.OutSettingsSaved += (x) =>
                {
                    this.SettingsConfirmed(x);
                };

                autoTaskFrm.OutSendNotificationEmail += (x, y) =>
                {
                    this.OutSendEmailNotification(x, y);
                };

                // Initialize runs before ShowDialog. ShowDialog blocks until the dialog is closed,
                // and the handlers above can fire during that time.
                autoTaskFrm.Initialize();
                autoTaskFrm.ShowDialog();
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
            }
        }

        /// <summary>
        /// The caption is re-read first so it reflects the scheduled task as saved. Then the config
        /// goes to the listener.
        /// </summary>
        private void SettingsConfirmed(BackupConfig a_config)
        {
            SetIsBackupTaskTextEnabledCaption();
            OutSettingsConfirmed(a_config);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs on the UI thread from Initialize and delete, and on a thread-pool task from
        /// BackupDirChanged and MainForm_EnabledChanged. That is why each control write checks
        /// InvokeRequired. The steps are: show busy text, blank the archive info, copy the config
        /// folders into the text boxes, clear the list, add the .zip files newest first, select the
        /// first entry, and show the count.
        /// </summary>
        internal void FillBackupList()
        {
            try
            {
                ShowBusyText();


                SetArchiveInfoToBlank();

                // Invoke waits for the UI thread, so the text is set before Directory.Exists reads
                // it below.
                if (txt_BackupDir.InvokeRequired)
                {
                    txt_BackupDir.Invoke(new Action(() =>
                    {
                        txt_BackupDir.Text = _config.BackupDir;
                    }));
                }
                else
                {
                    txt_BackupDir.Text = _config.BackupDir;
                }

                if (txt_TmpDir.InvokeRequired)
                {
                    txt_TmpDir.Invoke(new Action(() =>
                    {
                        txt_TmpDir.Text = _config.WorkingDirectory;
                    }));
                }
                else
                {
                    txt_TmpDir.Text = _config.WorkingDirectory;
                }


                if (lb_Backuplist.InvokeRequired)
                {
                    lb_Backuplist.Invoke(new Action(() =>
                    {
                        lb_Backuplist.Items.Clear();
                    }));
                }
                else
                {
                    lb_Backuplist.Items.Clear();
                }

                if (Directory.Exists(txt_BackupDir.Text))
                {
                    // Only files directly in the folder are listed; subfolders are not searched.
                    // They are sorted by CreationTime descending, so an archive created at 11:00
                    // comes before one created at 10:00 and becomes index 0.
                    var fileList1 = new DirectoryInfo(txt_BackupDir.Text).GetFiles().OrderByDescending(f => f.CreationTime).ToArray();

                    foreach (var backup in fileList1)
                    {
                        // The extension is lower-cased before comparing, so "A.ZIP" is listed but
                        // "a.zip.bak" is skipped, because its extension is ".bak".
                        if (!Path.GetExtension(backup.Name).ToLower().Equals(".zip"))
                        {
                            continue;
                        }

                        if (lb_Backuplist.InvokeRequired)
                        {
                            lb_Backuplist.Invoke(new Action(() =>
                            {
                                lb_Backuplist.Items.Add(Path.GetFileName(backup.Name));
                            }));
                        }
                        else
                        {
                            lb_Backuplist.Items.Add(Path.GetFileName(backup.Name));
                        }
                    }
                }
                else
                {
                    // For a missing folder, the list stays empty and the count label shows 0.
                    MessageBox.Show(ResX.Err_BackupDirNotFound, ResX.Cap_Warning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // Selecting index 0 raises SelectedIndexChanged on the UI thread, which reads that
                // archive's info into the labels.
                if (lb_Backuplist.Items.Count > 0)
                {
                    if (lb_Backuplist.InvokeRequired)
                    {
                        lb_Backuplist.Invoke(new Action(() => { lb_Backuplist.SelectedIndex = 0; }));
                    }
                    else
                    {
                        lb_Backuplist.SelectedIndex = 0;
                    }
                }

                if (lbl_backuplistContent.InvokeRequired)
                {
                    lbl_backuplistContent.Invoke(new Action(() =>
                    {
                        // The count is the number of .zip files added, not all files in the
                        // folder.
                        lbl_backuplistContent.Text = string.Format(ResX.Cap_DirContainsAmoutOfBackups, lb_Backuplist.Items.Count);
                    }));
                }
                else
                {
                    lbl_backuplistContent.Text = string.Format(ResX.Cap_DirContainsAmoutOfBackups, lb_Backuplist.Items.Count);
                }
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
            }
            finally
            {
                // Runs even after an error, so the busy text and wait cursor never stay on.
                HideBusyText();
            }
        }

        /// <summary>
        /// Paired with HideBusyText, which FillBackupList calls in its finally block.
        /// </summary>
        private void ShowBusyText()
        {
            if (lbl_BackuplistbusyText.InvokeRequired)
            {
                lbl_BackuplistbusyText.Invoke(new Action(() =>
                {
                    lbl_BackuplistbusyText.Visible = true;
                }));
            }

            Cursor.Current = Cursors.WaitCursor;
        }

        private void HideBusyText()
        {
            if (lbl_BackuplistbusyText.InvokeRequired)
            {
                lbl_BackuplistbusyText.Invoke(new Action(() =>
                {
                    lbl_BackuplistbusyText.Visible = false;
                }));
            }

            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// The selection becomes null when FillBackupList clears the list. The details title is
        /// then emptied and all values fall back to "n/a".
        /// </summary>
        private void lb_Backuplist_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lb_Backuplist.SelectedItem != null)
            {
                ReadArchiveInfo(lb_Backuplist.SelectedItem.ToString());
            }
            else
            {
                gb_backupDetails.Text = "";
                SetArchiveInfoToBlank();
            }
        }

        /// <summary>
        /// Opens the archive read-only and looks for ArchiveInfo.xml at its root. Each label gets
        /// the named element under XPhoneBackupInfo. This runs only from SelectedIndexChanged,
        /// which is raised on the UI thread, so the labels are written directly.
        /// </summary>
        private void ReadArchiveInfo(string a_archive)
        {
            try
            {
                // The using block closes the archive file at the end, so the file is not left
                // locked, for example for the delete button.
                using (var zip = ZipFile.Open(Path.Combine(txt_BackupDir.Text, a_archive), ZipArchiveMode.Read))
                {
                    // GetEntry returns null when no entry has exactly this name. The else branch
                    // below then shows "n/a" for every value.
                    var infofile = zip.GetEntry("ArchiveInfo.xml");

                    gb_backupDetails.Text = a_archive;
                        
                    if (infofile != null)
                    {
                        // These texts are more than display. The restore handler passes Version,
                        // HardwareID and OperatingMode to Tools, and both restore and details test
                        // Status.
                        lbl_ArchiveInfo_creationDateTime_value.Text = XPXML.ReadXMLElement(infofile, "CreationDateTime", "XPhoneBackupInfo");
                        lbl_ArchiveInfo_Status_value.Text = XPXML.ReadXMLElement(infofile, "Status", "XPhoneBackupInfo");
                        lbl_ArchiveInfo_Size_value.Text = XPXML.ReadXMLElement(infofile, "Size", "XPhoneBackupInfo");
                        lbl_ArchiveInfo_Type_value.Text = XPXML.ReadXMLElement(infofile, "Type", "XPhoneBackupInfo");
                        lbl_ArchiveInfo_HardwareID_value.Text = XPXML.ReadXMLElement(infofile, "HardwareID", "XPhoneBackupInfo");
                        lbl_ArchiveInfo_Servername_value.Text = XPXML.ReadXMLElement(infofile, "Servername", "XPhoneBackupInfo");
                        lbl_ArchiveInfo_Version_value.Text = XPXML.ReadXMLElement(infofile, "Version", "XPhoneBackupInfo");
                        lbl_ArchiveInfo_Operatingmode_value.Text = XPXML.ReadXMLElement(infofile, "OperatingMode", "XPhoneBackupInfo");
                        lbl_ArchiveInfo_Files_value.Text = XPXML.ReadXMLElement(infofile, "Files", "XPhoneBackupInfo");
                        lbl_ArchiveInfo_Comment_value.Text = XPXML.ReadXMLElement(infofile, "Comment", "XPhoneBackupInfo");
                    }
                    else
                    {
                        SetArchiveInfoToBlank();
                    }
                }
            }
            catch (Exception ex)
            {
                // A file that cannot be opened as a zip ends up here. The title shows the
                // damaged-archive text, and the "n/a" values make restore and details refuse this
                // entry.
                gb_backupDetails.Text = ResX.Cap_ZipIsDamaged;
                SetArchiveInfoToBlank();
                OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
            }
        }

        /// <summary>
        /// Writes "n/a" to all ten value labels, checking each control separately because
        /// FillBackupList may call this from a worker thread. Restore and details test the status
        /// label for this exact string.
        /// </summary>
        private void SetArchiveInfoToBlank()
        {
            if (lbl_ArchiveInfo_creationDateTime_value.InvokeRequired)
            {
                lbl_ArchiveInfo_creationDateTime_value.Invoke(new Action(() =>
                {
                    lbl_ArchiveInfo_creationDateTime_value.Text = "n/a";
                }));
            }
            else
            {
                lbl_ArchiveInfo_creationDateTime_value.Text = "n/a";
            }

            if (lbl_ArchiveInfo_Status_value.InvokeRequired)
            {
                lbl_ArchiveInfo_Status_value.Invoke(new Action(() =>
                {
                    lbl_ArchiveInfo_Status_value.Text = "n/a";
                }));
            }
            else
            {
                lbl_ArchiveInfo_Status_value.Text = "n/a";
            }

            if (lbl_ArchiveInfo_Size_value.InvokeRequired)
            {
                lbl_ArchiveInfo_Size_value.Invoke(new Action(() =>
                {
                    lbl_ArchiveInfo_Size_value.Text = "n/a";
                }));
            }
            else
            {
                lbl_ArchiveInfo_Size_value.Text = "n/a";
            }

            if (lbl_ArchiveInfo_Type_value.InvokeRequired)
            {
                lbl_ArchiveInfo_Type_value.Invoke(new Action(() =>
                {
                    lbl_ArchiveInfo_Type_value.Text = "n/a";
                }));
            }
            else
            {
                lbl_ArchiveInfo_Type_value.Text = "n/a";
            }

            if (lbl_ArchiveInfo_HardwareID_value.InvokeRequired)
            {
                lbl_ArchiveInfo_HardwareID_value.Invoke(new Action(() =>
                {
                    lbl_ArchiveInfo_HardwareID_value.Text = "n/a";
                }));
            }
            else
            {
                lbl_ArchiveInfo_HardwareID_value.Text = "n/a";
            }

            if (lbl_ArchiveInfo_Servername_value.InvokeRequired)
            {
                lbl_ArchiveInfo_Servername_value.Invoke(new Action(() =>
                {
                    lbl_ArchiveInfo_Servername_value.Text = "n/a";
                }));
            }
            else
            {
                lbl_ArchiveInfo_Servername_value.Text = "n/a";
            }

            if (lbl_ArchiveInfo_Version_value.InvokeRequired)
            {
                lbl_ArchiveInfo_Version_value.Invoke(new Action(() =>
                {
                    lbl_ArchiveInfo_Version_value.Text = "n/a";
                }));
            }
            else
            {
                lbl_ArchiveInfo_Version_value.Text = "n/a";
            }

            if (lbl_ArchiveInfo_Files_value.InvokeRequired)
            {
                lbl_ArchiveInfo_Files_value.Invoke(new Action(() =>
                {
                    lbl_ArchiveInfo_Files_value.Text = "n/a";
                }));
            }
            else
            {
                lbl_ArchiveInfo_Files_value.Text = "n/a";
            }

            if (lbl_ArchiveInfo_Comment_value.InvokeRequired)
            {
                lbl_ArchiveInfo_Comment_value.Invoke(new Action(() =>
                {
                    lbl_ArchiveInfo_Comment_value.Text = "n/a";
                }));
            }
            else
            {
                lbl_ArchiveInfo_Comment_value.Text = "n/a";
            }
            if (lbl_ArchiveInfo_Operatingmode_value.InvokeRequired)
            {
                lbl_ArchiveInfo_Operatingmode_value.Invoke(new Action(() =>
                {
                    lbl_ArchiveInfo_Operatingmode_value.Text = "n/a";
                }));
            }
            else
            {
                lbl_ArchiveInfo_Operatingmode_value.Text = "n/a";
            }
        }
        #endregion

        #region feedback

        private void ShowProgressDlg(enMode a_mode)
        {
            // A fresh dialog for every operation. The previous one stays referenced only until
            // this assignment.
            _prodlg = new progressDlg();

            _prodlg.OutError += (x) =>
            {
                OutError(x);
            };

            // Initialize receives this form and the mode before the cancel event is attached and
            // before the dialog is shown.
            _prodlg.Initialize(this, a_mode);

            // This adds the handlers OutCancelRequested holds right now. Handlers subscribed to
            // this form's event later do not reach this dialog, and with no handler nothing is
            // added.
            _prodlg.OutCancelRequested += OutCancelRequested;

            _prodlg.isCanceled = false;

            // Shown modeless and owned by this form, then placed relative to the form's top-left
            // corner. A form at (100, 200) puts the dialog at (225, 283).
            _prodlg.Show(this);
            _prodlg.Location = new Point(Location.X + 125, Location.Y + 83);
        }

        /// <summary>
        /// Forwards to the most recently created dialog. Calling this before the first backup or
        /// restore finds _prodlg null.
        /// </summary>
        public void UpdateProgressDlg(string a_status, int a_step)
        {
            _prodlg.UpdateProgress(a_status, a_step);
        }

        private void SetIsBackupTaskTextEnabledCaption()
        {
            lbl_IsBackupTaskTextEnabled_value.Text = String.Format("{0}", IsTaskEnabled() ? ResX.Cap_AutomaticBackupIsEnabled : ResX.Cap_AutomaticBackupIsDisabled);
        }

        /// <summary>
        /// Looks up the scheduled task by its fixed name and reports only whether its first trigger
        /// is enabled. If the task is missing, has no triggers, or the lookup throws, the result is
        /// false. For example, a task whose first trigger is disabled and second enabled reports
        /// false.
        /// </summary>
        internal bool IsTaskEnabled()
        {
            try
            {
                var t = FindTask("XPhone Connect Server Backup");
                if (t != null)
                {
                    if (t.Definition.Triggers.Count > 0)
                    {
                        return t.Definition.Triggers[0].Enabled;
                    }
                }
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
            }

            return false;
        }

        /// <summary>
        /// Creates a TaskService for the local machine and searches all folders. The library
        /// returns null when no task has that name.
        /// </summary>
        private Microsoft.Win32.TaskScheduler.Task FindTask(string a_taskName)
        {
            using (TaskService ts = new TaskService())
            {
                return ts.FindTask(a_taskName, true);
            }
        }

        #endregion

        /// <summary>
        /// Replaces _config and rewrites both folder text boxes without reloading the list. It
        /// writes the controls directly, so it must be called on the UI thread.
        /// </summary>
        public void UpdateGUIWithConfig(BackupConfigResult a_configresult)
        {
            try
            {
                _config = a_configresult.Config;

                txt_BackupDir.Text = _config.BackupDir;
                txt_TmpDir.Text = _config.WorkingDirectory;
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
            }
        }

        #region Events

        /// <summary>
        /// Shown is raised once, the first time the form is displayed. The listener hears about it
        /// through OutFormShown.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e)
        {
            try
            {
                OutFormShown();
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
            }
        }

        /// <summary>
        /// EnabledChanged fires both when the form is disabled and when it is re-enabled. Only
        /// re-enabling reloads the list, on a thread-pool task, so an archive written by the
        /// finished backup shows up.
        /// </summary>
        private void MainForm_EnabledChanged(object sender, EventArgs e)
        {
            try
            {
                // update Backuplist after restore has finished
                if (this.Enabled)
                {
                    var task = System.Threading.Tasks.Task.Factory.StartNew(FillBackupList);
                }
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
            }
        }

        #endregion

        #region RemoteSQLServer

        private void DisableRemoteSQLServer()
        {
            gb_remoteSQLServer.Enabled = false;
        }

        private void EnableAllGroups()
        {
            gb_remoteSQLServer.Enabled = true;
            gb_backupDetails.Enabled = true;
            gb_BackupRestore.Enabled = true;
            gp_automaticBackup.Enabled = true;
        }

        private void DisableAllGroups()
        {
            gb_remoteSQLServer.Enabled = false;
            gb_backupDetails.Enabled = false;
            gb_BackupRestore.Enabled = false;
            gp_automaticBackup.Enabled = false;
        }

        private void EnableRemoteSQLServer()
        {
            gb_remoteSQLServer.Enabled = true;
        }

        /// <summary>
        /// There are three outcomes. With a remote database and either share path empty, every
        /// group is disabled and then the remote SQL group alone is re-enabled. With both paths
        /// set, the remote group is enabled and the others keep their state. Without a remote
        /// database, every group except the remote SQL group is enabled. A null share path does not
        /// equal string.Empty, so it counts as set.
        /// </summary>
        private void SetRemoteSQLServer()
        {
            if (_config.IsXPCONNECTRemoteDatabase || _config.IsXPSTATSRemoteDatabase)
            {
                if (_config.SQLBackupShareLocal == string.Empty || _config.SQLBackupShareRemote == string.Empty)
                {
                    DisableAllGroups();
                }

                EnableRemoteSQLServer();                
            }
            else
            {
                EnableAllGroups();
                DisableRemoteSQLServer();
            }
        }

        private void btn_RemoteSQLServerConf_Click(object sender, EventArgs e)
        {
            try
            {
                // The dialog receives the same _config instance. Its saved settings reach the
                // listener through SettingsConfirmed.
                var remoteConfFrm = new FormRemoteSQLServer(_config);

                remoteConfFrm.OutErrorLog += (x) =>
                {
                    OutError(x);
                };

                remoteConfFrm.OutLog += (x,y) =>
                {
                    OutLog(x,y);
                };

                remoteConfFrm.OutSettingsSaved += (x) =>
                {
                    this.SettingsConfirmed(x);
                };

                // Only an OK result re-enables all groups, which lifts the lock that
                // SetRemoteSQLServer applies when a share path is empty.
                if (remoteConfFrm.ShowDialog() == DialogResult.OK)
                {
                    EnableAllGroups();
                }
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
            }
        }

        #endregion

        /// <summary>
        /// Works like the backup folder picker but updates WorkingDirectory. The archive list does
        /// not depend on this folder, so it is not reloaded.
        /// </summary>
        private void btn_SelectTmpDir_Click(object sender, EventArgs e)
        {
            // Set the help text description for the FolderBrowserDialog.
            folderBrowserDialog1.Description = ResX.Cap_SelectTmpDir;
            folderBrowserDialog1.SelectedPath = txt_TmpDir.Text;
            folderBrowserDialog1.RootFolder = Environment.SpecialFolder.Desktop;

            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    txt_TmpDir.Text = folderBrowserDialog1.SelectedPath;
                    // The text box and _config change together before the listener receives the
                    // config.
                    _config.WorkingDirectory = txt_TmpDir.Text;

                    OutSettingsConfirmed(_config);
                }
                catch (Exception ex)
                {
                    OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
                }
            }
        }

        /// <summary>
        /// Opens the log folder from the config through OpenExplorer.
        /// </summary>
        private void llbl_OpenLogDir_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenExplorer(_config.LogDir);
        }

        /// <summary>
        /// Process.Start with a path opens it through the shell: folders in Explorer, files with
        /// their associated program; outside Windows the desktop's opener (xdg-open) does that.
        /// Any failure is ignored on purpose.
        /// </summary>
        private void OpenExplorer(string a_path)
        {
            try
            {
                // On Unix, the full path is quoted so xdg-open receives it as a single argument
                // even when it contains spaces.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    Process.Start("xdg-open", $"\"{Path.GetFullPath(a_path)}\"");
                else
                    Process.Start(a_path);
            }
            catch
            {

            }
        }

        private void llbl_OpenConfigDir_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenExplorer(_config.ConfigFileName);
        }

        private void txt_BackupDir_KeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Enter commits the typed folder: the config is updated, sent out, and the
            // list rebuilt.
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Return)
            {
                try
                {
                    _config.BackupDir = txt_BackupDir.Text;

                    BackupDirChanged();
                }
                catch (Exception ex)
                {
                    OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
                }
                finally
                {
                    // Handled is set in finally, so the key is marked processed whether or not the
                    // commit succeeded.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Leaving the box commits the text the same way. After an Enter commit, moving focus away
        /// commits the same path again, so the listener can receive it twice.
        /// </summary>
        private void txt_BackupDir_Leave(object sender, EventArgs e)
        {
            try
            {
                _config.BackupDir = txt_BackupDir.Text;

                BackupDirChanged();
            }
            catch (Exception ex)
            {
                OutError(string.Format("{0}.{1} {2}", LogPrefix, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.ToString()));
            }
        }

        /// <summary>
        /// The designer container is disposed only on an explicit Dispose, not from a finalizer,
        /// and before the base form releases its handle.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls, applies sizes, positions and texts from the form's resources, and
        /// wires every event handler in this class. Layout is suspended while the controls are
        /// added and resumed at the end. SetCaptions runs afterwards and replaces the resource
        /// texts with the ResX strings.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.txt_BackupDir = new System.Windows.Forms.TextBox();
            this.gb_BackupRestore = new System.Windows.Forms.GroupBox();
            this.lbl_BackuplistbusyText = new System.Windows.Forms.Label();
            this.lbl_backuplistContent = new System.Windows.Forms.Label();
            this.tb_SicherungsKommentar = new System.Windows.Forms.TextBox();
            this.btn_DeleteBackup = new System.Windows.Forms.Button();
            this.btn_BackupDetails = new System.Windows.Forms.Button();
            this.btn_Restore = new System.Windows.Forms.Button();
            this.btn_StartBackup = new System.Windows.Forms.Button();
            this.lb_Backuplist = new System.Windows.Forms.ListBox();
            this.gb_backupDetails = new System.Windows.Forms.GroupBox();
            this.lbl_ArchiveInfo_Operatingmode_value = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_Operatingmode = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_Comment_value = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_Comment = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_Files_value = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_Version_value = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_Servername_value = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_HardwareID_value = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_Type_value = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_Size_value = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_Status_value = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_creationDateTime_value = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_Files = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_Version = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_Servername = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_HardwareID = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_Type = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_Size = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_Status = new System.Windows.Forms.Label();
            this.lbl_ArchiveInfo_creationDateTime = new System.Windows.Forms.Label();
            this.gp_automaticBackup = new System.Windows.Forms.GroupBox();
            this.btn_ConfigureAutoTask = new System.Windows.Forms.Button();
            this.lbl_IsBackupTaskTextEnabled_value = new System.Windows.Forms.Label();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.btn_SelectBackupDir = new System.Windows.Forms.Button();
            this.lbl_SelectBackupDir = new System.Windows.Forms.Label();
            this.gb_remoteSQLServer = new System.Windows.Forms.GroupBox();
            this.btn_RemoteSQLServerConf = new System.Windows.Forms.Button();
            this.lbl_SQLServerRemote = new System.Windows.Forms.Label();
            this.lbl_SelectTmpDir = new System.Windows.Forms.Label();
            this.txt_TmpDir = new System.Windows.Forms.TextBox();
            this.btn_SelectTmpDir = new System.Windows.Forms.Button();
            this.llbl_OpenLogDir = new System.Windows.Forms.LinkLabel();
            this.llbl_OpenConfigDir = new System.Windows.Forms.LinkLabel();
            this.gb_BackupRestore.SuspendLayout();
            this.gb_backupDetails.SuspendLayout();
            this.gp_automaticBackup.SuspendLayout();
            this.gb_remoteSQLServer.SuspendLayout();
            this.SuspendLayout();
            // 
            // txt_BackupDir
            // 
            this.txt_BackupDir.BackColor = System.Drawing.SystemColors.Window;
            resources.ApplyResources(this.txt_BackupDir, "txt_BackupDir");
            this.txt_BackupDir.Name = "txt_BackupDir";
            this.txt_BackupDir.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txt_BackupDir_KeyDown);
            this.txt_BackupDir.Leave += new System.EventHandler(this.txt_BackupDir_Leave);
            // 
            // gb_BackupRestore
            // 
            this.gb_BackupRestore.Controls.Add(this.lbl_BackuplistbusyText);
            this.gb_BackupRestore.Controls.Add(this.lbl_backuplistContent);
            this.gb_BackupRestore.Controls.Add(this.tb_SicherungsKommentar);
            this.gb_BackupRestore.Controls.Add(this.btn_DeleteBackup);
            this.gb_BackupRestore.Controls.Add(this.btn_BackupDetails);
            this.gb_BackupRestore.Controls.Add(this.btn_Restore);
            this.gb_BackupRestore.Controls.Add(this.btn_StartBackup);
            this.gb_BackupRestore.Controls.Add(this.lb_Backuplist);
            resources.ApplyResources(this.gb_BackupRestore, "gb_BackupRestore");
            this.gb_BackupRestore.Name = "gb_BackupRestore";
            this.gb_BackupRestore.TabStop = false;
            // 
            // lbl_BackuplistbusyText
            // 
            resources.ApplyResources(this.lbl_BackuplistbusyText, "lbl_BackuplistbusyText");
            this.lbl_BackuplistbusyText.BackColor = System.Drawing.SystemColors.Window;
            this.lbl_BackuplistbusyText.Name = "lbl_BackuplistbusyText";
            // 
            // lbl_backuplistContent
            // 
            resources.ApplyResources(this.lbl_backuplistContent, "lbl_backuplistContent");
            this.lbl_backuplistContent.Name = "lbl_backuplistContent";
            // 
            // tb_SicherungsKommentar
            // 
            this.tb_SicherungsKommentar.BackColor = System.Drawing.SystemColors.Window;
            resources.ApplyResources(this.tb_SicherungsKommentar, "tb_SicherungsKommentar");
            this.tb_SicherungsKommentar.Name = "tb_SicherungsKommentar";
            // 
            // btn_DeleteBackup
            // 
            resources.ApplyResources(this.btn_DeleteBackup, "btn_DeleteBackup");
            this.btn_DeleteBackup.Name = "btn_DeleteBackup";
            this.btn_DeleteBackup.UseVisualStyleBackColor = true;
            this.btn_DeleteBackup.Click += new System.EventHandler(this.btn_DeleteBackup_Click);
            // 
            // btn_BackupDetails
            // 
            resources.ApplyResources(this.btn_BackupDetails, "btn_BackupDetails");
            this.btn_BackupDetails.Name = "btn_BackupDetails";
            this.btn_BackupDetails.UseVisualStyleBackColor = true;
            this.btn_BackupDetails.Click += new System.EventHandler(this.btn_BackupDetails_Click);
            // 
            // btn_Restore
            // 
            resources.ApplyResources(this.btn_Restore, "btn_Restore");
            this.btn_Restore.Name = "btn_Restore";
            this.btn_Restore.UseVisualStyleBackColor = true;
            this.btn_Restore.Click += new System.EventHandler(this.btn_Restore_Click);
            // 
            // btn_StartBackup
            // 
            resources.ApplyResources(this.btn_StartBackup, "btn_StartBackup");
            this.btn_StartBackup.Name = "btn_StartBackup";
            this.btn_StartBackup.UseVisualStyleBackColor = true;
            this.btn_StartBackup.Click += new System.EventHandler(this.btn_StartBackup_Click);
            // 
            // lb_Backuplist
            // 
            this.lb_Backuplist.FormattingEnabled = true;
            resources.ApplyResources(this.lb_Backuplist, "lb_Backuplist");
            this.lb_Backuplist.Name = "lb_Backuplist";
            this.lb_Backuplist.SelectedIndexChanged += new System.EventHandler(this.lb_Backuplist_SelectedIndexChanged);
            // 
            // gb_backupDetails
            // 
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Operatingmode_value);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Operatingmode);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Comment_value);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Comment);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Files_value);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Version_value);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Servername_value);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_HardwareID_value);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Type_value);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Size_value);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Status_value);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_creationDateTime_value);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Files);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Version);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Servername);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_HardwareID);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Type);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Size);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_Status);
            this.gb_backupDetails.Controls.Add(this.lbl_ArchiveInfo_creationDateTime);
            resources.ApplyResources(this.gb_backupDetails, "gb_backupDetails");
            this.gb_backupDetails.Name = "gb_backupDetails";
            this.gb_backupDetails.TabStop = false;
            // 
            // lbl_ArchiveInfo_Operatingmode_value
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Operatingmode_value, "lbl_ArchiveInfo_Operatingmode_value");
            this.lbl_ArchiveInfo_Operatingmode_value.Name = "lbl_ArchiveInfo_Operatingmode_value";
            // 
            // lbl_ArchiveInfo_Operatingmode
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Operatingmode, "lbl_ArchiveInfo_Operatingmode");
            this.lbl_ArchiveInfo_Operatingmode.Name = "lbl_ArchiveInfo_Operatingmode";
            // 
            // lbl_ArchiveInfo_Comment_value
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Comment_value, "lbl_ArchiveInfo_Comment_value");
            this.lbl_ArchiveInfo_Comment_value.Name = "lbl_ArchiveInfo_Comment_value";
            // 
            // lbl_ArchiveInfo_Comment
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Comment, "lbl_ArchiveInfo_Comment");
            this.lbl_ArchiveInfo_Comment.Name = "lbl_ArchiveInfo_Comment";
            // 
            // lbl_ArchiveInfo_Files_value
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Files_value, "lbl_ArchiveInfo_Files_value");
            this.lbl_ArchiveInfo_Files_value.Name = "lbl_ArchiveInfo_Files_value";
            // 
            // lbl_ArchiveInfo_Version_value
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Version_value, "lbl_ArchiveInfo_Version_value");
            this.lbl_ArchiveInfo_Version_value.Name = "lbl_ArchiveInfo_Version_value";
            // 
            // lbl_ArchiveInfo_Servername_value
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Servername_value, "lbl_ArchiveInfo_Servername_value");
            this.lbl_ArchiveInfo_Servername_value.Name = "lbl_ArchiveInfo_Servername_value";
            // 
            // lbl_ArchiveInfo_HardwareID_value
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_HardwareID_value, "lbl_ArchiveInfo_HardwareID_value");
            this.lbl_ArchiveInfo_HardwareID_value.Name = "lbl_ArchiveInfo_HardwareID_value";
            // 
            // lbl_ArchiveInfo_Type_value
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Type_value, "lbl_ArchiveInfo_Type_value");
            this.lbl_ArchiveInfo_Type_value.Name = "lbl_ArchiveInfo_Type_value";
            // 
            // lbl_ArchiveInfo_Size_value
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Size_value, "lbl_ArchiveInfo_Size_value");
            this.lbl_ArchiveInfo_Size_value.Name = "lbl_ArchiveInfo_Size_value";
            // 
            // lbl_ArchiveInfo_Status_value
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Status_value, "lbl_ArchiveInfo_Status_value");
            this.lbl_ArchiveInfo_Status_value.Name = "lbl_ArchiveInfo_Status_value";
            // 
            // lbl_ArchiveInfo_creationDateTime_value
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_creationDateTime_value, "lbl_ArchiveInfo_creationDateTime_value");
            this.lbl_ArchiveInfo_creationDateTime_value.Name = "lbl_ArchiveInfo_creationDateTime_value";
            // 
            // lbl_ArchiveInfo_Files
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Files, "lbl_ArchiveInfo_Files");
            this.lbl_ArchiveInfo_Files.Name = "lbl_ArchiveInfo_Files";
            // 
            // lbl_ArchiveInfo_Version
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Version, "lbl_ArchiveInfo_Version");
            this.lbl_ArchiveInfo_Version.Name = "lbl_ArchiveInfo_Version";
            // 
            // lbl_ArchiveInfo_Servername
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Servername, "lbl_ArchiveInfo_Servername");
            this.lbl_ArchiveInfo_Servername.Name = "lbl_ArchiveInfo_Servername";
            // 
            // lbl_ArchiveInfo_HardwareID
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_HardwareID, "lbl_ArchiveInfo_HardwareID");
            this.lbl_ArchiveInfo_HardwareID.Name = "lbl_ArchiveInfo_HardwareID";
            // 
            // lbl_ArchiveInfo_Type
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Type, "lbl_ArchiveInfo_Type");
            this.lbl_ArchiveInfo_Type.Name = "lbl_ArchiveInfo_Type";
            // 
            // lbl_ArchiveInfo_Size
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Size, "lbl_ArchiveInfo_Size");
            this.lbl_ArchiveInfo_Size.Name = "lbl_ArchiveInfo_Size";
            // 
            // lbl_ArchiveInfo_Status
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_Status, "lbl_ArchiveInfo_Status");
            this.lbl_ArchiveInfo_Status.Name = "lbl_ArchiveInfo_Status";
            // 
            // lbl_ArchiveInfo_creationDateTime
            // 
            resources.ApplyResources(this.lbl_ArchiveInfo_creationDateTime, "lbl_ArchiveInfo_creationDateTime");
            this.lbl_ArchiveInfo_creationDateTime.Name = "lbl_ArchiveInfo_creationDateTime";
            // 
            // gp_automaticBackup
            // 
            this.gp_automaticBackup.Controls.Add(this.btn_ConfigureAutoTask);
            this.gp_automaticBackup.Controls.Add(this.lbl_IsBackupTaskTextEnabled_value);
            resources.ApplyResources(this.gp_automaticBackup, "gp_automaticBackup");
            this.gp_automaticBackup.Name = "gp_automaticBackup";
            this.gp_automaticBackup.TabStop = false;
            // 
            // btn_ConfigureAutoTask
            // 
            resources.ApplyResources(this.btn_ConfigureAutoTask, "btn_ConfigureAutoTask");
            this.btn_ConfigureAutoTask.Name = "btn_ConfigureAutoTask";
            this.btn_ConfigureAutoTask.UseVisualStyleBackColor = true;
            this.btn_ConfigureAutoTask.Click += new System.EventHandler(this.btn_ConfigureAutoTask_Click);
            // 
            // lbl_IsBackupTaskTextEnabled_value
            // 
            resources.ApplyResources(this.lbl_IsBackupTaskTextEnabled_value, "lbl_IsBackupTaskTextEnabled_value");
            this.lbl_IsBackupTaskTextEnabled_value.Name = "lbl_IsBackupTaskTextEnabled_value";
            // 
            // btn_SelectBackupDir
            // 
            resources.ApplyResources(this.btn_SelectBackupDir, "btn_SelectBackupDir");
            this.btn_SelectBackupDir.Name = "btn_SelectBackupDir";
            this.btn_SelectBackupDir.UseVisualStyleBackColor = true;
            this.btn_SelectBackupDir.Click += new System.EventHandler(this.btn_SelectBackupDir_Click);
            // 
            // lbl_SelectBackupDir
            // 
            resources.ApplyResources(this.lbl_SelectBackupDir, "lbl_SelectBackupDir");
            this.lbl_SelectBackupDir.Name = "lbl_SelectBackupDir";
            // 
            // gb_remoteSQLServer
            // 
            this.gb_remoteSQLServer.Controls.Add(this.btn_RemoteSQLServerConf);
            this.gb_remoteSQLServer.Controls.Add(this.lbl_SQLServerRemote);
            resources.ApplyResources(this.gb_remoteSQLServer, "gb_remoteSQLServer");
            this.gb_remoteSQLServer.Name = "gb_remoteSQLServer";
            this.gb_remoteSQLServer.TabStop = false;
            // 
            // btn_RemoteSQLServerConf
            // 
            resources.ApplyResources(this.btn_RemoteSQLServerConf, "btn_RemoteSQLServerConf");
            this.btn_RemoteSQLServerConf.Name = "btn_RemoteSQLServerConf";
            this.btn_RemoteSQLServerConf.UseVisualStyleBackColor = true;
            this.btn_RemoteSQLServerConf.Click += new System.EventHandler(this.btn_RemoteSQLServerConf_Click);
            // 
            // lbl_SQLServerRemote
            // 
            resources.ApplyResources(this.lbl_SQLServerRemote, "lbl_SQLServerRemote");
            this.lbl_SQLServerRemote.Name = "lbl_SQLServerRemote";
            // 
            // lbl_SelectTmpDir
            // 
            resources.ApplyResources(this.lbl_SelectTmpDir, "lbl_SelectTmpDir");
            this.lbl_SelectTmpDir.Name = "lbl_SelectTmpDir";
            // 
            // txt_TmpDir
            // 
            resources.ApplyResources(this.txt_TmpDir, "txt_TmpDir");
            this.txt_TmpDir.Name = "txt_TmpDir";
            // 
            // btn_SelectTmpDir
            // 
            resources.ApplyResources(this.btn_SelectTmpDir, "btn_SelectTmpDir");
            this.btn_SelectTmpDir.Name = "btn_SelectTmpDir";
            this.btn_SelectTmpDir.UseVisualStyleBackColor = true;
            this.btn_SelectTmpDir.Click += new System.EventHandler(this.btn_SelectTmpDir_Click);
            // 
            // llbl_OpenLogDir
            // 
            resources.ApplyResources(this.llbl_OpenLogDir, "llbl_OpenLogDir");
            this.llbl_OpenLogDir.Name = "llbl_OpenLogDir";
            this.llbl_OpenLogDir.TabStop = true;
            this.llbl_OpenLogDir.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llbl_OpenLogDir_LinkClicked);
            // 
            // llbl_OpenConfigDir
            // 
            resources.ApplyResources(this.llbl_OpenConfigDir, "llbl_OpenConfigDir");
            this.llbl_OpenConfigDir.Name = "llbl_OpenConfigDir";
            this.llbl_OpenConfigDir.TabStop = true;
            this.llbl_OpenConfigDir.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llbl_OpenConfigDir_LinkClicked);
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.llbl_OpenConfigDir);
            this.Controls.Add(this.llbl_OpenLogDir);
            this.Controls.Add(this.btn_SelectTmpDir);
            this.Controls.Add(this.txt_TmpDir);
            this.Controls.Add(this.lbl_SelectTmpDir);
            this.Controls.Add(this.gb_remoteSQLServer);
            this.Controls.Add(this.lbl_SelectBackupDir);
            this.Controls.Add(this.btn_SelectBackupDir);
            this.Controls.Add(this.gp_automaticBackup);
            this.Controls.Add(this.gb_backupDetails);
            this.Controls.Add(this.gb_BackupRestore);
            this.Controls.Add(this.txt_BackupDir);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.EnabledChanged += new System.EventHandler(this.MainForm_EnabledChanged);
            this.gb_BackupRestore.ResumeLayout(false);
            this.gb_BackupRestore.PerformLayout();
            this.gb_backupDetails.ResumeLayout(false);
            this.gb_backupDetails.PerformLayout();
            this.gp_automaticBackup.ResumeLayout(false);
            this.gp_automaticBackup.PerformLayout();
            this.gb_remoteSQLServer.ResumeLayout(false);
            this.gb_remoteSQLServer.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
