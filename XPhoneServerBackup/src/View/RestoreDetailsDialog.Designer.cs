namespace XPhoneServerBackup.View
{
    partial class RestoreDetailsDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_tvFiles2Restore = new System.Windows.Forms.TreeView();
            this.lbl_BackupContent = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // m_tvFiles2Restore
            // 
            this.m_tvFiles2Restore.Location = new System.Drawing.Point(12, 33);
            this.m_tvFiles2Restore.Name = "m_tvFiles2Restore";
            this.m_tvFiles2Restore.Size = new System.Drawing.Size(500, 401);
            this.m_tvFiles2Restore.TabIndex = 0;
            // 
            // lbl_BackupContent
            // 
            this.lbl_BackupContent.Location = new System.Drawing.Point(12, 9);
            this.lbl_BackupContent.Name = "lbl_BackupContent";
            this.lbl_BackupContent.Size = new System.Drawing.Size(500, 21);
            this.lbl_BackupContent.TabIndex = 2;
            this.lbl_BackupContent.Text = "Inhalt des Sicherung ";
            // 
            // RestoreDetailsDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(524, 445);
            this.Controls.Add(this.lbl_BackupContent);
            this.Controls.Add(this.m_tvFiles2Restore);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RestoreDetailsDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TreeView m_tvFiles2Restore;
        private System.Windows.Forms.Label lbl_BackupContent;
    }
}
