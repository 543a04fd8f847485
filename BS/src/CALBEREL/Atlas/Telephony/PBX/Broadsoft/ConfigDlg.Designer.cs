using System;
using System.Windows.Forms;

namespace CALBEREL.Atlas.Telephony.PBX.Broadsoft
{
    public partial class ConfigDlg
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtHost;
        private System.Windows.Forms.ComboBox cbConnectionType;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txtPort;
        private System.Windows.Forms.TextBox txtUriPrefix;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txtAuthName;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox txtAuthPwd;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox txtProxyPort;
        private System.Windows.Forms.TextBox txtProxyHost;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.CheckBox ckProxyEnabled;
        private System.Windows.Forms.TextBox txtProxyUserPwd;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox txtProxyUserName;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox txtLineName;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TextBox txtLineAddress;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Button btOK;
        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.TextBox txtLocalIP;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.TextBox txtEnterpriseUserName;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.CheckBox ckCallControlUserAuthentication;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            label1 = new System.Windows.Forms.Label();
            txtHost = new System.Windows.Forms.TextBox();
            cbConnectionType = new System.Windows.Forms.ComboBox();
            label2 = new System.Windows.Forms.Label();
            txtPort = new System.Windows.Forms.TextBox();
            txtUriPrefix = new System.Windows.Forms.TextBox();
            label3 = new System.Windows.Forms.Label();
            txtAuthName = new System.Windows.Forms.TextBox();
            label4 = new System.Windows.Forms.Label();
            txtAuthPwd = new System.Windows.Forms.TextBox();
            label5 = new System.Windows.Forms.Label();
            txtProxyPort = new System.Windows.Forms.TextBox();
            txtProxyHost = new System.Windows.Forms.TextBox();
            label6 = new System.Windows.Forms.Label();
            ckProxyEnabled = new System.Windows.Forms.CheckBox();
            txtProxyUserPwd = new System.Windows.Forms.TextBox();
            label7 = new System.Windows.Forms.Label();
            txtProxyUserName = new System.Windows.Forms.TextBox();
            label8 = new System.Windows.Forms.Label();
            txtLineName = new System.Windows.Forms.TextBox();
            label9 = new System.Windows.Forms.Label();
            txtLineAddress = new System.Windows.Forms.TextBox();
            label10 = new System.Windows.Forms.Label();
            btOK = new System.Windows.Forms.Button();
            btCancel = new System.Windows.Forms.Button();
            txtLocalIP = new System.Windows.Forms.TextBox();
            label11 = new System.Windows.Forms.Label();
            txtEnterpriseUserName = new System.Windows.Forms.TextBox();
            label12 = new System.Windows.Forms.Label();
            label13 = new System.Windows.Forms.Label();
            ckCallControlUserAuthentication = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(12, 46);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(84, 13);
            label1.TabIndex = 0;
            label1.Text = "Host or IP / Port";
            // 
            // txtHost
            // 
            this.txtHost.Location = new System.Drawing.Point(148, 43);
            this.txtHost.Name = "txtHost";
            this.txtHost.Size = new System.Drawing.Size(170, 20);
            this.txtHost.TabIndex = 2;
            // 
            // cbConnectionType
            // 
            this.cbConnectionType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbConnectionType.FormattingEnabled = true;
            this.cbConnectionType.Location = new System.Drawing.Point(148, 13);
            this.cbConnectionType.Name = "cbConnectionType";
            this.cbConnectionType.Size = new System.Drawing.Size(170, 21);
            this.cbConnectionType.TabIndex = 1;
            this.cbConnectionType.SelectedIndexChanged += new System.EventHandler(this.cbConnectionType_SelectedIndexChanged);
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(12, 16);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(84, 13);
            label2.TabIndex = 3;
            label2.Text = "Connection type";
            // 
            // txtPort
            // 
            this.txtPort.Location = new System.Drawing.Point(333, 43);
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new System.Drawing.Size(44, 20);
            this.txtPort.TabIndex = 4;
            // 
            // txtUriPrefix
            // 
            this.txtUriPrefix.Location = new System.Drawing.Point(148, 69);
            this.txtUriPrefix.Name = "txtUriPrefix";
            this.txtUriPrefix.Size = new System.Drawing.Size(170, 20);
            this.txtUriPrefix.TabIndex = 6;
            this.txtUriPrefix.Text = "com.broadsoft";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(12, 72);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(57, 13);
            label3.TabIndex = 5;
            label3.Text = "URL prefix";
            // 
            // txtAuthName
            // 
            this.txtAuthName.Location = new System.Drawing.Point(148, 104);
            this.txtAuthName.Name = "txtAuthName";
            this.txtAuthName.Size = new System.Drawing.Size(170, 20);
            this.txtAuthName.TabIndex = 8;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(12, 107);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(100, 13);
            label4.TabIndex = 7;
            label4.Text = "Authentication-User";
            // 
            // txtAuthPwd
            // 
            this.txtAuthPwd.Location = new System.Drawing.Point(148, 130);
            this.txtAuthPwd.Name = "txtAuthPwd";
            this.txtAuthPwd.Size = new System.Drawing.Size(170, 20);
            this.txtAuthPwd.TabIndex = 10;
            this.txtAuthPwd.UseSystemPasswordChar = true;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new System.Drawing.Point(12, 133);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(124, 13);
            label5.TabIndex = 9;
            label5.Text = "Authentication-Password";
            // 
            // txtProxyPort
            // 
            this.txtProxyPort.Enabled = false;
            this.txtProxyPort.Location = new System.Drawing.Point(333, 265);
            this.txtProxyPort.Name = "txtProxyPort";
            this.txtProxyPort.ReadOnly = true;
            this.txtProxyPort.Size = new System.Drawing.Size(44, 20);
            this.txtProxyPort.TabIndex = 13;
            // 
            // txtProxyHost
            // 
            this.txtProxyHost.Enabled = false;
            this.txtProxyHost.Location = new System.Drawing.Point(148, 265);
            this.txtProxyHost.Name = "txtProxyHost";
            this.txtProxyHost.ReadOnly = true;
            this.txtProxyHost.Size = new System.Drawing.Size(170, 20);
            this.txtProxyHost.TabIndex = 12;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new System.Drawing.Point(12, 268);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(97, 13);
            label6.TabIndex = 11;
            label6.Text = "Proxy-Server / Port";
            // 
            // ckProxyEnabled
            // 
            this.ckProxyEnabled.AutoSize = true;
            this.ckProxyEnabled.Location = new System.Drawing.Point(15, 246);
            this.ckProxyEnabled.Name = "ckProxyEnabled";
            this.ckProxyEnabled.Size = new System.Drawing.Size(108, 17);
            this.ckProxyEnabled.TabIndex = 14;
            this.ckProxyEnabled.Text = "Use Proxy-Server";
            this.ckProxyEnabled.UseVisualStyleBackColor = true;
            this.ckProxyEnabled.CheckedChanged += new System.EventHandler(this.ckUseProxy_CheckedChanged);
            // 
            // txtProxyUserPwd
            // 
            this.txtProxyUserPwd.Enabled = false;
            this.txtProxyUserPwd.Location = new System.Drawing.Point(148, 317);
            this.txtProxyUserPwd.Name = "txtProxyUserPwd";
            this.txtProxyUserPwd.ReadOnly = true;
            this.txtProxyUserPwd.Size = new System.Drawing.Size(170, 20);
            this.txtProxyUserPwd.TabIndex = 18;
            this.txtProxyUserPwd.UseSystemPasswordChar = true;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new System.Drawing.Point(12, 320);
            label7.Name = "label7";
            label7.Size = new System.Drawing.Size(82, 13);
            label7.TabIndex = 17;
            label7.Text = "Proxy-Password";
            // 
            // txtProxyUserName
            // 
            this.txtProxyUserName.Enabled = false;
            this.txtProxyUserName.Location = new System.Drawing.Point(148, 291);
            this.txtProxyUserName.Name = "txtProxyUserName";
            this.txtProxyUserName.ReadOnly = true;
            this.txtProxyUserName.Size = new System.Drawing.Size(170, 20);
            this.txtProxyUserName.TabIndex = 16;
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new System.Drawing.Point(12, 294);
            label8.Name = "label8";
            label8.Size = new System.Drawing.Size(58, 13);
            label8.TabIndex = 15;
            label8.Text = "Proxy-User";
            // 
            // txtLineName
            // 
            this.txtLineName.Location = new System.Drawing.Point(148, 401);
            this.txtLineName.Name = "txtLineName";
            this.txtLineName.Size = new System.Drawing.Size(170, 20);
            this.txtLineName.TabIndex = 20;
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Location = new System.Drawing.Point(12, 404);
            label9.Name = "label9";
            label9.Size = new System.Drawing.Size(92, 13);
            label9.TabIndex = 19;
            label9.Text = "Single line - Name";
            // 
            // txtLineAddress
            // 
            this.txtLineAddress.Location = new System.Drawing.Point(148, 427);
            this.txtLineAddress.Name = "txtLineAddress";
            this.txtLineAddress.Size = new System.Drawing.Size(170, 20);
            this.txtLineAddress.TabIndex = 22;
            // 
            // label10
            // 
            label10.AutoSize = true;
            label10.Location = new System.Drawing.Point(12, 430);
            label10.Name = "label10";
            label10.Size = new System.Drawing.Size(102, 13);
            label10.TabIndex = 21;
            label10.Text = "Single line - Address";
            // 
            // btOK
            // 
            this.btOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btOK.Location = new System.Drawing.Point(221, 467);
            this.btOK.Name = "btOK";
            this.btOK.Size = new System.Drawing.Size(75, 23);
            this.btOK.TabIndex = 23;
            this.btOK.Text = "&OK";
            this.btOK.UseVisualStyleBackColor = true;
            this.btOK.Click += new System.EventHandler(this.btOK_Click);
            // 
            // btCancel
            // 
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.Location = new System.Drawing.Point(302, 467);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(75, 23);
            this.btCancel.TabIndex = 24;
            this.btCancel.Text = "&Cancel";
            this.btCancel.UseVisualStyleBackColor = true;
            // 
            // txtLocalIP
            // 
            this.txtLocalIP.Location = new System.Drawing.Point(148, 359);
            this.txtLocalIP.Name = "txtLocalIP";
            this.txtLocalIP.Size = new System.Drawing.Size(170, 20);
            this.txtLocalIP.TabIndex = 26;
            this.txtLocalIP.Text = "0.0.0.0";
            // 
            // label11
            // 
            label11.AutoSize = true;
            label11.Location = new System.Drawing.Point(12, 362);
            label11.Name = "label11";
            label11.Size = new System.Drawing.Size(97, 13);
            label11.TabIndex = 25;
            label11.Text = "Local IP / Network";
            // 
            // txtEnterpriseUserName
            // 
            this.txtEnterpriseUserName.Location = new System.Drawing.Point(148, 165);
            this.txtEnterpriseUserName.Name = "txtEnterpriseUserName";
            this.txtEnterpriseUserName.Size = new System.Drawing.Size(170, 20);
            this.txtEnterpriseUserName.TabIndex = 28;
            // 
            // label12
            // 
            label12.AutoSize = true;
            label12.Location = new System.Drawing.Point(12, 168);
            label12.Name = "label12";
            label12.Size = new System.Drawing.Size(79, 13);
            label12.TabIndex = 27;
            label12.Text = "Enterprise-User";
            // 
            // label13
            // 
            label13.AutoSize = true;
            label13.Location = new System.Drawing.Point(12, 190);
            label13.Name = "label13";
            label13.Size = new System.Drawing.Size(259, 13);
            label13.TabIndex = 29;
            label13.Text = "(Any valid user from the broadsoft enterprise directory)";
            // 
            // ckCallControlUserAuthentication
            // 
            this.ckCallControlUserAuthentication.AutoSize = true;
            this.ckCallControlUserAuthentication.Location = new System.Drawing.Point(15, 213);
            this.ckCallControlUserAuthentication.Name = "ckCallControlUserAuthentication";
            this.ckCallControlUserAuthentication.Size = new System.Drawing.Size(233, 17);
            this.ckCallControlUserAuthentication.TabIndex = 30;
            this.ckCallControlUserAuthentication.Text = "Additional user authentication for CallControl";
            this.ckCallControlUserAuthentication.UseVisualStyleBackColor = true;
            // 
            // ConfigDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(397, 504);
            this.Controls.Add(this.ckCallControlUserAuthentication);
            this.Controls.Add(label13);
            this.Controls.Add(this.txtEnterpriseUserName);
            this.Controls.Add(label12);
            this.Controls.Add(this.txtLocalIP);
            this.Controls.Add(label11);
            this.Controls.Add(this.btCancel);
            this.Controls.Add(this.btOK);
            this.Controls.Add(this.txtLineAddress);
            this.Controls.Add(label10);
            this.Controls.Add(this.txtLineName);
            this.Controls.Add(label9);
            this.Controls.Add(this.txtProxyUserPwd);
            this.Controls.Add(label7);
            this.Controls.Add(this.txtProxyUserName);
            this.Controls.Add(label8);
            this.Controls.Add(this.ckProxyEnabled);
            this.Controls.Add(this.txtProxyPort);
            this.Controls.Add(this.txtProxyHost);
            this.Controls.Add(label6);
            this.Controls.Add(this.txtAuthPwd);
            this.Controls.Add(label5);
            this.Controls.Add(this.txtAuthName);
            this.Controls.Add(label4);
            this.Controls.Add(this.txtUriPrefix);
            this.Controls.Add(label3);
            this.Controls.Add(this.txtPort);
            this.Controls.Add(label2);
            this.Controls.Add(this.cbConnectionType);
            this.Controls.Add(this.txtHost);
            this.Controls.Add(label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigDlg";
            this.ShowInTaskbar = false;
            this.Text = "Broadsoft PBX settings";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
