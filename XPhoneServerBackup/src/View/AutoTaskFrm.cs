/*
 * Lets the user schedule the backup as a Windows scheduled task and edit the e-mail notification
 * settings and the backup generation count held in a BackupConfig. The caller constructs the form,
 * subscribes to the three events and then calls Initialize, which copies the configuration into
 * the controls and looks for an existing task. If a task is found, its schedule is shown and the
 * scheduling controls are locked. OK copies the controls back into the same configuration object,
 * with the SMTP password encrypted, and raises OutSettingsSaved. Creating a task or sending a test
 * mail works on the current control values.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CALBEREL.Atlas.Cryptography;
using Microsoft.Win32.TaskScheduler;
using XPhoneServerBackup.contracts;

namespace XPhoneServerBackup.View
{
    public partial class AutoTaskFrm : Form
    {
        /// <summary>
        /// The same object the caller passed in; OK writes into it directly, so the caller's
        /// instance changes even before OutSettingsSaved is raised.
        /// </summary>
        private BackupConfig            _configuration;
        private readonly string         LogPrefix = "AutoTaskFrm";
        /// <summary>
        /// Error codes compared with COMException.ErrorCode when a task is registered; either one
        /// is reported to the user as an unknown account or wrong password instead of being logged.
        /// </summary>
        private const                   int _wrongPasswortOrUsername = -2147023570;
        private const                   int _wrongLogonType = -2147023564;

        /// <summary>
        /// Raised without a null check, so the caller must subscribe before any code path that can
        /// log, including Initialize.
        /// </summary>
        public event Action<string> OutErrorLog;
        public event Action<BackupConfig> OutSettingsSaved;
        public event Action<string, BackupEmailNotification> OutSendNotificationEmail;

        /// <summary>
        /// SetCaptions replaces the designer texts with resource strings. The configuration is only
        /// stored here; nothing is read from it until Initialize.
        /// </summary>
        public AutoTaskFrm(BackupConfig a_config)
        {
            InitializeComponent();
            SetCaptions();

            _configuration = a_config;
        }

        /// <summary>
        /// Order matters: the picker is set to now first, so a later CheckForExistingTask can
        /// overwrite it with the stored start time when a task exists.
        /// </summary>
        public void Initialize()
        {
            btn_Ok.Select();

            dtpActivationDateTime.CustomFormat = "dd.MM.yyyy - HH:mm";
            dtpActivationDateTime.Value = DateTime.Now;

            SetGuiValuesFormConfig();
            CheckForExistingTask();
        }

        /// <summary>
        /// Any exception is logged and ends the copy early. For example, a NumberOfBackups string
        /// that is not a number, or a value outside the NumericUpDown range (0 to 100 by default),
        /// skips the password step, so tb_password keeps its previous text.
        /// </summary>
        public void SetGuiValuesFormConfig()
        {
            try
            {
                cb_EmailNotification.Checked    = _configuration.EmailNotification.SendMailBackupReport;
                tb_reciverEmailadress.Text      = _configuration.EmailNotification.RecipientMailAddress;
                tb_serverIP.Text                = _configuration.EmailNotification.MailServer;
                tb_loginName.Text               = _configuration.EmailNotification.SMTPUser;
                tb_senderEmailadress.Text       = _configuration.EmailNotification.SenderMailAddress;
                nud_Sicherungsgenerationen.Value= Convert.ToInt32(_configuration.NumberOfBackups);

                // An empty stored password is shown as an empty box instead of being passed to
                // decryption.
                if (!string.IsNullOrEmpty(_configuration.EmailNotification.SMTPPassword))
                {
                    tb_password.Text = ATCryptographyBaseServices.Decrypt2String(_configuration.EmailNotification.SMTPPassword , new ATKey());
                }
                else
                {
                    tb_password.Text = "";
                }
            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {e}");
            }
        }

        /// <summary>
        /// Either unlocks the scheduling controls for a new task or fills them from the existing
        /// one and locks them. If a task exists but has no triggers, the controls are left as they
        /// are.
        /// </summary>
        internal void CheckForExistingTask()
        {
            try
            {
                // FindTask searches every folder, which finds the task that
                // btn_CreateBackupTask_Click registers inside a folder of the same name.
                Task task =  FindTask("XPhone Connect Server Backup");                   

                if (task == null) // wenn keine aufgabe vorhnaden dann check überspringen.
                {                    
                    // Defaults the run-as account to the Windows user running this program; the
                    // password must still be typed.
                    tb_Username.Text        = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                    tb_Userpassword.Text    = "";
                    SetTaskControlsToEnabled();
                    return;
                }

                // Only the first trigger is read. A trigger type other than daily, weekly or
                // monthly leaves the radio buttons unchanged, but the date, account and lock are
                // still applied.
                if (task.Definition.Triggers.Count > 0 )
                {               
                    if (task.Definition.Triggers[0].TriggerType == TaskTriggerType.Daily  )
                    {
                        rbDaily.Checked = true;
                    }

                    if(task.Definition.Triggers[0].TriggerType == TaskTriggerType.Weekly )
                    {
                        rbWeekly.Checked = true;
                    }

                    if (task.Definition.Triggers[0].TriggerType == TaskTriggerType.Monthly  ) 
                    {
                         rbMonthly.Checked = true;                     
                    }

                    dtpActivationDateTime.Value = task.Definition.Triggers[0].StartBoundary ;
                    
                    tb_Username.Text     = task.Definition.Principal.ToString();
                    // A placeholder only; the stored password cannot be read back from the
                    // scheduler.
                    tb_Userpassword.Text = "********";

                    SetTaskControlsToDisabled();
                }

            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {e}");
            }
        }

        #region PRIVATE FUNCTIONS

        /// <summary>
        /// If anything throws, the error is logged and the form stays open, so OutSettingsSaved is
        /// not raised and Close is skipped.
        /// </summary>
        private void btn_Ok_Click(object sender, EventArgs e)
        {
            try
            {           
                _configuration.EmailNotification.SendMailBackupReport   = cb_EmailNotification.Checked;
                _configuration.EmailNotification.RecipientMailAddress   = tb_reciverEmailadress.Text;
                _configuration.EmailNotification.MailServer             = tb_serverIP.Text;
                _configuration.EmailNotification.SMTPUser               = tb_loginName.Text;
                _configuration.EmailNotification.SenderMailAddress      = tb_senderEmailadress.Text;
                // Stored as the decimal's text, e.g. a value of 10 becomes "10", which
                // SetGuiValuesFormConfig converts back with Convert.ToInt32.
                _configuration.NumberOfBackups                          = nud_Sicherungsgenerationen.Value.ToString();
                
                // An empty box clears the stored password instead of encrypting an empty string.
                if (!string.IsNullOrEmpty(tb_password.Text))
                {
                     _configuration.EmailNotification.SMTPPassword = ATCryptographyBaseServices.Encrypt2String(tb_password.Text , new ATKey());
                }
                else
                {
                    _configuration.EmailNotification.SMTPPassword = "";
                }

                // Runs after SendMailBackupReport has already been copied from the checkbox, and
                // its return value is not used.
                CheckValues();

                OutSettingsSaved(_configuration);
                Close();
            }
            catch (Exception ex)
            {
                    OutErrorLog($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {ex}");
            }       
        }

        private void btn_cancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Validates in two steps: the interval before any scheduler access, then the account after
        /// the trigger is built. Every trigger gets a two-hour execution limit and starts at the
        /// picker's date and time.
        /// </summary>
        private void btn_CreateBackupTask_Click(object sender, EventArgs e)
        {
            try
            {
            // Designer radio buttons start unchecked, so none may be selected when no task
            // existed.
            if (!rbDaily.Checked && !rbWeekly.Checked && !rbMonthly.Checked)
                {
                    MessageBox.Show(ResX.Cap_PleaseSelectIntervall, ResX.Err_ErrorOccurred, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
                    
            using (TaskService ts = new TaskService()) 
                {
                Trigger trigger = null;

                var fileLocation = Application.ExecutablePath;
                // Quoted so an executable path containing spaces stays a single program path for
                // the scheduler.
                var executable   = $"\"{fileLocation}\"";

                var taskFolder   = "XPhone Connect Server Backup";

                // Builds "folder\name", which registers the task inside a folder named like the
                // task itself.
                var taskName     = $"{taskFolder}\\{"XPhone Connect Server Backup"}";

            // Task mit Trigger erstellen
                if (rbDaily.Checked)
                    {
                        trigger          = new DailyTrigger();
                        trigger.Enabled  = true;
                        trigger.ExecutionTimeLimit = new TimeSpan(2, 0, 0);
                        trigger.StartBoundary      = dtpActivationDateTime.Value;
                    }

                if (rbWeekly.Checked)
                    {
                        // Maps the picker's weekday to the library's DaysOfTheWeek flag by bit
                        // position. Example: Wednesday is DayOfWeek 3, and 1 << 3 = 8, which is
                        // the Wednesday flag.
                        trigger          = new WeeklyTrigger((DaysOfTheWeek)(1 << (int)dtpActivationDateTime.Value.DayOfWeek));
                        trigger.Enabled  = true;
                        trigger.ExecutionTimeLimit  = new TimeSpan(2, 0, 0);
                        trigger.StartBoundary            = dtpActivationDateTime.Value ;
                    }

                if (rbMonthly.Checked)
                    {
                        // Repeats on the picker's day of the month. Example: a start on the 15th
                        // runs on day 15 of every month.
                        trigger = new MonthlyTrigger(dtpActivationDateTime.Value.Day);
                        trigger.Enabled  = true;
                        trigger.ExecutionTimeLimit = new TimeSpan(2, 0, 0);
                        trigger.StartBoundary      = dtpActivationDateTime.Value;
                    }

                if (string.IsNullOrEmpty(tb_Username.Text) || string.IsNullOrEmpty(tb_Userpassword.Text))
                {
                     MessageBox.Show(ResX.Cap_PleaseEnterUserAccount, ResX.Err_ErrorOccurred, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

                    // Registers the task to run this executable with "/backup" under the entered
                    // account and password. A bad account or password surfaces as the COMException
                    // handled below.
                    ts.AddTask(taskName, trigger, new ExecAction(executable, "/backup"), tb_Username.Text, tb_Userpassword.Text, TaskLogonType.InteractiveTokenOrPassword).Definition.RegistrationInfo.Description = "XPhone Connect Server Backup";

                    // Re-reads the newly registered task so the controls switch to the locked,
                    // read-only state.
                    CheckForExistingTask();
                }
            }
            catch(COMException cex)
            {                
                // Known logon failures are shown to the user and not logged. Any other COM error
                // is only logged, without a message box.
                if (cex.ErrorCode ==  _wrongPasswortOrUsername || cex.ErrorCode == _wrongLogonType)
                {
                    MessageBox.Show(ResX.Err_UnknownUserAccountOrWrongPassword, ResX.Err_ErrorOccurred, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
                 OutErrorLog($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {cex}");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                OutErrorLog($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {ex}");
            }
        }

        private void btn_OpenTaskplaner_Click(object sender, EventArgs e)
        {
            try
            {
                // Opens the Windows Task Scheduler console so an existing task can be edited
                // there, since this form locks editing once the task exists.
                Process.Start("taskschd.msc");
            }
            catch (Exception ex)
            {
                OutErrorLog($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {ex}");
            }
        }

        /// <summary>
        /// Sends with the unsaved values currently in the text boxes, tagged "TestMode"; the actual
        /// sending is done by the event's subscriber.
        /// </summary>
        private void btn_SendTestMail_Click(object sender, EventArgs e)
        {
            BackupEmailNotification emailNotification = new BackupEmailNotification()
            {           
                MailServer             = tb_serverIP.Text,
                RecipientMailAddress   = tb_reciverEmailadress.Text,
                SenderMailAddress      = tb_senderEmailadress.Text,
                SMTPPassword           = string.IsNullOrEmpty(tb_password.Text) ? "" : _configuration.EmailNotification.SMTPPassword = ATCryptographyBaseServices.Encrypt2String(tb_password.Text , new ATKey()),
                SMTPUser               = tb_loginName.Text,
                SendMailBackupReport   = true
            };

            OutSendNotificationEmail("TestMode" ,emailNotification);
        }

        #endregion

        #region HELPER FUCNITON

        /// <summary>
        /// The TaskService is disposed when this returns, while the returned Task is still used by
        /// the caller.
        /// </summary>
        private Task FindTask(string a_taskName)
        {
            using (TaskService ts = new TaskService())
            {
                 return ts.FindTask(a_taskName, true);
            }
        }

        private bool CheckValues()
        {
            try
            {
                // Turns notification on only when server, login, sender and recipient are all
                // filled; the password is not required. Any empty field turns it off.
                cb_EmailNotification.Checked =  !string.IsNullOrEmpty(tb_serverIP.Text) && !string.IsNullOrEmpty(tb_loginName.Text)
                                                && !string.IsNullOrEmpty(tb_senderEmailadress.Text) && !string.IsNullOrEmpty(tb_reciverEmailadress.Text);

            }
            catch (Exception e)
            {
                OutErrorLog($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {e}");
            }

            return false;
        }

        /// <summary>
        /// Mirror of SetTaskControlsToDisabled; the two must list the same controls so that
        /// unlocking undoes every lock.
        /// </summary>
        private void SetTaskControlsToEnabled()
        {
            btn_CreateBackupTask.Enabled     = true;
            rbDaily.Enabled                  = true;
            rbWeekly.Enabled                 = true;
            rbMonthly.Enabled                = true;
            dtpActivationDateTime.Enabled    = true;
            tb_Username.Enabled              = true;
            tb_Userpassword.Enabled          = true;
            lbl_AufgabeErzeugtInfo.Visible   = false;
        }

        private void SetTaskControlsToDisabled()
        {
            btn_CreateBackupTask.Enabled     = false;
            rbDaily.Enabled                  = false;
            rbWeekly.Enabled                 = false;
            rbMonthly.Enabled                = false;
            dtpActivationDateTime.Enabled    = false;
            tb_Username.Enabled              = false;
            tb_Userpassword.Enabled          = false;
            lbl_AufgabeErzeugtInfo.Visible   = true;
        }
        #endregion

        #region GUI MANAGEMENT

            /// <summary>
            /// The designer sets Checked before attaching this handler, so it first runs only when
            /// SetGuiValuesFormConfig or CheckValues actually changes the value.
            /// </summary>
            private void cb_EmailNotification_CheckedChanged(object sender, EventArgs e)
            {           
                tb_reciverEmailadress.Enabled   = cb_EmailNotification.Checked;
                tb_serverIP.Enabled             = cb_EmailNotification.Checked;
                tb_loginName.Enabled            = cb_EmailNotification.Checked;
                tb_password.Enabled             = cb_EmailNotification.Checked;
                tb_senderEmailadress.Enabled    = cb_EmailNotification.Checked;
                btn_SendTestMail.Enabled        = cb_EmailNotification.Checked;
            }  


            /// <summary>
            /// Called from the constructor before Initialize. Every caption here replaces the
            /// German designer text, so visible labels come from the resource strings.
            /// </summary>
            void SetCaptions()
            {
                    Text                                =   ResX.Cap_AutoTaskFrmTitle;      
                    lbl_SicherungsaufgabePlanen.Text    =   ResX.Cap_SicherungsaufgabePlanen;
                //aufgabe einrichten gui
                    lbl_Ausführungsintervall.Text       =   ResX.Cap_Ausführungsintervall;
                    rbDaily.Text                        =   ResX.Cap_rbDaily;
                    rbWeekly.Text                       =   ResX.Cap_rbWeekly;
                    rbMonthly.Text                      =   ResX.Cap_rbMonthly;
                    lbl_erstmaligerStart.Text           =   ResX.Cap_lbl_erstmaligerStart;
                    lbl_InfoUserAccountUsage.Text       =   ResX.Cap_lbl_InfoUserAccountUsage;
                    lbl_UserAccount.Text                =   ResX.Cap_lbl_UserAccount;
                    lbl_UserAccountPassword.Text        =   ResX.Cap_lbl_UserAccountPassword;
                    lbl_AufgabeErzeugtInfo.Text         =   ResX.Cap_lbl_AufgabeErzeugtInfo;
                    btn_CreateBackupTask.Text           =   ResX.Cap_btn_CreateBackupTask;
                    btn_OpenTaskplaner.Text             =   ResX.Cap_btn_OpenTaskplaner;
                //email einrichten gui
                    lbl_EmailBenachrichtigung.Text      =   ResX.Cap_lbl_EmailBenachrichtigung;
                    cb_EmailNotification.Text           =   ResX.Cap_cb_EmailNotification;
                    lbl_reciverEmailadress.Text         =   ResX.Cap_lbl_reciverEmailadress;
                    lbl_smtpserver.Text                 =   ResX.Cap_lbl_smtpserver;
                    lbl_serveripName.Text               =   ResX.Cap_lbl_serveripName;
                    lbl_loginname.Text                  =   ResX.Cap_lbl_loginname;
                    lbl_password.Text                   =   ResX.Cap_lbl_password;
                    lbl_senderEmailadress.Text          =   ResX.Cap_lbl_senderEmailadress;
                    btn_SendTestMail.Text               =   ResX.Cap_btn_SendTestMail;
                // sicherungsgenerationen
                    lbl_SicherungsGenerationen.Text     =   ResX.Cap_lbl_SicherungsGenerationen;
                    lbl_AnzahlSicherungsgenerationen.Text =   ResX.Cap_lbl_AnzahlSicherungsgenerationen;
                // main button
                    btn_Ok.Text                         =   ResX.Cap_BtnOK;
                    btn_cancel.Text                     =   ResX.Cap_btnCancel;
            }
        #endregion
    }
}
