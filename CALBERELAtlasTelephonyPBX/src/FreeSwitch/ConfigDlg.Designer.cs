namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch
{
	partial class ConfigDlg
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Button btOK;
		public System.Windows.Forms.TextBox txtPort;
		public System.Windows.Forms.TextBox txtHost;
		public System.Windows.Forms.TextBox txtLineAddress;
		public System.Windows.Forms.TextBox txtLineName;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose( bool disposing )
		{
			if( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.txtPort = new System.Windows.Forms.TextBox();
			this.txtHost = new System.Windows.Forms.TextBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.txtLineAddress = new System.Windows.Forms.TextBox();
			this.txtLineName = new System.Windows.Forms.TextBox();
			this.btOK = new System.Windows.Forms.Button();
			System.Windows.Forms.Label label1 = new System.Windows.Forms.Label();
			System.Windows.Forms.Label label2 = new System.Windows.Forms.Label();
			System.Windows.Forms.Label label3 = new System.Windows.Forms.Label();
			System.Windows.Forms.Label label4 = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			label1.AutoSize = true;
			label1.Location = new System.Drawing.Point(16, 25);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(29, 13);
			label1.TabIndex = 0;
			label1.Text = "Host";
			// 
			// label2
			// 
			label2.AutoSize = true;
			label2.Location = new System.Drawing.Point(16, 51);
			label2.Name = "label2";
			label2.Size = new System.Drawing.Size(26, 13);
			label2.TabIndex = 2;
			label2.Text = "Port";
			// 
			// label3
			// 
			label3.AutoSize = true;
			label3.Location = new System.Drawing.Point(20, 51);
			label3.Name = "label3";
			label3.Size = new System.Drawing.Size(45, 13);
			label3.TabIndex = 6;
			label3.Text = "Address";
			// 
			// label4
			// 
			label4.AutoSize = true;
			label4.Location = new System.Drawing.Point(20, 25);
			label4.Name = "label4";
			label4.Size = new System.Drawing.Size(35, 13);
			label4.TabIndex = 4;
			label4.Text = "Name";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.txtPort);
			this.groupBox1.Controls.Add(label2);
			this.groupBox1.Controls.Add(this.txtHost);
			this.groupBox1.Controls.Add(label1);
			this.groupBox1.Location = new System.Drawing.Point(12, 12);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(268, 81);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Free Switch";
			// 
			// txtPort
			// 
			this.txtPort.Location = new System.Drawing.Point(75, 48);
			this.txtPort.Name = "txtPort";
			this.txtPort.Size = new System.Drawing.Size(170, 20);
			this.txtPort.TabIndex = 3;
			// 
			// txtHost
			// 
			this.txtHost.Location = new System.Drawing.Point(75, 22);
			this.txtHost.Name = "txtHost";
			this.txtHost.Size = new System.Drawing.Size(170, 20);
			this.txtHost.TabIndex = 1;
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.txtLineAddress);
			this.groupBox2.Controls.Add(label3);
			this.groupBox2.Controls.Add(this.txtLineName);
			this.groupBox2.Controls.Add(label4);
			this.groupBox2.Location = new System.Drawing.Point(12, 109);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(268, 85);
			this.groupBox2.TabIndex = 2;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Line";
			// 
			// txtLineAddress
			// 
			this.txtLineAddress.Location = new System.Drawing.Point(79, 48);
			this.txtLineAddress.Name = "txtLineAddress";
			this.txtLineAddress.Size = new System.Drawing.Size(170, 20);
			this.txtLineAddress.TabIndex = 7;
			// 
			// txtLineName
			// 
			this.txtLineName.Location = new System.Drawing.Point(79, 22);
			this.txtLineName.Name = "txtLineName";
			this.txtLineName.Size = new System.Drawing.Size(170, 20);
			this.txtLineName.TabIndex = 5;
			// 
			// btOK
			// 
			this.btOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btOK.Location = new System.Drawing.Point(109, 213);
			this.btOK.Name = "btOK";
			this.btOK.Size = new System.Drawing.Size(75, 23);
			this.btOK.TabIndex = 3;
			this.btOK.Text = "&OK";
			this.btOK.UseVisualStyleBackColor = true;
			this.btOK.Click += new System.EventHandler(this.btOK_Click);
			// 
			// ConfigDlg
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(292, 247);
			this.Controls.Add(this.btOK);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConfigDlg";
			this.ShowInTaskbar = false;
			this.Text = "FreeSwitch Settings";
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
