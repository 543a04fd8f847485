/*
 * Drives the backup tool's MainForm and RestoreDetailsDialog against zip archives written into a
 * fresh temporary folder, calling the forms' private handlers and reading their private controls
 * by reflection. Each test instance creates its own work folder with backups and install
 * subfolders and makes it the current directory; Dispose restores the previous directory and
 * deletes the folder. The current directory and PATH are shared by the whole process, and the
 * class belongs to the BackupTool collection, whose tests xUnit does not run in parallel with each
 * other.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using XPhoneServerBackup.contracts;
using XPhoneServerBackup.Model;
using XPhoneServerBackup.View;
using Xunit;

namespace Tests.Backup
{
    /// <summary>
    /// The main window's backup list: browsing, details, deleting and choosing the folder, through the window's own
    /// handlers as its controls call them.
    /// </summary>
    [Collection("BackupTool")]
    public class BackupBrowseTests : IDisposable
    {
        private readonly string m_previousDirectory = Environment.CurrentDirectory;
        private readonly string m_workDir = Path.Combine(Path.GetTempPath(), "backup-browse-" + Guid.NewGuid().ToString("N"));
        private readonly string m_backupDir;
        private readonly string m_installDir;

        public BackupBrowseTests()
        {
            m_backupDir = Path.Combine(m_workDir, "backups");
            // The install path ends in a separator because files in it are addressed by plain
            // concatenation, as in m_installDir + "Atlas.xml".
            m_installDir = Path.Combine(m_workDir, "install") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(m_backupDir);
            Directory.CreateDirectory(m_installDir);
            Environment.CurrentDirectory = m_workDir;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = m_previousDirectory;
            // An IOException while deleting is swallowed, so a file still held open does not fail
            // the test.
            try { Directory.Delete(m_workDir, true); } catch (IOException) { }
        }

        private void WriteArchive(string a_name, string a_comment)
        {
            using (ZipArchive zip = ZipFile.Open(Path.Combine(m_backupDir, a_name), ZipArchiveMode.Create))
            {
                // ArchiveInfo.xml holds the status and comment the window shows; the two empty
                // entries give the details dialog files to compare with the installation.
                using (var writer = new StreamWriter(zip.CreateEntry("ArchiveInfo.xml").Open()))
                    writer.Write($"<XPhoneBackupInfo><CreationDateTime>14.12.2026</CreationDateTime><Status>successful</Status><Comment>{a_comment}</Comment></XPhoneBackupInfo>");
                zip.CreateEntry("Atlas.xml");
                zip.CreateEntry(@"Webconfiguration\web.config");
            }
        }

        private MainForm OpenWindow(BackupConfig a_config = null)
        {
            BackupConfig config = a_config ?? new BackupConfig { BackupDir = m_backupDir, WorkingDirectory = Path.Combine(m_workDir, "tmp"), InstallDir = m_installDir };
            var form = new MainForm();
            // _config is private, so it is set by reflection before FillBackupList reads it.
            typeof(MainForm).GetField("_config", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, config);
            form.FillBackupList();
            return form;
        }

        /// <summary>
        /// Reads a private instance field by name, used here for designer controls; a wrong name
        /// makes GetField return null, and the call then throws.
        /// </summary>
        private static T Field<T>(object a_form, string a_name) =>
            (T)a_form.GetType().GetField(a_name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(a_form);

        [Fact]
        public void TheListShowsTheNewestArchiveFirstWithItsInfoAndItsDetailsMarkFilesMissingFromTheInstallation()
        {
            WriteArchive("older.zip", "first");
            // Waits over a second so the second archive is clearly newer than the first.
            Thread.Sleep(1100);
            WriteArchive("newer.zip", "second");
            // A file that is not an archive must not appear in the list.
            File.WriteAllText(Path.Combine(m_backupDir, "notes.txt"), "not an archive");
            // Only Atlas.xml exists in the installation, so web.config is the file the details
            // dialog must mark as missing.
            File.WriteAllText(m_installDir + "Atlas.xml", "<configuration/>");

            using (MainForm form = OpenWindow())
            {
                Assert.Equal(new object[] { "newer.zip", "older.zip" }, Field<ListBox>(form, "lb_Backuplist").Items.Cast<object>().ToArray());
                // The info labels show the comment and status of the newest archive, which is
                // listed first.
                Assert.Equal("second", Field<Label>(form, "lbl_ArchiveInfo_Comment_value").Text);
                Assert.Equal("successful", Field<Label>(form, "lbl_ArchiveInfo_Status_value").Text);
            }

            // The dialog opens the archive by name from BackupDir and compares its entries with
            // InstallDir.
            using (var details = new RestoreDetailsDialog("newer.zip", new BackupConfig { BackupDir = m_backupDir, InstallDir = m_installDir, DatabaseAnalyticsRaw = "XPSTATSRaw" }))
            {
                TreeNode root = Field<TreeView>(details, "m_tvFiles2Restore").Nodes[0];
                TreeNode webFolder = root.Nodes.Cast<TreeNode>().Single(n => n.Text == "Webconfiguration");
                Assert.Equal("web.config", webFolder.Nodes[0].Text);
                // Red marks an archive file missing from the installation; Atlas.xml exists there
                // and is not red.
                Assert.Equal(System.Drawing.Color.Red, webFolder.Nodes[0].ForeColor);
                Assert.NotEqual(System.Drawing.Color.Red, root.Nodes.Cast<TreeNode>().Single(n => n.Text == "Atlas.xml").ForeColor);
            }
        }

        [Fact]
        public void DeletingTheSelectedBackupRemovesItsFileOnlyAfterConfirmation()
        {
            WriteArchive("keep-or-delete.zip", "x");
            using (MainForm form = OpenWindow())
            {
                // The click handler is private and is called with a null sender, since no button
                // is clicked.
                MethodInfo delete = typeof(MainForm).GetMethod("btn_DeleteBackup_Click", BindingFlags.Instance | BindingFlags.NonPublic);
                // With MessageBoxAnswerer given DialogResult.No the file must stay, and with Yes
                // it must be gone.
                using (new MessageBoxAnswerer(DialogResult.No))
                    delete.Invoke(form, new object[] { null, EventArgs.Empty });
                Assert.True(File.Exists(Path.Combine(m_backupDir, "keep-or-delete.zip")));

                using (new MessageBoxAnswerer(DialogResult.Yes))
                    delete.Invoke(form, new object[] { null, EventArgs.Empty });
                Assert.False(File.Exists(Path.Combine(m_backupDir, "keep-or-delete.zip")));
            }
        }

        [Fact]
        public void TheLogFolderLinkHandsTheFolderToTheDesktopsOpener()
        {
            string bin = Path.Combine(m_workDir, "bin");
            Directory.CreateDirectory(bin);
            string opened = Path.Combine(m_workDir, "opened");
            // A shell script named xdg-open, placed at the front of PATH, writes its first
            // argument to the opened file, so the test can read which folder the form handed to
            // the opener without opening it.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                // LogDir is relative, and the assertion expects it resolved against the current
                // directory, the work folder.
                using (MainForm form = OpenWindow(new BackupConfig { BackupDir = m_backupDir, LogDir = "logs" }))
                    typeof(MainForm).GetMethod("llbl_OpenLogDir_LinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, null });
                // The script runs as its own process, so the file is polled for up to about 5
                // seconds: 50 tries, 100 ms apart.
                for (int i = 0; i < 50 && !File.Exists(opened); i++)
                    Thread.Sleep(100);
                Assert.Equal(Path.Combine(m_workDir, "logs"), File.ReadAllText(opened).Trim());
            }
            finally
            {
                // PATH is restored even when the test fails, since it is shared by the whole
                // process.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void AFolderTypedIntoTheBackupFolderBoxIsSavedToTheConfiguration()
        {
            // A real model creates and stores the default configuration, so the check below reads
            // what was actually saved.
            IBackupModel model = BackupModelFactory.Create();
            model.OutLog += (a_message, a_mode) => { };
            model.OutError += a_message => { };
            model.Initialize();
            model.CreateDefaultConfig("job.log");
            string otherDir = Path.Combine(m_workDir, "other-backups");
            Directory.CreateDirectory(otherDir);

            using (MainForm form = OpenWindow(model.ReadConfig().Config))
            {
                // The folder reaches the stored configuration only if leaving the box raises
                // OutSettingsConfirmed, which is wired here to WriteConfig.
                form.OutSettingsConfirmed += model.WriteConfig;
                Field<TextBox>(form, "txt_BackupDir").Text = otherDir;
                // Calling the Leave handler stands for focus leaving the box; the check after the
                // form is disposed reads the configuration afresh from the model.
                typeof(MainForm).GetMethod("txt_BackupDir_Leave", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
            }

            Assert.Equal(otherDir, model.ReadConfig().Config.BackupDir);
        }
    }
}
