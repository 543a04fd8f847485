/*
 * Implements a dialog for editing the SQL backup share paths held in a shared BackupConfig,
 * checking them with a trial backup before they can be saved. The constructor fills captions and
 * text boxes and hides the local-path row when both configured paths match. The Test button writes
 * the entered paths into the config, runs SQLHelper.PrepareSaveDatabase, removes the working
 * directory, and then enables saving or restores the earlier paths. Saving is possible only after
 * a successful test with no later edit; it raises OutSettingsSaved with the same config object.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using XPhoneServerBackup.contracts;
using XPhoneServerBackup.Model;

namespace XPhoneServerBackup.View
{
    public class FormRemoteSQLServer : Form
    {
        /// <summary>
        /// These events are called with Invoke and no null check, so the owner must subscribe to
        /// all three before the user can test or save.
        /// </summary>
        public event Action<string> OutErrorLog;
        public event Action<string, enLogMode> OutLog;
        public event Action<BackupConfig> OutSettingsSaved;
        private BackupConfig _config;
        /// <summary>
        /// Set once at construction; it decides whether the local path comes from its own text box
        /// or copies the remote one.
        /// </summary>
        private bool m_isDifferentSharePaths = false;
        private string m_prevShareRemote = string.Empty;
        private string m_prevShareLocal = string.Empty;
        private IContainer components = null;
        private TextBox tb_RemotePath;
        private TextBox tb_LocalPath;
        private Label lbl_RemotePath;
        private Label lbl_LocalPath;
        private Button btn_Test;
        private Button btn_SaveAndClose;

        private Label lbl_Headline;
        private Button btn_Close;

        public FormRemoteSQLServer(BackupConfig a_config)
        {
            InitializeComponent();
            _config = a_config;
            ShowCaptions();
            ShowValues();
            ShowOrHideSecondSharePath();
        }

        private void ShowOrHideSecondSharePath()
        {
            // The comparison ignores case, so "\\Srv\Backup" and "\\SRV\backup" count as the same
            // share and the local row is hidden.
            m_isDifferentSharePaths = _config.SQLBackupShareLocal.ToLower() != _config.SQLBackupShareRemote.ToLower();

            if (m_isDifferentSharePaths == true)
            {
                return;
            }
            lbl_LocalPath.Hide();
            tb_LocalPath.Hide();
            // Shrinks the dialog by 25 pixels to close the gap left by the hidden local-path row.
            Height -= 25;
        }

        private void ShowValues()
        {
            tb_LocalPath.Text = _config.SQLBackupShareLocal;
            tb_RemotePath.Text = _config.SQLBackupShareRemote;
        }

        private void ShowCaptions()
        {
            // Saving starts disabled; filling the text boxes in ShowValues also disables it
            // through the TextChanged handlers.
            btn_SaveAndClose.Enabled = false;
            btn_Close.Text = ResX.Cap_btnCancel;
            btn_SaveAndClose.Text = ResX.Cap_btn_SaveAndClose;
            btn_Test.Text = ResX.Cap_btn_Test;
            lbl_Headline.Text = ResX.Cap_lbl_SQLHeadline;
            lbl_LocalPath.Text = ResX.Cap_lbl_SQLLocalPath;
            lbl_RemotePath.Text = ResX.Cap_lbl_SQLRemotePath;
            Text = ResX.Cap_FormRemoteSQLServerCaption;
        }

        private void btn_Test_Click(object sender, EventArgs e)
        {
            // Starts as true, so an exception swallowed by the empty catch is reported as a failed
            // test.
            var l_error = true;
            Enabled = false;
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                // Snapshot of the config before it is overwritten, for TestFailed to put back.
                m_prevShareRemote = _config.SQLBackupShareRemote;
                m_prevShareLocal = _config.SQLBackupShareLocal;
                if (m_isDifferentSharePaths == true)
                {
                    _config.SQLBackupShareRemote = tb_RemotePath.Text;
                    _config.SQLBackupShareLocal = tb_LocalPath.Text;
                }
                else
                {
                    _config.SQLBackupShareRemote = tb_RemotePath.Text;
                    // With a single visible box, the remote path is used for both settings.
                    _config.SQLBackupShareLocal = tb_RemotePath.Text;
                }
                OutLog.Invoke($"Start testing backup on a shared folder.Remotepath: {_config.SQLBackupShareRemote}  LocalPath: {_config.SQLBackupShareLocal}", enLogMode.Log);
                Directory.CreateDirectory(_config.WorkingDirectory_DataDir);
                var sql = new SQLHelper();
                // Forwards SQLHelper messages to this form's own listeners.
                sql.OutErrorLog += x =>
                {
                    OutErrorLog.Invoke(x);
                };
                sql.OutLog += (x, y) =>
                {
                    OutLog.Invoke(x, y);
                };

                // PrepareSaveDatabase returns true on success, so the result is inverted into the
                // error flag.
                l_error = !sql.PrepareSaveDatabase(_config, false);

            }
            catch
            {
            }
            finally
            {
                try
                {
                    // The working directory is removed after each test, whether it passed or
                    // failed.
                    if (Directory.Exists(_config.WorkingDirectory) == true)
                    {
                        ATBackup.ClearFolder(_config.WorkingDirectory);
                        Directory.Delete(Path.Combine(_config.WorkingDirectory), true);
                    }

                    if (l_error == true)
                    {
                        TestFailed();
                    }
                    else
                    {
                        TestSucceded();
                    }
                    OutLog.Invoke($"Shared folder test ends here", enLogMode.Log);
                }
                catch
                {
                }
                finally
                {
                    Enabled = true;
                    Cursor.Current = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// On success the tested paths stay in the config, and this is the only place that enables
        /// saving.
        /// </summary>
        private void TestSucceded()
        {
            btn_SaveAndClose.Enabled = true;
            MessageBox.Show("Test " + ResX.Cap_Successfull);
        }

        private void TestFailed()
        {
            // A failed test puts back the paths the shared config held before the test ran.
            _config.SQLBackupShareLocal = m_prevShareLocal;
            _config.SQLBackupShareRemote = m_prevShareRemote;
            MessageBox.Show("Test " + ResX.Cap_Failed);
            btn_SaveAndClose.Enabled = false;
        }

        private void btn_SaveAndClose_Click(object sender, EventArgs e)
        {
            // Rewrites the paths from the text boxes using the same mapping as the test.
            if (m_isDifferentSharePaths == true)
            {
                _config.SQLBackupShareRemote = tb_RemotePath.Text;
                _config.SQLBackupShareLocal = tb_LocalPath.Text;
            }
            else
            {
                _config.SQLBackupShareRemote = tb_RemotePath.Text;
                _config.SQLBackupShareLocal = tb_RemotePath.Text;
            }
            OutSettingsSaved.Invoke(_config);
            Close();
            DialogResult = DialogResult.OK;
        }

        private void btn_Close_Click(object sender, EventArgs e)
        {
            Close();
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Any edit makes the tested paths stale, so saving stays blocked until the next successful
        /// test.
        /// </summary>
        private void tb_RemotePath_TextChanged(object sender, EventArgs e)
        {
            btn_SaveAndClose.Enabled = false;
        }

        private void tb_LocalPath_TextChanged(object sender, EventArgs e)
        {
            btn_SaveAndClose.Enabled = false;
        }

        #region Von Windows generierter Code

        /// <summary>
        /// Die designerseitig gemanagten Bestandteile bereinigen
        /// </summary>
        /// <param name="disposing">sind verwaltete Ressourcen zu bereinigen; andernfalls false</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The German captions set here are replaced by ShowCaptions right after this runs.
        /// </summary>
        private void InitializeComponent()
        {
            this.tb_RemotePath = new System.Windows.Forms.TextBox();
            this.tb_LocalPath = new System.Windows.Forms.TextBox();
            this.lbl_RemotePath = new System.Windows.Forms.Label();
            this.lbl_LocalPath = new System.Windows.Forms.Label();
            this.btn_Test = new System.Windows.Forms.Button();
            this.btn_SaveAndClose = new System.Windows.Forms.Button();
            this.lbl_Headline = new System.Windows.Forms.Label();
            this.btn_Close = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // tb_RemotePath
            // 
            this.tb_RemotePath.Location = new System.Drawing.Point(164, 80);
            this.tb_RemotePath.Name = "tb_RemotePath";
            this.tb_RemotePath.Size = new System.Drawing.Size(315, 20);
            this.tb_RemotePath.TabIndex = 0;
            this.tb_RemotePath.TextChanged += new System.EventHandler(this.tb_RemotePath_TextChanged);
            // 
            // tb_LocalPath
            // 
            this.tb_LocalPath.Location = new System.Drawing.Point(164, 106);
            this.tb_LocalPath.Name = "tb_LocalPath";
            this.tb_LocalPath.Size = new System.Drawing.Size(315, 20);
            this.tb_LocalPath.TabIndex = 1;
            this.tb_LocalPath.TextChanged += new System.EventHandler(this.tb_LocalPath_TextChanged);
            // 
            // lbl_RemotePath
            // 
            this.lbl_RemotePath.AutoSize = true;
            this.lbl_RemotePath.Location = new System.Drawing.Point(12, 83);
            this.lbl_RemotePath.Name = "lbl_RemotePath";
            this.lbl_RemotePath.Size = new System.Drawing.Size(108, 13);
            this.lbl_RemotePath.TabIndex = 2;
            this.lbl_RemotePath.Text = "UNC Pfad zum Share";
            // 
            // lbl_LocalPath
            // 
            this.lbl_LocalPath.AutoSize = true;
            this.lbl_LocalPath.Location = new System.Drawing.Point(12, 109);
            this.lbl_LocalPath.Name = "lbl_LocalPath";
            this.lbl_LocalPath.Size = new System.Drawing.Size(143, 13);
            this.lbl_LocalPath.TabIndex = 3;
            this.lbl_LocalPath.Text = "Lokaler Pfad auf SQL-Server";
            // 
            // btn_Test
            // 
            this.btn_Test.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btn_Test.Location = new System.Drawing.Point(15, 135);
            this.btn_Test.Name = "btn_Test";
            this.btn_Test.Size = new System.Drawing.Size(75, 23);
            this.btn_Test.TabIndex = 4;
            this.btn_Test.Text = "Testen";
            this.btn_Test.UseVisualStyleBackColor = true;
            this.btn_Test.Click += new System.EventHandler(this.btn_Test_Click);
            // 
            // btn_SaveAndClose
            // 
            this.btn_SaveAndClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btn_SaveAndClose.Location = new System.Drawing.Point(96, 135);
            this.btn_SaveAndClose.Name = "btn_SaveAndClose";
            this.btn_SaveAndClose.Size = new System.Drawing.Size(148, 23);
            this.btn_SaveAndClose.TabIndex = 5;
            this.btn_SaveAndClose.Text = "Speichern und Schließen";
            this.btn_SaveAndClose.UseVisualStyleBackColor = true;
            this.btn_SaveAndClose.Click += new System.EventHandler(this.btn_SaveAndClose_Click);
            // 
            // lbl_Headline
            // 
            this.lbl_Headline.Location = new System.Drawing.Point(15, 13);
            this.lbl_Headline.Name = "lbl_Headline";
            this.lbl_Headline.Size = new System.Drawing.Size(462, 64);
            this.lbl_Headline.TabIndex = 6;
            this.lbl_Headline.Text = "Konfigurieren...";
            // 
            // btn_Close
            // 
            this.btn_Close.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btn_Close.Location = new System.Drawing.Point(250, 135);
            this.btn_Close.Name = "btn_Close";
            this.btn_Close.Size = new System.Drawing.Size(75, 23);
            this.btn_Close.TabIndex = 7;
            this.btn_Close.Text = "Abbrechen";
            this.btn_Close.UseVisualStyleBackColor = true;
            this.btn_Close.Click += new System.EventHandler(this.btn_Close_Click);
            // 
            // FormRemoteSQLServer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(489, 170);
            this.Controls.Add(this.btn_Close);
            this.Controls.Add(this.lbl_Headline);
            this.Controls.Add(this.btn_SaveAndClose);
            this.Controls.Add(this.btn_Test);
            this.Controls.Add(this.lbl_LocalPath);
            this.Controls.Add(this.lbl_RemotePath);
            this.Controls.Add(this.tb_LocalPath);
            this.Controls.Add(this.tb_RemotePath);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormRemoteSQLServer";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SQL-Server Konfiguration";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion Von Windows generierter Code
    }
}
