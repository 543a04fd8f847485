/*
 * Tests the automatic backup's settings dialog by setting its private controls through reflection
 * and invoking its private click handlers. The scheduler is redirected through TASK_SCHEDULER_FILE
 * to a tasks.xml in a per-instance temp folder. The second test takes the saved mail settings on
 * into the model's report mail, which an SmtpSink receives.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CALBEREL.Atlas.Cryptography;
using Microsoft.Win32.TaskScheduler;
using XPhoneServerBackup.contracts;
using XPhoneServerBackup.Model;
using XPhoneServerBackup.View;
using Xunit;

namespace Tests.Backup
{
    /// <summary>
    /// The automatic backup's settings dialog (AutoTaskFrm) and the mail it leads to, driven through the dialog's own
    /// handlers as its buttons call them.
    /// </summary>
    [Collection("BackupTool")]
    public class BackupSettingsTests : IDisposable
    {
        private readonly string m_previousDirectory = Environment.CurrentDirectory;
        private readonly string m_workDir = Path.Combine(Path.GetTempPath(), "backup-settings-" + Guid.NewGuid().ToString("N"));

        public BackupSettingsTests()
        {
            Directory.CreateDirectory(m_workDir);
            Environment.CurrentDirectory = m_workDir;
            Environment.SetEnvironmentVariable("TASK_SCHEDULER_FILE", Path.Combine(m_workDir, "tasks.xml"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TASK_SCHEDULER_FILE", null);
            Environment.CurrentDirectory = m_previousDirectory;
            try { Directory.Delete(m_workDir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Reads a private instance field of the form by name.
        /// </summary>
        private static T Field<T>(object a_form, string a_name) =>
            (T)a_form.GetType().GetField(a_name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(a_form);

        /// <summary>
        /// Calls a private handler with a null sender and empty arguments.
        /// </summary>
        private static void Click(object a_form, string a_handler) =>
            a_form.GetType().GetMethod(a_handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(a_form, new object[] { null, EventArgs.Empty });

        [Fact]
        public void CreatingAWeeklyTaskRegistersTheBackupRunAndLocksTheTaskControls()
        {
            using (var form = new AutoTaskFrm(new BackupConfig()))
            {
                var errors = new System.Collections.Generic.List<string>();
                form.OutErrorLog += errors.Add;
                // Initialize runs before any control is read or set.
                form.Initialize();
                Assert.True(Field<Button>(form, "btn_CreateBackupTask").Enabled);
                Field<RadioButton>(form, "rbWeekly").Checked = true;
                // This date falls on a Wednesday, the day the weekly trigger is expected to take.
                Field<DateTimePicker>(form, "dtpActivationDateTime").Value = new DateTime(2030, 1, 2, 3, 0, 0);
                Field<TextBox>(form, "tb_Username").Text = "backupuser";
                Field<TextBox>(form, "tb_Userpassword").Text = "pw";

                Click(form, "btn_CreateBackupTask_Click");

                // true searches subfolders as well as the root for the task.
                Task task = new TaskService().FindTask("XPhone Connect Server Backup", true);
                Assert.Equal(TaskTriggerType.Weekly, task.Definition.Triggers[0].TriggerType);
                Assert.True(task.Definition.Triggers[0].Enabled);
                Assert.Equal(DaysOfTheWeek.Wednesday, ((WeeklyTrigger)task.Definition.Triggers[0]).DaysOfWeek);
                var action = (ExecAction)task.Definition.Actions[0];
                Assert.Equal("/backup", action.Arguments);
                Assert.Equal("backupuser", task.Definition.Principal.ToString());
                // After creation the create button is locked and the password box shows only a
                // mask.
                Assert.False(Field<Button>(form, "btn_CreateBackupTask").Enabled);
                Assert.Equal("********", Field<TextBox>(form, "tb_Userpassword").Text);
                Assert.Empty(errors);
            }
        }

        [Fact]
        public void MailSettingsAreSavedWithTheirPasswordEncryptedAndTheReportMailCarriesTheJobLog()
        {
            BackupConfig saved = null;
            using (var form = new AutoTaskFrm(new BackupConfig { NumberOfBackups = "3" }))
            {
                form.Initialize();
                // Subscribed before the Ok click so the saved config is captured.
                form.OutSettingsSaved += a_config => saved = a_config;
                Field<TextBox>(form, "tb_serverIP").Text = "127.0.0.1";
                Field<TextBox>(form, "tb_loginName").Text = "mailer";
                Field<TextBox>(form, "tb_password").Text = "s3cret";
                Field<TextBox>(form, "tb_senderEmailadress").Text = "backup@example.org";
                Field<TextBox>(form, "tb_reciverEmailadress").Text = "admin@example.org";
                Click(form, "btn_Ok_Click");
            }
            // The saved password differs from the typed one and decrypts back to it with a new
            // ATKey.
            Assert.NotEqual("s3cret", saved.EmailNotification.SMTPPassword);
            Assert.Equal("s3cret", ATCryptographyBaseServices.Decrypt2String(saved.EmailNotification.SMTPPassword, new ATKey()));

            string jobLog = Path.Combine(m_workDir, "job.log");
            File.WriteAllText(jobLog, "backup job log line");
            IBackupModel model = BackupModelFactory.Create();
            model.OutLog += (a_message, a_mode) => { };
            model.OutError += a_message => { };
            model.Initialize();
            using (var sink = new SmtpSink(25))
            {
                model.SendEmailNotification("Automatic", saved.EmailNotification, true, jobLog);
                Assert.True(sink.Received.Wait(TimeSpan.FromSeconds(20)));
                string mail = sink.Received.Result;
                Assert.Contains("To: admin@example.org", mail);
                Assert.Contains("job.log", mail);
                // The attachment is base64; 16 characters encode exactly the first 12 bytes, and
                // line breaks are removed from the mail before the search.
                Assert.Contains(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("backup job log line")).Substring(0, 16), mail.Replace("\r\n", ""));
            }
        }
    }
}
