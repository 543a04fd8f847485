namespace XPhoneServerBackup.View
{
    partial class AutoTaskFrm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.lbl_Ausführungsintervall = new System.Windows.Forms.Label();
            this.lbl_UserAccountPassword = new System.Windows.Forms.Label();
            this.lbl_UserAccount = new System.Windows.Forms.Label();
            this.tb_Userpassword = new System.Windows.Forms.TextBox();
            this.tb_Username = new System.Windows.Forms.TextBox();
            this.lbl_InfoUserAccountUsage = new System.Windows.Forms.Label();
            this.lbl_AufgabeErzeugtInfo = new System.Windows.Forms.Label();
            this.dtpActivationDateTime = new System.Windows.Forms.DateTimePicker();
            this.lbl_erstmaligerStart = new System.Windows.Forms.Label();
            this.rbMonthly = new System.Windows.Forms.RadioButton();
            this.rbWeekly = new System.Windows.Forms.RadioButton();
            this.btn_OpenTaskplaner = new System.Windows.Forms.Button();
            this.rbDaily = new System.Windows.Forms.RadioButton();
            this.btn_CreateBackupTask = new System.Windows.Forms.Button();
            this.btn_SendTestMail = new System.Windows.Forms.Button();
            this.tb_senderEmailadress = new System.Windows.Forms.TextBox();
            this.tb_password = new System.Windows.Forms.TextBox();
            this.tb_loginName = new System.Windows.Forms.TextBox();
            this.tb_serverIP = new System.Windows.Forms.TextBox();
            this.tb_reciverEmailadress = new System.Windows.Forms.TextBox();
            this.lbl_senderEmailadress = new System.Windows.Forms.Label();
            this.lbl_password = new System.Windows.Forms.Label();
            this.lbl_loginname = new System.Windows.Forms.Label();
            this.lbl_serveripName = new System.Windows.Forms.Label();
            this.lbl_smtpserver = new System.Windows.Forms.Label();
            this.lbl_reciverEmailadress = new System.Windows.Forms.Label();
            this.cb_EmailNotification = new System.Windows.Forms.CheckBox();
            this.btn_cancel = new System.Windows.Forms.Button();
            this.btn_Ok = new System.Windows.Forms.Button();
            this.nud_Sicherungsgenerationen = new System.Windows.Forms.NumericUpDown();
            this.lbl_AnzahlSicherungsgenerationen = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.lbl_EmailBenachrichtigung = new System.Windows.Forms.Label();
            this.lbl_SicherungsGenerationen = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.lbl_SicherungsaufgabePlanen = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.nud_Sicherungsgenerationen)).BeginInit();
            this.SuspendLayout();
            // 
            // lbl_Ausführungsintervall
            // 
            this.lbl_Ausführungsintervall.AutoSize = true;
            this.lbl_Ausführungsintervall.Location = new System.Drawing.Point(28, 28);
            this.lbl_Ausführungsintervall.Name = "lbl_Ausführungsintervall";
            this.lbl_Ausführungsintervall.Size = new System.Drawing.Size(105, 13);
            this.lbl_Ausführungsintervall.TabIndex = 38;
            this.lbl_Ausführungsintervall.Text = "Ausführungsintervall:";
            // 
            // lbl_UserAccountPassword
            // 
            this.lbl_UserAccountPassword.AutoSize = true;
            this.lbl_UserAccountPassword.Location = new System.Drawing.Point(28, 166);
            this.lbl_UserAccountPassword.Name = "lbl_UserAccountPassword";
            this.lbl_UserAccountPassword.Size = new System.Drawing.Size(94, 13);
            this.lbl_UserAccountPassword.TabIndex = 37;
            this.lbl_UserAccountPassword.Text = "Benutzerpasswort:";
            // 
            // lbl_UserAccount
            // 
            this.lbl_UserAccount.AutoSize = true;
            this.lbl_UserAccount.Location = new System.Drawing.Point(28, 142);
            this.lbl_UserAccount.Name = "lbl_UserAccount";
            this.lbl_UserAccount.Size = new System.Drawing.Size(151, 13);
            this.lbl_UserAccount.TabIndex = 36;
            this.lbl_UserAccount.Text = "Benutzerkonto: (Domain\\User)";
            // 
            // tb_Userpassword
            // 
            this.tb_Userpassword.Location = new System.Drawing.Point(225, 166);
            this.tb_Userpassword.Name = "tb_Userpassword";
            this.tb_Userpassword.PasswordChar = '*';
            this.tb_Userpassword.Size = new System.Drawing.Size(204, 20);
            this.tb_Userpassword.TabIndex = 35;
            // 
            // tb_Username
            // 
            this.tb_Username.Location = new System.Drawing.Point(225, 140);
            this.tb_Username.Name = "tb_Username";
            this.tb_Username.Size = new System.Drawing.Size(204, 20);
            this.tb_Username.TabIndex = 34;
            // 
            // lbl_InfoUserAccountUsage
            // 
            this.lbl_InfoUserAccountUsage.Location = new System.Drawing.Point(225, 110);
            this.lbl_InfoUserAccountUsage.Name = "lbl_InfoUserAccountUsage";
            this.lbl_InfoUserAccountUsage.Size = new System.Drawing.Size(208, 28);
            this.lbl_InfoUserAccountUsage.TabIndex = 33;
            this.lbl_InfoUserAccountUsage.Text = "Beim Ausführen der Aufgabe folgendes Benutzerkonto benutzen:";
            // 
            // lbl_AufgabeErzeugtInfo
            // 
            this.lbl_AufgabeErzeugtInfo.Location = new System.Drawing.Point(28, 203);
            this.lbl_AufgabeErzeugtInfo.Name = "lbl_AufgabeErzeugtInfo";
            this.lbl_AufgabeErzeugtInfo.Size = new System.Drawing.Size(235, 57);
            this.lbl_AufgabeErzeugtInfo.TabIndex = 32;
            this.lbl_AufgabeErzeugtInfo.Text = "Die Aufgabe wurde bereits erzeugt. Klicken Sie auf Aufgabenplaner starten, um die Aufgabe im Windows Taskplaner zu bearbeiten.";
            this.lbl_AufgabeErzeugtInfo.Visible = false;
            // 
            // dtpActivationDateTime
            // 
            this.dtpActivationDateTime.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpActivationDateTime.Location = new System.Drawing.Point(225, 47);
            this.dtpActivationDateTime.Name = "dtpActivationDateTime";
            this.dtpActivationDateTime.Size = new System.Drawing.Size(204, 20);
            this.dtpActivationDateTime.TabIndex = 30;
            // 
            // lbl_erstmaligerStart
            // 
            this.lbl_erstmaligerStart.AutoSize = true;
            this.lbl_erstmaligerStart.Location = new System.Drawing.Point(225, 28);
            this.lbl_erstmaligerStart.Name = "lbl_erstmaligerStart";
            this.lbl_erstmaligerStart.Size = new System.Drawing.Size(86, 13);
            this.lbl_erstmaligerStart.TabIndex = 31;
            this.lbl_erstmaligerStart.Text = "Erstmaliger Start:";
            // 
            // rbMonthly
            // 
            this.rbMonthly.AutoSize = true;
            this.rbMonthly.Location = new System.Drawing.Point(31, 93);
            this.rbMonthly.Name = "rbMonthly";
            this.rbMonthly.Size = new System.Drawing.Size(71, 17);
            this.rbMonthly.TabIndex = 29;
            this.rbMonthly.TabStop = true;
            this.rbMonthly.Text = "Monatlich";
            this.rbMonthly.UseVisualStyleBackColor = true;
            // 
            // rbWeekly
            // 
            this.rbWeekly.AutoSize = true;
            this.rbWeekly.Location = new System.Drawing.Point(31, 71);
            this.rbWeekly.Name = "rbWeekly";
            this.rbWeekly.Size = new System.Drawing.Size(85, 17);
            this.rbWeekly.TabIndex = 28;
            this.rbWeekly.TabStop = true;
            this.rbWeekly.Text = "Wöchentlich";
            this.rbWeekly.UseVisualStyleBackColor = true;
            // 
            // btn_OpenTaskplaner
            // 
            this.btn_OpenTaskplaner.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btn_OpenTaskplaner.Location = new System.Drawing.Point(287, 232);
            this.btn_OpenTaskplaner.Name = "btn_OpenTaskplaner";
            this.btn_OpenTaskplaner.Size = new System.Drawing.Size(142, 23);
            this.btn_OpenTaskplaner.TabIndex = 26;
            this.btn_OpenTaskplaner.Text = "Aufgabenplaner starten";
            this.btn_OpenTaskplaner.UseVisualStyleBackColor = true;
            this.btn_OpenTaskplaner.Click += new System.EventHandler(this.btn_OpenTaskplaner_Click);
            // 
            // rbDaily
            // 
            this.rbDaily.AutoSize = true;
            this.rbDaily.Location = new System.Drawing.Point(31, 49);
            this.rbDaily.Name = "rbDaily";
            this.rbDaily.Size = new System.Drawing.Size(60, 17);
            this.rbDaily.TabIndex = 27;
            this.rbDaily.TabStop = true;
            this.rbDaily.Text = "Täglich";
            this.rbDaily.UseVisualStyleBackColor = true;
            // 
            // btn_CreateBackupTask
            // 
            this.btn_CreateBackupTask.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btn_CreateBackupTask.Location = new System.Drawing.Point(287, 203);
            this.btn_CreateBackupTask.Name = "btn_CreateBackupTask";
            this.btn_CreateBackupTask.Size = new System.Drawing.Size(142, 23);
            this.btn_CreateBackupTask.TabIndex = 25;
            this.btn_CreateBackupTask.Text = "Aufgabe erzeugen";
            this.btn_CreateBackupTask.UseVisualStyleBackColor = true;
            this.btn_CreateBackupTask.Click += new System.EventHandler(this.btn_CreateBackupTask_Click);
            // 
            // btn_SendTestMail
            // 
            this.btn_SendTestMail.Location = new System.Drawing.Point(269, 494);
            this.btn_SendTestMail.Name = "btn_SendTestMail";
            this.btn_SendTestMail.Size = new System.Drawing.Size(160, 23);
            this.btn_SendTestMail.TabIndex = 38;
            this.btn_SendTestMail.Text = "Testbenachrichtigung senden";
            this.btn_SendTestMail.UseVisualStyleBackColor = true;
            this.btn_SendTestMail.Click += new System.EventHandler(this.btn_SendTestMail_Click);
            // 
            // tb_senderEmailadress
            // 
            this.tb_senderEmailadress.Location = new System.Drawing.Point(225, 459);
            this.tb_senderEmailadress.Name = "tb_senderEmailadress";
            this.tb_senderEmailadress.Size = new System.Drawing.Size(204, 20);
            this.tb_senderEmailadress.TabIndex = 37;
            this.tb_senderEmailadress.Text = "backup.admin@mail.example";
            // 
            // tb_password
            // 
            this.tb_password.Location = new System.Drawing.Point(225, 431);
            this.tb_password.Name = "tb_password";
            this.tb_password.PasswordChar = '*';
            this.tb_password.Size = new System.Drawing.Size(204, 20);
            this.tb_password.TabIndex = 36;
            // 
            // tb_loginName
            // 
            this.tb_loginName.Location = new System.Drawing.Point(225, 403);
            this.tb_loginName.Name = "tb_loginName";
            this.tb_loginName.Size = new System.Drawing.Size(204, 20);
            this.tb_loginName.TabIndex = 35;
            // 
            // tb_serverIP
            // 
            this.tb_serverIP.Location = new System.Drawing.Point(225, 375);
            this.tb_serverIP.Name = "tb_serverIP";
            this.tb_serverIP.Size = new System.Drawing.Size(204, 20);
            this.tb_serverIP.TabIndex = 34;
            this.tb_serverIP.Text = "smtp.corp.example";
            // 
            // tb_reciverEmailadress
            // 
            this.tb_reciverEmailadress.Location = new System.Drawing.Point(225, 319);
            this.tb_reciverEmailadress.Name = "tb_reciverEmailadress";
            this.tb_reciverEmailadress.Size = new System.Drawing.Size(204, 20);
            this.tb_reciverEmailadress.TabIndex = 33;
            this.tb_reciverEmailadress.Text = "backup.admin@mail.example";
            // 
            // lbl_senderEmailadress
            // 
            this.lbl_senderEmailadress.AutoSize = true;
            this.lbl_senderEmailadress.Location = new System.Drawing.Point(35, 462);
            this.lbl_senderEmailadress.Name = "lbl_senderEmailadress";
            this.lbl_senderEmailadress.Size = new System.Drawing.Size(128, 13);
            this.lbl_senderEmailadress.TabIndex = 32;
            this.lbl_senderEmailadress.Text = "Absender E-Mail-Adresse:";
            // 
            // lbl_password
            // 
            this.lbl_password.AutoSize = true;
            this.lbl_password.Location = new System.Drawing.Point(35, 434);
            this.lbl_password.Name = "lbl_password";
            this.lbl_password.Size = new System.Drawing.Size(53, 13);
            this.lbl_password.TabIndex = 31;
            this.lbl_password.Text = "Passwort:";
            // 
            // lbl_loginname
            // 
            this.lbl_loginname.AutoSize = true;
            this.lbl_loginname.Location = new System.Drawing.Point(35, 406);
            this.lbl_loginname.Name = "lbl_loginname";
            this.lbl_loginname.Size = new System.Drawing.Size(77, 13);
            this.lbl_loginname.TabIndex = 30;
            this.lbl_loginname.Text = "Anmeldename:";
            // 
            // lbl_serveripName
            // 
            this.lbl_serveripName.AutoSize = true;
            this.lbl_serveripName.Location = new System.Drawing.Point(35, 378);
            this.lbl_serveripName.Name = "lbl_serveripName";
            this.lbl_serveripName.Size = new System.Drawing.Size(119, 13);
            this.lbl_serveripName.TabIndex = 29;
            this.lbl_serveripName.Text = "Server (IP / Hostname):";
            // 
            // lbl_smtpserver
            // 
            this.lbl_smtpserver.AutoSize = true;
            this.lbl_smtpserver.Location = new System.Drawing.Point(35, 350);
            this.lbl_smtpserver.Name = "lbl_smtpserver";
            this.lbl_smtpserver.Size = new System.Drawing.Size(74, 13);
            this.lbl_smtpserver.TabIndex = 28;
            this.lbl_smtpserver.Text = "SMTP-Server:";
            // 
            // lbl_reciverEmailadress
            // 
            this.lbl_reciverEmailadress.AutoSize = true;
            this.lbl_reciverEmailadress.Location = new System.Drawing.Point(35, 322);
            this.lbl_reciverEmailadress.Name = "lbl_reciverEmailadress";
            this.lbl_reciverEmailadress.Size = new System.Drawing.Size(134, 13);
            this.lbl_reciverEmailadress.TabIndex = 27;
            this.lbl_reciverEmailadress.Text = "Empfänger E-Mail-Adresse:";
            // 
            // cb_EmailNotification
            // 
            this.cb_EmailNotification.AutoSize = true;
            this.cb_EmailNotification.Checked = true;
            this.cb_EmailNotification.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cb_EmailNotification.Location = new System.Drawing.Point(28, 292);
            this.cb_EmailNotification.Name = "cb_EmailNotification";
            this.cb_EmailNotification.Size = new System.Drawing.Size(317, 17);
            this.cb_EmailNotification.TabIndex = 26;
            this.cb_EmailNotification.Text = "E-Mail Statusnachricht nach automatischer Sicherung senden";
            this.cb_EmailNotification.UseVisualStyleBackColor = true;
            this.cb_EmailNotification.CheckedChanged += new System.EventHandler(this.cb_EmailNotification_CheckedChanged);
            // 
            // btn_cancel
            // 
            this.btn_cancel.Location = new System.Drawing.Point(450, 47);
            this.btn_cancel.Name = "btn_cancel";
            this.btn_cancel.Size = new System.Drawing.Size(90, 24);
            this.btn_cancel.TabIndex = 15;
            this.btn_cancel.Text = "Cancel";
            this.btn_cancel.UseVisualStyleBackColor = true;
            this.btn_cancel.Click += new System.EventHandler(this.btn_cancel_Click);
            // 
            // btn_Ok
            // 
            this.btn_Ok.Location = new System.Drawing.Point(450, 12);
            this.btn_Ok.Name = "btn_Ok";
            this.btn_Ok.Size = new System.Drawing.Size(90, 24);
            this.btn_Ok.TabIndex = 16;
            this.btn_Ok.Text = "OK";
            this.btn_Ok.UseVisualStyleBackColor = true;
            this.btn_Ok.Click += new System.EventHandler(this.btn_Ok_Click);
            // 
            // nud_Sicherungsgenerationen
            // 
            this.nud_Sicherungsgenerationen.Location = new System.Drawing.Point(211, 549);
            this.nud_Sicherungsgenerationen.Name = "nud_Sicherungsgenerationen";
            this.nud_Sicherungsgenerationen.Size = new System.Drawing.Size(39, 20);
            this.nud_Sicherungsgenerationen.TabIndex = 9;
            this.nud_Sicherungsgenerationen.Value = new decimal(new int[] { 10, 0, 0, 0 });
            // 
            // lbl_AnzahlSicherungsgenerationen
            // 
            this.lbl_AnzahlSicherungsgenerationen.AutoSize = true;
            this.lbl_AnzahlSicherungsgenerationen.Location = new System.Drawing.Point(28, 552);
            this.lbl_AnzahlSicherungsgenerationen.Name = "lbl_AnzahlSicherungsgenerationen";
            this.lbl_AnzahlSicherungsgenerationen.Size = new System.Drawing.Size(165, 13);
            this.lbl_AnzahlSicherungsgenerationen.TabIndex = 8;
            this.lbl_AnzahlSicherungsgenerationen.Text = "Anzahl Sicherungs-Generationen:";
            // 
            // label6
            // 
            this.label6.BackColor = System.Drawing.SystemColors.ControlDark;
            this.label6.Location = new System.Drawing.Point(6, 278);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(430, 2);
            this.label6.TabIndex = 39;
            this.label6.Text = "label6";
            // 
            // lbl_EmailBenachrichtigung
            // 
            this.lbl_EmailBenachrichtigung.AutoSize = true;
            this.lbl_EmailBenachrichtigung.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_EmailBenachrichtigung.Location = new System.Drawing.Point(12, 272);
            this.lbl_EmailBenachrichtigung.Name = "lbl_EmailBenachrichtigung";
            this.lbl_EmailBenachrichtigung.Size = new System.Drawing.Size(140, 13);
            this.lbl_EmailBenachrichtigung.TabIndex = 40;
            this.lbl_EmailBenachrichtigung.Text = "Email Benachrichtigung";
            // 
            // lbl_SicherungsGenerationen
            // 
            this.lbl_SicherungsGenerationen.AutoSize = true;
            this.lbl_SicherungsGenerationen.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_SicherungsGenerationen.Location = new System.Drawing.Point(12, 532);
            this.lbl_SicherungsGenerationen.Name = "lbl_SicherungsGenerationen";
            this.lbl_SicherungsGenerationen.Size = new System.Drawing.Size(147, 13);
            this.lbl_SicherungsGenerationen.TabIndex = 42;
            this.lbl_SicherungsGenerationen.Text = "Sicherungs-Gererationen";
            // 
            // label9
            // 
            this.label9.BackColor = System.Drawing.SystemColors.ControlDark;
            this.label9.Location = new System.Drawing.Point(6, 538);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(430, 2);
            this.label9.TabIndex = 41;
            this.label9.Text = "label9";
            // 
            // lbl_SicherungsaufgabePlanen
            // 
            this.lbl_SicherungsaufgabePlanen.AutoSize = true;
            this.lbl_SicherungsaufgabePlanen.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_SicherungsaufgabePlanen.Location = new System.Drawing.Point(12, 8);
            this.lbl_SicherungsaufgabePlanen.Name = "lbl_SicherungsaufgabePlanen";
            this.lbl_SicherungsaufgabePlanen.Size = new System.Drawing.Size(158, 13);
            this.lbl_SicherungsaufgabePlanen.TabIndex = 44;
            this.lbl_SicherungsaufgabePlanen.Text = "Sicherungsaufgabe planen";
            // 
            // label11
            // 
            this.label11.BackColor = System.Drawing.SystemColors.ControlDark;
            this.label11.Location = new System.Drawing.Point(6, 14);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(430, 2);
            this.label11.TabIndex = 43;
            this.label11.Text = "label11";
            // 
            // AutoTaskFrm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(553, 595);
            this.Controls.Add(this.lbl_Ausführungsintervall);
            this.Controls.Add(this.lbl_UserAccountPassword);
            this.Controls.Add(this.lbl_SicherungsaufgabePlanen);
            this.Controls.Add(this.lbl_UserAccount);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.tb_Userpassword);
            this.Controls.Add(this.lbl_SicherungsGenerationen);
            this.Controls.Add(this.tb_Username);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.lbl_InfoUserAccountUsage);
            this.Controls.Add(this.nud_Sicherungsgenerationen);
            this.Controls.Add(this.lbl_AufgabeErzeugtInfo);
            this.Controls.Add(this.lbl_EmailBenachrichtigung);
            this.Controls.Add(this.dtpActivationDateTime);
            this.Controls.Add(this.lbl_AnzahlSicherungsgenerationen);
            this.Controls.Add(this.lbl_erstmaligerStart);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.rbMonthly);
            this.Controls.Add(this.btn_SendTestMail);
            this.Controls.Add(this.rbWeekly);
            this.Controls.Add(this.tb_senderEmailadress);
            this.Controls.Add(this.btn_OpenTaskplaner);
            this.Controls.Add(this.btn_Ok);
            this.Controls.Add(this.rbDaily);
            this.Controls.Add(this.tb_password);
            this.Controls.Add(this.btn_CreateBackupTask);
            this.Controls.Add(this.btn_cancel);
            this.Controls.Add(this.tb_loginName);
            this.Controls.Add(this.tb_serverIP);
            this.Controls.Add(this.tb_reciverEmailadress);
            this.Controls.Add(this.cb_EmailNotification);
            this.Controls.Add(this.lbl_senderEmailadress);
            this.Controls.Add(this.lbl_reciverEmailadress);
            this.Controls.Add(this.lbl_password);
            this.Controls.Add(this.lbl_smtpserver);
            this.Controls.Add(this.lbl_loginname);
            this.Controls.Add(this.lbl_serveripName);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AutoTaskFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Automatische Sicherung";
            ((System.ComponentModel.ISupportInitialize)(this.nud_Sicherungsgenerationen)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lbl_Ausführungsintervall;
        private System.Windows.Forms.Label lbl_UserAccountPassword;
        private System.Windows.Forms.Label lbl_UserAccount;
        private System.Windows.Forms.TextBox tb_Userpassword;
        private System.Windows.Forms.TextBox tb_Username;
        private System.Windows.Forms.Label lbl_InfoUserAccountUsage;
        private System.Windows.Forms.Label lbl_AufgabeErzeugtInfo;
        private System.Windows.Forms.DateTimePicker dtpActivationDateTime;
        private System.Windows.Forms.Label lbl_erstmaligerStart;
        private System.Windows.Forms.RadioButton rbMonthly;
        private System.Windows.Forms.RadioButton rbWeekly;
        private System.Windows.Forms.Button btn_OpenTaskplaner;
        private System.Windows.Forms.RadioButton rbDaily;
        private System.Windows.Forms.Button btn_CreateBackupTask;
        private System.Windows.Forms.TextBox tb_senderEmailadress;
        private System.Windows.Forms.TextBox tb_password;
        private System.Windows.Forms.TextBox tb_loginName;
        private System.Windows.Forms.TextBox tb_serverIP;
        private System.Windows.Forms.TextBox tb_reciverEmailadress;
        private System.Windows.Forms.Label lbl_senderEmailadress;
        private System.Windows.Forms.Label lbl_password;
        private System.Windows.Forms.Label lbl_loginname;
        private System.Windows.Forms.Label lbl_serveripName;
        private System.Windows.Forms.Label lbl_smtpserver;
        private System.Windows.Forms.Label lbl_reciverEmailadress;
        private System.Windows.Forms.CheckBox cb_EmailNotification;
        private System.Windows.Forms.Button btn_cancel;
        private System.Windows.Forms.Button btn_Ok;
        private System.Windows.Forms.Button btn_SendTestMail;
        private System.Windows.Forms.NumericUpDown nud_Sicherungsgenerationen;
        private System.Windows.Forms.Label lbl_AnzahlSicherungsgenerationen;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label lbl_EmailBenachrichtigung;
        private System.Windows.Forms.Label lbl_SicherungsGenerationen;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label lbl_SicherungsaufgabePlanen;
        private System.Windows.Forms.Label label11;
    }
}
